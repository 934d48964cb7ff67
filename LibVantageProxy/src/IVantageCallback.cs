namespace LibVantageProxy
{
	using System;
	using System.Runtime.InteropServices;

	/// <summary>
	/// Callback interface between service and callback provider.
	/// </summary>
	[ComVisible(true)]
	[Guid("97271b20-95c6-4567-9dda-b3bba05cf0c6")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IVantageCallback
	{
		/// <summary>
		/// Called by vantage service when a gesture event is available.
		/// </summary>
		/// <param name="source">the window handle of source service</param>
		/// <param name="timestamp">timestamp when the event is occured.</param>
		/// <param name="gestureObjects">the gesture objects contained in the event.</param>
		/// <param name="gestureObjectsCount">the number of gesture objects in the array</param>
		void OnGestureEvent(System.IntPtr source, long timestamp, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex=3)] TGestureObject[] gestureObjects, int gestureObjectsCount);

		/// <summary>
		/// Called by vantage service when a proximity event is available.
		/// </summary>
		/// <param name="source">the window handle of source service</param>
		/// <param name="timestamp">timestamp when the event is occured.</param>
		/// <param name="proximityObjects">the proximity objects contained in the event.</param>
		/// <param name="proximityObjectsCount">the number of proximity objects in the array</param>
		void OnProximityEvent(System.IntPtr source, long timestamp, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex=3)] TProximityObject[] proximityObjects, int proximityObjectsCount);
	}
}
