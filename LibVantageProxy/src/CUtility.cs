namespace LibVantageProxy
{
	using VantageSystem;

	/// <summary>
	/// Utility class.
	/// </summary>
	internal abstract class CUtility
	{
		/// <summary>
		/// Gets the X frame buffer pixel position from a given x world position.
		/// </summary>
		/// <param name="screenDimensions">the current screen dimensions</param>
		/// <param name="x">the x world position</param>
		/// <param name="bounds">bounds of screen region</param>
		public static long GetXInPixel(IScreenDimensions screenDimensions, long x, System.Drawing.Rectangle bounds) {
			// Shift so the volume's minimum edge maps to pixel 0. The result is relative to the
			// region's left edge; bounds.X is never added.
			x -= screenDimensions.WorldVolume.xmin;
			// Scale by Width/width, then add 0.5 and truncate to round. With xmin=-1000,
			// width=2000 and Width=1920, x=0 gives 1000*1920/2000 = 960. Negative offsets truncate
			// toward zero.
			return (long)(0.5 + (double)x * bounds.Width / screenDimensions.WorldVolume.width);
		}

          /// <summary>
		/// Gets the Y frame buffer pixel position from a given y world position.
		/// </summary>
		/// <param name="screenDimensions">the current screen dimensions</param>
		/// <param name="y">the y world position</param>
		/// <param name="bounds">bounds of screen region</param>
		public static long GetYInPixel(IScreenDimensions screenDimensions, long y, System.Drawing.Rectangle bounds) {
			// Same mapping on the vertical axis, measured down from the volume's top edge
			// (ymin + height), since world y grows upward and pixel y downward.
			y = screenDimensions.WorldVolume.ymin + screenDimensions.WorldVolume.height - y;
			// Scale by Height/height, then round by adding 0.5 and truncating.
			return (long)(0.5 + (double)y * bounds.Height / screenDimensions.WorldVolume.height);
		}
	}
}
