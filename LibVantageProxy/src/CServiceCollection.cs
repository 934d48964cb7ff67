namespace LibVantageProxy
{
	using System;
	using System.Runtime.InteropServices;

	/// <summary>
	/// Provides service collection for multiple services to clients.
	/// </summary>
	[ComVisible(true)]
	[Guid("45ebfd0f-e69b-4acf-a148-639138f55e1e")]
	[ClassInterface(ClassInterfaceType.None)]
	public class CServiceCollection : IServiceCollection
	{
		/// <summary>
		/// Gesture service. Not live unless enabled explicitly by client.
		/// </summary>
		private CProxiedService<CGestureService> gestureService;

		/// <summary>
		/// Proximity service. Not live unless enabled explicitly by client.
		/// </summary>
		private CProxiedService<CProximityService> proximityService;

		/// <summary>
		/// Create an instance for service collection.
		/// </summary>
		public CServiceCollection() {
			// Both proxies exist from construction, but no listener runs until a callback is
			// added.
			this.gestureService = new CProxiedService<CGestureService>();
			this.proximityService = new CProxiedService<CProximityService>();
		}

		/// <summary>
		/// Enables gesture service
		/// </summary>
		/// <exception cref="Exception" />
		/// <param name="callback">the callback to listen to the event coming from gesture service.</param>
		public void EnableGesture(IVantageCallback callback) {
			// Throws on a duplicate callback or when the gesture listener cannot start.
			gestureService.AddCallback(callback);
		}

		/// <summary>
		/// Disables gesture service.
		/// </summary>
		/// <exception cref="Exception" />
		/// <param name="callback">the callback to stop listening to the event coming from gesture service.</param>
		public void DisableGesture(IVantageCallback callback) {
			// Throws if the callback was not added. Removing the last one stops the gesture
			// listener.
			gestureService.RemoveCallback(callback);
		}

		/// <summary>
		/// Enables proximity service.
		/// </summary>
		/// <exception cref="Exception" />
		/// <param name="callback">the callback to lisetn to the event coming from proximity service.</param>
		public void EnableProximity(IVantageCallback callback) {
			// Throws on a duplicate callback or when the proximity listener cannot start.
			proximityService.AddCallback(callback);
		}

		/// <summary>
		/// Disables proximity service.
		/// </summary>
		/// <exception cref="Exception" />
		/// <param name="callback">the callback to stop listening to the event coming from proximity service.</param>
		public void DisableProximity(IVantageCallback callback) {
			// Throws if the callback was not added. Removing the last one stops the proximity
			// listener.
			proximityService.RemoveCallback(callback);
		}
	}
}
