namespace LibVantageProxy
{
	using System;
	using System.Runtime.InteropServices;

	/// <summary>
	/// The value for flags of TGestureObject.
	/// </summary>
	[Guid("DA7430C2-E1B7-4812-BCFE-818678BD04F3")]
	public enum TGestureFlags : int {
		/// <summary>
		/// The gesture object is in the boundary of screen real estate.
		/// </summary>
		GESTUREEVENTF_INXYSCREENBNDS = 1,
	};

	/// <summary>
	/// The value for mask of TGestureObject.
	/// </summary>
	[Guid("24528A32-ED13-482a-AE1E-4C13FEBE91B3")]
	public enum TGestureMask : int {
		/// <summary>
		/// The 'timestamp' variable in this structure is valid.
		/// </summary>
		GESTUREEVENTF_TIMEFROMSYSTEM = 1,

		/// <summary>
		/// 'x' & 'y' & 'z' variables in this structure are valid.
		/// </summary>
		GESTUREEVENTF_POSITIONINFO = 2,

		/// <summary>
		/// 'roll', 'pitch, and 'yaw' variables in this structuer are valid.
		/// </summary>
		GESTUREEVENTF_ANGLEINFO = 4,
	};

	/// <summary>
	/// The structure for gesture objects.
	/// </summary>
	[Guid("5C19648E-3A69-4d60-8AC4-422BBF6C702D")]
	public struct TGestureObject {
		/// <summary>
		/// specifies whether the gesture on the hand is closed or not. 
		/// If true, the gesture is opened and vice versa. 
		/// </summary>
		public bool isOpen;

		/// <summary>
		/// specifies the id of Proximity Object that's corresponding this object.
		/// </summary>
		public long id;

		/// <summary>
		/// Valid if GESTUREEVENTF_POSITIONINFO flag is set in the Mask.
		/// specifies the x coord. in Gesture Space that Gesture Object exists.
		/// </summary>
		public long x;

		/// <summary>
		/// Valid if GESTUREEVENTF_POSITIONINFO flag is set in the Mask.
		/// specifies the y coord. in Gesture Space that Gesture Object exists.
		/// </summary>
		public long y;

		/// <summary>
		/// Valid if GESTUREEVENTF_POSITIONINFO flag is set in the Mask.
		/// specifies the z coord. in Gesture Space that Gesture Object exists.
		/// </summary>
		public long z;

		/// <summary>
		/// specifies x coord. in pixel.
		/// </summary>
		public long xInPixel;

		/// <summary>
		/// specifies y coord. in pixel.
		/// </summary>
		public long yInPixel;

		/// <summary>
		/// Valid if GESTUREEVENTF_ANGLEINFO flags is set in the mask.
		/// specifies the roll angle of the palm normal vector.
		/// </summary>
		public long roll;

		/// <summary>
		/// Valid if GESTUREEVENTF_ANGLEINFO flags is set in the mask.
		/// specifies the pitch angle of the palm normal vector.
		/// </summary>
		public long pitch;

		/// <summary>
		/// Valid if GESTUREEVENTF_ANGLEINFO flags is set in the mask.
		/// specifies the yaw angle of the palm normal vector.
		/// </summary>
		public long yaw;

		/// <summary>
		/// Specifies if there's a degree of confidence of 
		/// the given position measurment been accuratly tracked on the specified
		/// Gesture object. 
		/// 0 is no confidence, 100 is 100% confident. 
		/// </summary>
		public UInt32 positionConfidence;

		/// <summary>
		/// Specifies if there's a degree of confidence 
		/// of the given angle of the palm measurment been accuratly tracked on the specified
		/// Gesture object. 
		/// 255 is no confidence, 0 is 100% confident. 
		/// </summary>
		public UInt32 orientationConfidence;

		/// <summary>
		/// 0 is no confidence, 100 is 100% confident. 
		/// </summary>
		public UInt32 gestureConfidence;

		/// <summary>
		/// Additional flags for an object. See PVGESTURE_EVENT_FLAGS definition
		/// </summary>
		public TGestureFlags flags;

		/// <summary>
		/// Additional mask for positional paramters.
		/// </summary>
		public TGestureMask mask;
	}
}
