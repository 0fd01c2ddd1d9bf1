/*
 * Drives MainForm and APOD end to end against pages and JPEG images written under the
 * APOD_TEST_WWW folder. Results are checked in the current user's registry, the temp wallpaper
 * file, the server log and the form's controls. SetUp clears the stored settings and the Run value
 * so each test begins as a first start, then writes an 800×500 high-res image, a 400×250 low-res
 * image and a page linking both. The form field holds the form made by ShowForm, which TearDown
 * disposes. The private timer handler and tray icon are reached by reflection, so a test can run
 * an update tick without waiting on a real timer.
 */
namespace APODWallpaper.Tests {
	using System;
	using System.Drawing;
	using System.Drawing.Imaging;
	using System.IO;
	using System.Reflection;
	using System.Text;
	using System.Windows.Forms;
	using Microsoft.Win32;
	using NUnit.Framework;
	
	/// <summary>
	/// The program's jobs through MainForm and APOD, with the pages served by stubs/apod_server.py
	/// from the folder APOD_TEST_WWW (see tests/run.sh).
	/// </summary>
	[TestFixture]
	public class MainFormTests {
	
		const string SETTINGS_KEY = @"Software\CalviRel\APODWallpaper";
		const string RUN_KEY = @"Software\Microsoft\Windows\CurrentVersion\Run";
		/// <summary>
		/// The URL expected when the high-resolution image is used, which is what a fresh start
		/// picks.
		/// </summary>
		const string IMAGE_URL = APOD.apodBaseUrl + "image/2612/Hi.jpg";
		
		/// <summary>
		/// Root folder that WritePage and WriteImage fill; its apod.nasa.gov subfolder mirrors the
		/// site paths the app requests.
		/// </summary>
		string www = Environment.GetEnvironmentVariable("APOD_TEST_WWW");
		MainForm form;
		
		[SetUp]
		public void SetUp() {
			// Passing false makes both deletions quiet when the key or value is absent, so SetUp
			// works on a clean machine too.
			Registry.CurrentUser.DeleteSubKeyTree(SETTINGS_KEY, false);
			Registry.CurrentUser.OpenSubKey(RUN_KEY, true).DeleteValue("CalviRelAPODWallpaper", false);
			WriteImage("2612/Hi.jpg", 800, 500);
			WriteImage("2612/Lo.jpg", 400, 250);
			WritePage(Page("2612/Hi.jpg", "2612/Lo.jpg", " Stars. "));
		}
		
		[TearDown]
		public void TearDown() {
			if(form != null) {
				form.Dispose();
				form = null;
			}
		}
		
		//-------------------------
		// Helpers
		//-------------------------
		
		static string Page(string hiRes, string loRes, string explanation) {
			// Builds a page in the shape APOD parses: a null hiRes drops the surrounding link so
			// only the low-res IMG remains, and a null explanation drops the Explanation block.
			StringBuilder sb = new StringBuilder("<html><body>\n<center>\n<h1> Astronomy Picture of the Day </h1>\n");
			if(hiRes != null) {
				sb.Append("<a href=\"image/" + hiRes + "\">\n");
			}
			sb.Append("<IMG SRC=\"image/" + loRes + "\"\nalt=\"stars\">");
			if(hiRes != null) {
				sb.Append("</a>");
			}
			sb.Append("\n</center>\n\n<center>\n<b> Test Title </b> <br>\n<b> Credit: </b> tests\n</center> <p>\n");
			if(explanation != null) {
				sb.Append("<b> Explanation: </b>" + explanation + "<p> <center>\n</center>\n");
			}
			return sb.Append("</body></html>\n").ToString();
		}
		
		string PagePath {
			// The page every test rewrites; deleting it makes the next update fail.
			get { return Path.Combine(www, "apod.nasa.gov/apod/astropix.html"); }
		}
		
		void WritePage(string html) {
			Directory.CreateDirectory(Path.GetDirectoryName(PagePath));
			File.WriteAllText(PagePath, html);
		}
		
		void WriteImage(string name, int width, int height) {
			string path = Path.Combine(www, "apod.nasa.gov/apod/image/" + name);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			using(Bitmap b = new Bitmap(width, height)) {
				b.Save(path, ImageFormat.Jpeg);
			}
		}
		
		static object Setting(string name) {
			using(RegistryKey k = Registry.CurrentUser.OpenSubKey(SETTINGS_KEY)) {
				return k == null ? null : k.GetValue(name);
			}
		}
		
		static void SetSetting(string name, string value) {
			using(RegistryKey k = Registry.CurrentUser.CreateSubKey(SETTINGS_KEY)) {
				k.SetValue(name, value);
			}
		}
		
		static object Desktop(string name) {
			using(RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop")) {
				return k.GetValue(name);
			}
		}
		
