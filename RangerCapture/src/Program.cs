/*
 * Starts Ranger Capture: the tray icon and its hooks live until Quit ends the message loop.
 */
using System;
using System.Windows.Forms;

internal static class Program {
	[STAThread]
	private static void Main() {
		Application.EnableVisualStyles();
		using (new Tray()) Application.Run();
	}
}
