namespace LibVantageProxy
{
	using System;
	using System.Threading;
	using System.Runtime.InteropServices;
	using System.Drawing;
	using System.Windows.Forms;

	using VantageSystem;
	using VantageProximity;

	/// <summary>
	/// Provides a proximity service to VantageService.
	/// </summary>
	[ComVisible(false)]
	internal class CProximityService : IVantageService
	{
		/// <summary>
		/// The event handler for provider.
		/// </summary>
		private IVantageEventHandler eventHandler;

		/// <summary>
		/// The base service to VantageService.
		/// </summary>
		private IVantageProximityIntf baseService;

		/// <summary>
		/// Receiver thread.
		/// </summary>
		private Thread threadReciever;

		/// <summary>
		/// Start the service.
		/// </summary>
		/// <exception cref="ArgumentNullException" />
		/// <exception cref="Exception" />
		/// <returns>true if succeed, otherwise false.</returns>
		/// <param name="eventHandler">Handler to receive events</param>
		public bool Startup(IVantageEventHandler eventHandler) {
			// Stays false on every failure path, so callers see a bool rather than an exception.
			bool success = false;
			try {
				if (eventHandler == null) {
					// Thrown only to reach the outer catch, which turns it into a false return.
					throw new ArgumentNullException("Event handle must be valid.");
				}

				// Registration happens on a local, so the fields stay null if it fails.
				IVantageProximityIntf p = new VantageProximityIntf();

				// find and register VantageService
				if (!p.FindVantageService()) {
					throw new Exception("Can't find VantageService");
				}
				if (!p.Register()) {
					throw new Exception("Can't register to VantageService");
				}

				// Fields are set before the thread starts because ReceiverEntry reads both at
				// once.
				try {
					this.baseService = p;
					this.eventHandler = eventHandler;

					// create and start thread for receiving event loop
					threadReciever = new Thread(new ThreadStart(ReceiverEntry));
					// A background thread, so a host that exits without removing its callbacks
					// is not kept alive by the receiver blocked on the next event.
					threadReciever.IsBackground = true;
					threadReciever.Start();
					success = true;
				} catch {
					// Undo the partial assignment so a later Shutdown sees the service as stopped.
					this.threadReciever = null;
					this.eventHandler = null;
					this.baseService = null;
					throw;
				}
			} catch {
				// Every startup failure ends here and is swallowed, so the caller gets false.
				System.Console.WriteLine("[CProximityService] [Startup] Can't startup CProximityService");
				// otherwise it will be returned false.
			}
			return success;
		}

		/// <summary>
		/// Stop the service.
		/// </summary>
		/// <returns>true if succeed, otherwise false.</returns>
		public bool Shutdown() {
			bool success = false;
			try {
				// A null baseService means stopped, so repeated Shutdown calls return true.
				if (baseService == null) {
					// it's already stopped !
					return true;
				} 

				// otherwise, stop it gracefully ...
				// unregister from VantageService
				if (!baseService.Unregister()) {
					// On unregister failure the fields stay set and the thread is not stopped.
					return false;
				}

				// stop thread for receiving event loop; called from that thread (a callback removing
				// itself), it is not joined: Unregister already ends its loop.
				if (threadReciever != Thread.CurrentThread && !threadReciever.Join(new TimeSpan(0, 0, 2))) {
					try {
						// If the thread has not finished, force it. ReceiverEntry catches the
						// abort and exits.
						threadReciever.Abort();
						threadReciever.Join(new TimeSpan(0, 0, 1));
					} catch {
						System.Console.WriteLine("[CProximityService] [Shutdown] Can't normally stop receiver thread");
						// no problem to dispose ...
					}
				}
				// Cleared even when the abort did not finish, so a later Startup can run.
				threadReciever = null;
				eventHandler = null;
				baseService = null;
				
				success = true;
			} catch {
				System.Console.WriteLine("[CProximityService] [Shutdown] Can't shutdown CProximityService");
				// otherwise it will be returned false.
			}
			return success;
		}



		/* implementation details */

		private void ReceiverEntry() {
			// Read once, so a Shutdown from inside a callback that clears the field still lets
			// the loop end on the unregistered service's null event.
			IVantageProximityIntf baseService = this.baseService;
			try {
				// This call blocks for the next event. A null event is the only normal way out of
				// the loop.
				IProximityEvent proximityEvent = baseService.GetProximityEvent();
				while (proximityEvent != null) {

					// copy proximity objects with more flexible format.
					TProximityObject[] proximityObjects = new TProximityObject[proximityEvent.objects.Length];
					// Fetched again for each event, so changes in screen size or volume apply to
					// the next batch.
					IScreenDimensions screenDimensions = baseService.GetScreenDimensions();
					System.Drawing.Rectangle bounds = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
					for (int i = 0; i < proximityEvent.objects.Length; i++) {
						proximityObjects[i] = new TProximityObject();
						proximityObjects[i].id = proximityEvent.objects[i].id;
						proximityObjects[i].x = proximityEvent.objects[i].x;
						proximityObjects[i].y = proximityEvent.objects[i].y;
						proximityObjects[i].z = proximityEvent.objects[i].z;
						proximityObjects[i].xInPixel = CUtility.GetXInPixel(screenDimensions, 
							proximityEvent.objects[i].x, bounds);
						proximityObjects[i].yInPixel = CUtility.GetYInPixel(screenDimensions, 
							proximityEvent.objects[i].y, bounds);
						proximityObjects[i].width = proximityEvent.objects[i].width;
						proximityObjects[i].height = proximityEvent.objects[i].height;
						proximityObjects[i].theta = proximityEvent.objects[i].theta;
						proximityObjects[i].phi = proximityEvent.objects[i].phi;
						proximityObjects[i].confidence = proximityEvent.objects[i].confidence;
						proximityObjects[i].index = proximityEvent.objects[i].index;
						proximityObjects[i].flags = (TProximityFlags)proximityEvent.objects[i].flags;
						proximityObjects[i].mask = (TProximityMask)proximityEvent.objects[i].mask;
					}

					// and dispatch them by event handler
					try {
						// Source is the hash code of the event source wrapped as an IntPtr. It is
						// not a real handle.
						eventHandler.onProximityEvent(new System.IntPtr(proximityEvent.source.GetHashCode()), 
							proximityEvent.timestamp, proximityObjects);
					} catch (ThreadAbortException) {
						// don't trap this exception because it's used by Thread.Abort();
						throw;
					} catch {
						// A throwing handler loses only that event. The loop goes on.
						System.Console.WriteLine("[CProximityService] [ReceiverEntry] Can't callback Vantage Proximity Event");
						// no problem in user's Event Handler...
					}

					// Fetch the next event only after dispatch, so events reach the handler one at
					// a time and in order.
					proximityEvent = baseService.GetProximityEvent();
				/* end of while (event != null) */}
			} catch (ThreadAbortException) {
				System.Console.WriteLine("[CProximityService] [ReceiverEntry] Receiver thread is aborted.");
				// terminate thread when it's aborted...
			} catch {
				System.Console.WriteLine("[CProximityService] [ReceiverEntry] Receiver thread is terminated by unexpected exception.");
				// terminate thread with exceptions...
			}
		}
	}
}