		static object RunValue() {
			using(RegistryKey k = Registry.CurrentUser.OpenSubKey(RUN_KEY)) {
				return k.GetValue("CalviRelAPODWallpaper");
			}
		}
		
		/// <summary>
		/// Disposing the previous form and making a new one simulates a later program start that
		/// reads the stored settings; DoEvents lets the load and show handlers run before the test
		/// asserts.
		/// </summary>
		MainForm ShowForm() {
			if(form != null) {
				form.Dispose();
			}
			form = new MainForm();
			form.Show();
			Application.DoEvents();
			return form;
		}
		
		T Find<T>(string name) where T : Control {
			// Searches nested controls too; indexing [0] throws if no control has that name.
			return (T)form.Controls.Find(name, true)[0];
		}
		
		ToolStripItem MenuItem(string name) {
			return form.ContextMenuStrip.Items[name];
		}
		
		string Status {
			get { return Find<TextBox>("StatusTextBox").Text; }
		}
		
		void ClickUpdateNow() {
			Find<Button>("updateNowButton").PerformClick();
			Application.DoEvents();
		}
		
		void Tick() {
			// Calls the private timer handler directly with a null sender, so a test controls
			// exactly when a due-check happens.
			typeof(MainForm).GetMethod("timer1_Tick", BindingFlags.NonPublic | BindingFlags.Instance)
				.Invoke(form, new object[] { null, EventArgs.Empty });
		}
		
