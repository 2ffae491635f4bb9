/*
 * Runs the Windows Forms message loop with FormConnect as main window.
 */
using System;
using System.Windows.Forms;

namespace pxs_cal
{
	static class Program
	{
		[STAThread]
		static void Main()
		{
			Application.Run(new FormConnect());
		}
	}
}
