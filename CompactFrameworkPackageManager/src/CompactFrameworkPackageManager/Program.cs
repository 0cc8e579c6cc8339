using System;
using System.Windows.Forms;

namespace CompactFrameworkPackageManager
{
	/// <summary>
	/// Runs Form1 on an MTA thread.
	/// </summary>
	internal static class Program
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[MTAThread]
		private static void Main()
		{	Application.Run(new Form1());
		}
	}
}