		NotifyIcon Tray {
			get { return (NotifyIcon)typeof(MainForm).GetField("notifyIcon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form); }
		}
		
		static string WallpaperFile {
			// The file in the temp folder that the app writes and points the desktop at.
			get { return Path.Combine(Path.GetTempPath(), "apod_wallpaper.jpg"); }
		}
		
		//-------------------------
		// Start and settings
		//-------------------------
		
		[Test]
		public void FirstStartWritesDefaultsAndShowsLaterStartsHide() {
			ShowForm();
			Assert.IsTrue(form.Visible);
			Assert.AreEqual(FormWindowState.Normal, form.WindowState);
			Assert.AreEqual(Application.ExecutablePath, RunValue());
			Assert.AreEqual("00:00:00", Setting("AutoUpdateTimeOfDay"));
			Assert.AreEqual("Stretched", Setting("WallPaperStyle"));
			Guid id;
			Assert.IsTrue(Guid.TryParse((string)Setting("VisitorId"), out id));
			
			// The settings written by the first start now exist, so this start stays hidden.
			ShowForm();
			Assert.IsFalse(form.Visible);
		}
		
		[Test]
		public void SettingsAreStoredAndNextUpdateShown() {
			ShowForm();
			Find<RadioButton>("tiledRadio").PerformClick();
			Assert.AreEqual("Tiled", Setting("WallPaperStyle"));
			Find<CheckBox>("UseHiResImageCB").Checked = false;
			Assert.AreEqual("False", Setting("UseHighResolutionImages"));
			Find<CheckBox>("StartAutomaticallyCheckBox").Checked = false;
			Assert.IsNull(RunValue());
			Find<CheckBox>("StartAutomaticallyCheckBox").Checked = true;
			Assert.AreEqual(Application.ExecutablePath, RunValue());
			
			// With a last update on an evening and a time of day of 06:30, the next update falls
			// on the following day between 06:30 and 06:45.
			SetSetting("LastUpdateDtm", "2026-03-10T17:42:00");
			TextBox time = Find<TextBox>("UpdateTimeOfDayTextBox");
			// The time is saved only after focus leaves the box, which is why focus moves to the
			// button and DoEvents runs before reading the setting; "06:30" is stored as
			// "06:30:00".
			time.Focus();
			time.Text = "06:30";
			Find<Button>("updateNowButton").Focus();
			Application.DoEvents();
			Assert.AreEqual("06:30:00", Setting("AutoUpdateTimeOfDay"));
			DateTime next = new DateTime(2026, 3, 11, 6, 30, 0);
			Assert.AreEqual(next.ToShortDateString() + " between " + next.ToShortTimeString() + " and " + next.AddMinutes(15).ToShortTimeString(),
			                Find<TextBox>("NextScheduledUpdateTextBox").Text);
		}
		
		//-------------------------
		// Tray and explanation
		//-------------------------
		
		[Test]
		public void CloseAndMinimizeHideToTrayAndSaveRestoreShows() {
			ShowForm();
			Find<TextBox>("UpdateTimeOfDayTextBox").Text = "07:15";
			// Closing hides the form instead of disposing it, and the typed time is saved even
			// though the box never lost focus.
			form.Close();
			Application.DoEvents();
			Assert.IsFalse(form.Visible);
			Assert.IsFalse(form.IsDisposed);
			Assert.IsTrue(Tray.Visible);
			Assert.AreEqual("07:15:00", Setting("AutoUpdateTimeOfDay"));
			
			MenuItem("restoreToolStripMenuItem").PerformClick();
			Application.DoEvents();
			Assert.IsTrue(form.Visible);
			Assert.AreEqual(FormWindowState.Normal, form.WindowState);
			
			Find<TextBox>("UpdateTimeOfDayTextBox").Text = "08:00";
			form.WindowState = FormWindowState.Minimized;
			// Hiding after minimizing happens through queued events, so this polls for up to 20 ×
			// 50 ms, about one second.
			for(int i = 0; i < 20 && form.Visible; i++) {
				System.Threading.Thread.Sleep(50);
				Application.DoEvents();
			}
			Assert.IsFalse(form.Visible);
			Assert.AreEqual("08:00:00", Setting("AutoUpdateTimeOfDay"));
		}
		
		[Test]
		public void ExplanationMenuShowsStoredExplanation() {
			SetSetting("LastExplanation", "<h3>Title</h3>\nSome stars.");
			ShowForm();
			MenuItem("aPODExplanationToolStripMenuItem").PerformClick();
			ExplanationForm f = null;
			// Takes the last ExplanationForm among the open forms; it is disposed in finally so it
			// does not stay open into later tests.
			foreach(Form open in Application.OpenForms) {
				if(open is ExplanationForm) {
					f = (ExplanationForm)open;
				}
			}
			Assert.IsNotNull(f);
			try {
				// The form's only control is its text box, which shows the stored HTML fragment
				// unchanged.
				Assert.AreEqual("<h3>Title</h3>\nSome stars.", f.Controls[0].Text);
			} finally {
				f.Dispose();
			}
		}
		
		//-------------------------
		// Updates
		//-------------------------
		
		[Test]
		public void UpdateNowSetsWallpaperAndSendsBeaconTwice() {
			ShowForm();
			// The one-second margin keeps the time comparisons from failing when a shown or file
			// time drops sub-second precision.
			DateTime start = DateTime.Now.AddSeconds(-1);
			ClickUpdateNow();
			Assert.AreEqual("ok", Status);
			Assert.AreEqual(IMAGE_URL, Find<TextBox>("LastUrlTextBox").Text);
			Assert.That(DateTime.Parse(Find<TextBox>("LastUpdatedTextBox").Text), Is.GreaterThanOrEqualTo(start));
			Assert.That(File.GetLastWriteTime(WallpaperFile), Is.GreaterThanOrEqualTo(start));
			Assert.AreEqual(WallpaperFile, Desktop("Wallpaper"));
			// Stretched gives WallpaperStyle "2" with TileWallpaper "0"; the style tests below
			// cover the other mappings.
			Assert.AreEqual("2", Desktop("WallpaperStyle"));
			Assert.AreEqual("0", Desktop("TileWallpaper"));
			string log = File.ReadAllText(Environment.GetEnvironmentVariable("APOD_SERVER_LOG"));
			StringAssert.Contains("__utm.gif?", log);
			// The beacon request in the server log must carry the visitor id stored at first
			// start.
			StringAssert.Contains("&utmvid=" + Setting("VisitorId") + "&", log);
			
			ClickUpdateNow();
			Assert.AreEqual("ok", Status);
		}
		
		[Test]
		public void StylesWriteDesktopValuesAndScaleToScreen() {
			ShowForm();
			Find<RadioButton>("tiledRadio").PerformClick();
			ClickUpdateNow();
			Assert.AreEqual("1", Desktop("WallpaperStyle"));
			Assert.AreEqual("1", Desktop("TileWallpaper"));
			
			Find<RadioButton>("centeredRadio").PerformClick();
			ClickUpdateNow();
			Assert.AreEqual("1", Desktop("WallpaperStyle"));
			Assert.AreEqual("0", Desktop("TileWallpaper"));
			
			// Scaled-and-centered writes the same desktop values as centered, but first resizes
			// the image to fit the screen.
			Find<RadioButton>("ScaledAndCenterRadioButton").PerformClick();
			ClickUpdateNow();
			Assert.AreEqual("ok", Status);
			Assert.AreEqual("1", Desktop("WallpaperStyle"));
			Assert.AreEqual("0", Desktop("TileWallpaper"));
			Rectangle screen = Screen.PrimaryScreen.WorkingArea;
			using(Image saved = Image.FromFile(WallpaperFile)) {
				Assert.That(saved.Width, Is.LessThanOrEqualTo(screen.Width));
				Assert.That(saved.Height, Is.LessThanOrEqualTo(screen.Height));
				// With a 1920×1040 working area, the 800×500 image scales to 1920 wide and 1200
				// tall, which is too tall, so the height becomes 1040 and the width 1664, keeping
				// the 1.6 ratio.
				Assert.IsTrue(saved.Width == screen.Width || saved.Height == screen.Height);
				Assert.AreEqual(800.0 / 500.0, (double)saved.Width / saved.Height, 0.01);
			}
		}
		
		[Test]
		public void LowResolutionImageIsUsedWhenHighResolutionIsOffOrMissing() {
			// Used without the form, so the test only reads the chosen image URL.
			APOD apod = new APOD();
			apod.updateImage(false);
			Assert.AreEqual(APOD.apodBaseUrl + "image/2612/Lo.jpg", apod.LastAPODImageUrl);
			
			WritePage(Page(null, "2612/Lo2.jpg", " Stars. "));
			// The page has no high-res link, so the low-res image is chosen even when high
			// resolution is requested.
			apod.updateImage(true);
			Assert.AreEqual(APOD.apodBaseUrl + "image/2612/Lo2.jpg", apod.LastAPODImageUrl);
		}
		
		[Test]
		public void ExplanationIsTitleAndExplanationOrNotAvailable() {
			APOD apod = new APOD();
			apod.updateImage(true);
			// The bold title becomes an h3 heading and the text between "Explanation: </b>" and
			// "<p>" is kept with its spaces.
			Assert.AreEqual("<h3>Test Title</h3>" + Environment.NewLine + " Stars. ", apod.LastExplanation);
			
			WritePage(Page("2612/Other.jpg", "2612/Lo.jpg", null));
			apod.updateImage(true);
			Assert.AreEqual("<h3>Test Title</h3>" + Environment.NewLine + "Not Available", apod.LastExplanation);
		}
		
		[Test]
		public void VideoDayLeavesWallpaper() {
			// Both links point to an mp4, which is not a supported image type, so the wallpaper
			// value set just below must stay untouched.
			WritePage(Page("2612/Comet.mp4", "2612/Comet.mp4", " A comet. "));
			using(RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop", true)) {
				k.SetValue("Wallpaper", "before");
			}
			ShowForm();
			ClickUpdateNow();
			StringAssert.StartsWith("Background not updated because the APOD image is not a supported image type", Status);
			Assert.AreEqual("before", Desktop("Wallpaper"));
		}
		
		[Test]
		public void TimerTickUpdatesOnlyWhenDue() {
			ShowForm();
			// SetUp removed LastUpdateDtm, so the first tick finds an update due.
			Tick();
			Assert.AreEqual("ok", Status);
			Assert.AreEqual(IMAGE_URL, Setting("LastImageUrl"));
			
			WriteImage("2612/Other.jpg", 80, 50);
			WritePage(Page("2612/Other.jpg", "2612/Lo.jpg", " Other. "));
			// The update just ran, so this tick is not due and the new page is ignored.
			Tick();
			Assert.AreEqual(IMAGE_URL, Setting("LastImageUrl"));
			
			// A last update two days back makes the next tick due.
			SetSetting("LastUpdateDtm", DateTime.Now.AddDays(-2).ToString("s"));
			Tick();
			Assert.AreEqual(APOD.apodBaseUrl + "image/2612/Other.jpg", Setting("LastImageUrl"));
		}
		
		[Test]
		public void RepeatedFailuresWarnFromTrayAndSuccessResetsCount() {
			ShowForm();
			ClickUpdateNow();
			File.Delete(PagePath);
			SetSetting("LastUpdateDtm", DateTime.Now.AddDays(-2).ToString("s"));
			// The first four failed ticks only count attempts in the status and leave the tray
			// balloon empty.
			for(int n = 1; n <= 4; n++) {
				Tick();
				Assert.AreEqual("Could not update image from APOD site. Attempt # " + n + " of 4.", Status);
			}
			Assert.IsNullOrEmpty(Tray.BalloonTipText);
			
			// The fifth failure shows the plain message, raises the tray balloon and writes an
			// event log entry.
			Tick();
			Assert.AreEqual("Could not update image from APOD site.", Status);
			StringAssert.StartsWith("Could not update image from APOD site.", Tray.BalloonTipText);
			// The event log folder is the MONO_EVENTLOG_TYPE value after its "local:" prefix.
			string logDir = Path.Combine(Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE").Substring("local:".Length), "Application");
			StringBuilder entries = new StringBuilder();
			foreach(string entry in Directory.GetFiles(logDir, "*.log")) {
				entries.Append(File.ReadAllText(entry));
			}
			StringAssert.Contains("Could not update image from APOD site.", entries.ToString());
			
			WritePage(Page("2612/Hi.jpg", "2612/Lo.jpg", " Stars. "));
			// A success resets the failure count, so the next failure is reported as attempt 1
			// again.
			Tick();
			Assert.AreEqual("ok", Status);
			File.Delete(PagePath);
			Tick();
			Assert.AreEqual("Could not update image from APOD site. Attempt # 1 of 4.", Status);
		}
	}
}
