namespace LibVantageProxy
{
	using System;
	using System.Runtime.InteropServices;

	/// <summary>
	/// Gesture & proximity service collection interface for managed clients.
	/// </summary>
	[ComVisible(true)]
	[Guid("8c6f7e98-7ffe-40c8-9be7-e853c4c933f0")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IServiceCollection
	{
		/// <summary>
		/// Enables gesture service.
		/// </summary>
		/// <exception cref="Exception" />
		/// <param name="callback">the callback to listen to the event coming from gesture service.</param>
		void EnableGesture(IVantageCallback callback);

		/// <summary>
		/// Disables gesture service.
		/// </summary>
		/// <exception cref="Exception" />
		/// <param name="callback">the callback to stop listening to the event coming from gesture service.</param>
		void DisableGesture(IVantageCallback callback);

		/// <summary>
		/// Enables proximity service.
		/// </summary>
		/// <exception cref="Exception" />
		/// <param name="callback">the callback to lisetn to the event coming from proximity service.</param>
		void EnableProximity(IVantageCallback callback);

		/// <summary>
		/// Disables proximity service.
		/// </summary>
		/// <exception cref="Exception" />
		/// <param name="callback">the callback to stop listening to the event coming from proximity service.</param>
		void DisableProximity(IVantageCallback callback);
	}
}
