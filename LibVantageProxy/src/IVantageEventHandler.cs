namespace LibVantageProxy
{
	using System;
	using System.Runtime.InteropServices;

	/// <summary>
	/// Interface for an event handler of vantage service.
	/// 
	/// caution: Events may come from different thread context, so an implementation should take care
	/// of multi-thread safe policy.
	/// </summary>
	[ComVisible(false)]
	internal interface IVantageEventHandler
	{
		/// <summary>
		/// Called when a proximity event is available.
		/// </summary>
		void onProximityEvent(IntPtr source, long timestamp, TProximityObject[] proximityObjects);

		/// <summary>
		/// Called when a gesture event is available.
		/// </summary>
		void onGestureEvent(IntPtr source, long timestamp, TGestureObject[] gestureObjects);
	}
}
