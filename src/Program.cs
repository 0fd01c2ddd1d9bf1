namespace APODWallpaper {
	using System;
	using System.Windows.Forms;
	
	/// <summary>
	/// Starts the APOD Wallpaper application.
	/// </summary>
	static class Program {
		[STAThread]
		static void Main() {
			Application.EnableVisualStyles();
			Application.Run(new MainForm());
		}
	}
}
