namespace LibVantageProxy
{
	using System;
	using System.Runtime.InteropServices;

	/// <summary>
	/// structure of PVPROXIMITY_EVENT.flags
	/// </summary>
	[Guid("C9E93F68-FD2F-4016-B508-8A9E79385679")]
	public enum TProximityFlags : int {
		/// <summary>
		/// This object is the primary object that had the first point
		/// of contact with our display space.
		/// </summary>
		PROXIMITYEVENTF_PRIMARY = 1,

		/// <summary>
		/// This object is located in our display space.
		/// </summary>
		PROXIMITYEVENTF_INXYSCREENBNDS = 2,

		/// <summary>
		/// This object is positioned in our Hover zone.
		/// </summary>
		PROXIMITYEVENTF_INHOVERZONE = 4,

		/// <summary>
		/// This object is positioned in our Touch zone.
		/// </summary>
		PROXIMITYEVENTF_INTOUCHZONE = 8,
	}

	/// <summary>
	/// structure of PVPROXIMITY_EVENT.mask
	/// </summary>
	[Guid("324528A6-7B2E-48de-9E50-EFF5544C4ECE")]
	public enum TProximityMask : int {
		/// <summary>
		/// The 'time' param in this structure is valid.
		/// </summary>
		PROXIMITYEVENTF_TIMEFROMSYSTEM = 1,

		/// <summary>
		/// 'x' & 'y' & 'z' params in this structure are valid.
		/// </summary>
		PROXIMITYEVENTF_POSITIONINFO = 2,
        
		/// <summary>
		/// 'theta', and 'phi' params in this structure are valid.
		/// </summary>
		PROXIMITYEVENTF_ANGLEINFO = 4,

		/// <summary>
		/// 'width, height in this structure are valid.
		/// </summary>
		PROXIMITYEVENTF_SIZEINFO = 8,
	}

	/// <summary>
	/// structure of PVPROXIMITY_EVENT::pObjects
	/// </summary>
	[Guid("0C5D5C03-9A7E-4943-B0EA-08775B4354B1")]
	public struct TProximityObject {
		/// <summary>
		/// Identification of this proximity object.
		/// </summary>
		public UInt32 id; 

		/// <summary>
		/// Valid if PROXIMITYEVENTF_POSITIONINFO is set in `mask'.
		/// x (horizontal) position on proximity display volume.
		/// left of the display center is negative direction.
		/// </summary>
		public long x; 

		/// <summary>
		/// Valid if PROXIMITYEVENTF_POSITIONINFO is set in `mask'.
		/// y (vertical) position on proximity display volume.
		/// top of the display center is positive direction.
		/// </summary>
		public long y; 

		/// <summary>
		/// Valid if PROXIMITYEVENTF_POSITIONINFO is set in `mask'.
		/// z (deepth) position on proximity display volume.
		/// front of the display is negative direction.
		/// </summary>
		public long z; 

		/// <summary>
		/// x coord in pixel
		/// </summary>
		public long xInPixel;

		/// <summary>
		/// y coord in pixel
		/// </summary>
		public long yInPixel;

		/// <summary>
		/// Valid if PROXIMITYEVENTF_SIZEINFO is set in `mask'.
		/// width of proximity object
		/// </summary>
		public UInt32 width; 

		/// <summary>
		/// Valid if PROXIMITYEVENTF_SIZEINFO is set in `mask'.
		/// height of proximity object
		/// </summary>
		public UInt32 height; 

		/// <summary>
		/// Valid if PROXIMITYEVENTF_ANGLEINFO is set in `mask'.
		/// </summary>
		public long theta;

		/// <summary>
		/// Valid if PROXIMITYEVENTF_ANGLEINFO is set in `mask'.
		/// </summary>
		public long phi;
		
		/// <summary>
		/// Confidence measurment: 
		/// 0 is no confidence, 100 is 100% confident. 
		/// </summary>
		public UInt32 confidence; 

		/// <summary>
		/// Index used to identify multple objects that are lists connected to the same area 
		/// associated with an event. 
		/// </summary>
		public long index; 

		/// <summary>
		/// Additional flags for an object. See PVPROXIMITY_EVENT_FLAGS definition.
		/// </summary>
		public TProximityFlags flags; 

		/// <summary>
		/// Additional mask for positional paramters.
		/// </summary>
		public TProximityMask mask; 
	}
}
