/*
 * Starts the app with visual styles and runs the configuration form until it closes.
 */
using System;
using System.Windows.Forms;

namespace K2CentralConfig
{
	static class Program
	{
		[STAThread] static void Main() 
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.Run(new ConfigPg());
		}
	}
}
