using System;
using System.Windows.Forms;
using System.Net.Sockets;
using Microsoft.Win32;
using VideoConferencing.Properties;


namespace VideoConferencing
{
	/// <summary>
	/// Summary description for Program.
	/// </summary>
	static class Program
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[MTAThread]
		static void Main() 
		{
            // Run returns once FormVideo closes, after its Closing handler has shut down the
            // sockets and the middleware.
            Application.Run(new FormVideo());
		}
	}
}
