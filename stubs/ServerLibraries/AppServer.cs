// Stand-in for the application server's client library, which can't be had here.
namespace IxmeZo.Mseries.AppServer
{
	/// <summary>
	/// The application server's mode ("Normal" is online). The stand-in only keeps the value.
	/// </summary>
	public class AppServerMgrProxy
	{
		public string SystemMode { get; set; }
	}
}
