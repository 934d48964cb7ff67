namespace LibVantageProxy
{
	using System.Runtime.InteropServices;

	/// <summary>
	/// Interface for a vantage service.
	/// 
	/// caution: An implementation shouldn't raise any exceptions and returns a proper result
	/// for its function call in its interface. Because these methods can be called from C/C++ 
	/// context.
	/// </summary>
	[ComVisible(false)]
	internal interface IVantageService
	{
		/// <summary>
		/// Start the service.
		/// </summary>
		/// <returns>true if succeed, otherwise false.</returns>
		/// <param name="eventHandler">Handler to receive events</param>
		bool Startup(IVantageEventHandler eventHandler);

		/// <summary>
		/// Stop the service.
		/// </summary>
		/// <returns>true if succeed, otherwise false.</returns>
		bool Shutdown();
	}
}
