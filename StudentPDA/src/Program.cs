using System;

namespace StudentPDA
{
	static class Program
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[MTAThread]
		static void Main()
		{
			// The program ends when FormVideo closes.
			System.Windows.Forms.Application.Run( new FormVideo());
		}
	}
}
