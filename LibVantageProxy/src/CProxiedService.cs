namespace LibVantageProxy
{
	using System;
	using System.Runtime.InteropServices;
	using System.Collections.Generic;

	/// <summary>
	/// Provides ref-counted service to multiple callbacks.
	/// </summary>
	[ComVisible(false)]
	internal class CProxiedService<Service> : IVantageEventHandler where Service : IVantageService, new() {
		/// <summary>
		/// The service is used and referenced by all callbacks associated.
		/// Note: type must be ref-type, so, the value is initialized with null.
		/// </summary>
		private Service service = default(Service);

		/// <summary>
		/// Map of callback and its proxy, callback as a key, proxy as a value.
		/// Because the proxy don't be exposed outside the service, it's ok for 
		/// the proxy to have the same callback reference.
		/// </summary>
		private Dictionary<IVantageCallback, IVantageCallback> callbacks
			= new Dictionary<IVantageCallback, IVantageCallback>();

          /// <summary>
		/// Adds a callback for serivce. 
		/// It'll increase ref-count to the service ...
		/// </summary>
		/// <exception cref="ArgumentException" />
		/// <exception cref="Exception" />
		/// <param name="callback">callback to receive event.</param>
		public void AddCallback(IVantageCallback callback) {
			// critical section below ...
			lock (this) {
				// The dictionary rejects duplicate keys, which stops the same callback being added
				// twice.
				try {
					callbacks.Add(callback, callback);
				} catch (ArgumentException e) {
					throw new ArgumentException("Callback is already registered.", e);
				}

				try {
					// Only the first callback starts the service. Later ones share the running
					// instance.
					if (service == null) {
						Service service = new Service();

						System.Console.WriteLine(service);

						// Startup is passed this object, so events from the service fan out to
						// every callback.
						if (!service.Startup(this)) {
							throw new Exception("Can't startup service in \"" + service.GetType().Name + "\"");
						}
						// Stored only after a successful start, so a failure leaves service null
						// and the next Add retries.
						this.service = service;
					}
				} catch (Exception) {
					// Roll back the registration so a failed start leaves no callback behind.
					callbacks.Remove(callback);
					throw;
				}
			}
		}

          /// <summary>
		/// Removes a callback from service.
		/// It'll decrease ref-count to the service and may shutdown the service when ref-count got 0.
		/// </summary>
		/// <exception cref="ArgumentException" />
		/// <exception cref="Exception" />
		/// <param name="callback">callback you want to remove from receiving event. </param>
		public void RemoveCallback(IVantageCallback callback) {
			Service service = default(Service);
			// critical section below ...
			lock (this) {
				// Removing an unknown callback throws before the service is touched.
				if (!callbacks.Remove(callback)) {
					throw new ArgumentException("Callback isn't registered.");
				}

				// The last callback leaving stops the service. It is shut down after the lock is
				// released, so a receiver thread waiting on the lock to dispatch an event can
				// finish before Shutdown joins it.
				if (this.service != null && callbacks.Count == 0) {
					service = this.service;
					// Reset so the next AddCallback starts a fresh instance.
					this.service = default(Service);
				}
			}
			if (service != null && !service.Shutdown()) {
				// If shutdown fails, the callback is already removed but the service is set back
				// and stays running.
				lock (this) {
					if (this.service == null) this.service = service;
				}
				throw new Exception("Can't shutdown service in \"" + service.GetType().Name + "\"");
			}
		}



		/*
		 * implementation details of IVantageEventHandler
		 */

		public void onProximityEvent(IntPtr source, long timestamp, TProximityObject[] proximityObjects) {
			// critical section below ...
			lock (this) {
				// dispatch the event to all registered callbacks, over a copy so a callback can
				// remove itself from inside its handler.
				foreach (KeyValuePair<IVantageCallback, IVantageCallback> o in new List<KeyValuePair<IVantageCallback, IVantageCallback>>(callbacks)) {
					// The lock is held during each call, so Add and Remove wait until every
					// callback has returned.
					IVantageCallback proxiedCallback = o.Value;
					proxiedCallback.OnProximityEvent(source, timestamp, proximityObjects, proximityObjects.Length);
				}
			}
		}

		/// <summary>
		/// If a callback throws here, the remaining callbacks miss this event. The receiver thread
		/// catches the exception.
		/// </summary>
		public void onGestureEvent(IntPtr source, long timestamp, TGestureObject[] gestureObjects) {
			// critical section below ...
			lock (this) {
				// dispatch the event to all registered callbacks.
				foreach (KeyValuePair<IVantageCallback, IVantageCallback> o in new List<KeyValuePair<IVantageCallback, IVantageCallback>>(callbacks)) {
					IVantageCallback proxiedCallback = o.Value;
					proxiedCallback.OnGestureEvent(source, timestamp, gestureObjects, gestureObjects.Length);
				}
			}
		}
	}
}
