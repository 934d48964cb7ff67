namespace LibVantageProxy
{
	using System;
	using System.Threading;
	using System.Runtime.InteropServices;
	using System.Drawing;
	using System.Windows.Forms;

	using VantageSystem;
	using VantageGesture;

	/// <summary>
	/// Provides a gesture service to VantageService.
	/// </summary>
	[ComVisible(false)]
	internal class CGestureService : IVantageService
	{
		/// <summary>
		/// The event handler for provider.
		/// </summary>
		private IVantageEventHandler eventHandler;

		/// <summary>
		/// The base service to VantageService.
		/// </summary>
		private VantageGestureIntf baseService;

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
				VantageGestureIntf g = new VantageGestureIntf();

				// find and register VantageService
				if (!g.FindVantageService()) {
					throw new Exception("Can't find VantageService");
				}
				if (!g.Register()) {
					throw new Exception("Can't register to VantageService");
				}

				// Fields are set before the thread starts because ReceiverEntry reads both at
				// once.
				try {
					this.baseService = g;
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
				// otherwise it will be returned false.
			}
			// Failures here are swallowed without logging. Only the false result shows them.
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
						System.Console.WriteLine("[CGestureService] [Shutdown] Can't normally stop receiver thread");
						// no problem to dispose ...
					}
				}
				// Cleared even when the abort did not finish, so a later Startup can run.
				threadReciever = null;
				eventHandler = null;
				baseService = null;
				
				success = true;
			} catch {
				System.Console.WriteLine("[CGestureService] [Shutdown] Can't shutdown CGestureService");
				// otherwise it will be returned false.
			}
			return success;
		}



		/* implementation details */

		private void ReceiverEntry() {
			// Read once, so a Shutdown from inside a callback that clears the field still lets
			// the loop end on the unregistered service's null event.
			VantageGestureIntf baseService = this.baseService;
			try {
				// This call blocks for the next event. A null event is the only normal way out of
				// the loop.
				IGestureEvent gestureEvent = baseService.GetGestureEvent();
				while (gestureEvent != null) {

					// copy gesture objects with more flexible format.
					TGestureObject[] gestureObjects = new TGestureObject[gestureEvent.objects.Length];
					// Fetched again for each event, so changes in screen size or volume apply to
					// the next batch.
					IScreenDimensions screenDimensions = baseService.GetScreenDimensions();
					System.Drawing.Rectangle bounds = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
					for (int i = 0; i < gestureEvent.objects.Length; i++) {
						gestureObjects[i] = new TGestureObject();
						// Only HANDOPEN counts as open. Every other gesture type maps to false.
						gestureObjects[i].isOpen = gestureEvent.objects[i].gesture == VantageGestureType.VANTAGEGESTURETYPE_HANDOPEN;
						gestureObjects[i].id = gestureEvent.objects[i].id;
						gestureObjects[i].x = gestureEvent.objects[i].x;
						gestureObjects[i].y = gestureEvent.objects[i].y;
						gestureObjects[i].z = gestureEvent.objects[i].z;
						gestureObjects[i].xInPixel = CUtility.GetXInPixel(screenDimensions, gestureEvent.objects[i].x, bounds);
						gestureObjects[i].yInPixel = CUtility.GetYInPixel(screenDimensions, gestureEvent.objects[i].y, bounds);
						gestureObjects[i].roll = gestureEvent.objects[i].roll;
						gestureObjects[i].pitch = gestureEvent.objects[i].pitch;
						gestureObjects[i].yaw = gestureEvent.objects[i].yaw;
						gestureObjects[i].positionConfidence = gestureEvent.objects[i].PositionConfidence;
						gestureObjects[i].orientationConfidence = gestureEvent.objects[i].OrientationConfidence;
						gestureObjects[i].gestureConfidence = gestureEvent.objects[i].GestureConfidence;
						gestureObjects[i].flags = (TGestureFlags)gestureEvent.objects[i].flags;
						gestureObjects[i].mask = (TGestureMask)gestureEvent.objects[i].mask;
					}

					// and dispatch them by event handler
					try {
						// Source is the hash code of the event source wrapped as an IntPtr. It is
						// not a real handle.
						eventHandler.onGestureEvent(
							new System.IntPtr(gestureEvent.source.GetHashCode()), 
							gestureEvent.timestamp, gestureObjects);
					} catch (ThreadAbortException) {
						// don't trap this exception because it's used by Thread.Abort();
						throw;
					} catch {
						// A throwing handler loses only that event. The loop goes on.
						System.Console.WriteLine("[CGestureService] [ReceiverEntry] Can't callback Vantage Gesture Event");
						// no problem in user's Event Handler...
					}

					// Fetch the next event only after dispatch, so events reach the handler one at
					// a time and in order.
					gestureEvent = baseService.GetGestureEvent();
				/* end of while (event != null) */}
			} catch (ThreadAbortException) {
				System.Console.WriteLine("[CGestureService] [ReceiverEntry] Receiver thread is aborted.");
				// terminate thread when it's aborted...
			} catch {
				System.Console.WriteLine("[CGestureService] [ReceiverEntry] Receiver thread is terminated by unexpected exception.");
				// terminate thread with exceptions...
			}
		}
	}
}
