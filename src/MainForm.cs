/*
 * Runs a Windows Forms tray application that fetches an image through the APOD class and sets it
 * as the desktop wallpaper, keeping its settings in a per-user registry key. The constructor
 * builds the controls, detects a first run, and loads registry values into the controls with
 * modelToView. It then starts a 15-minute timer whose ticks call UpdateNow once the next scheduled
 * time has passed. The form's properties read or write the registry on every access, so the
 * registry holds the state; viewToModel and the CheckedChanged and Leave handlers copy control
 * values back. A user close or a minimize hides the form instead of ending it, and the tray menu's
 * Exit item ends the application.
 */
namespace APODWallpaper {
	using System;
	using System.Text;
	using System.Runtime.InteropServices;
	using Microsoft.Win32;
	using System.Net.NetworkInformation;
	using System.Diagnostics;
	using System.Drawing.Imaging;
	using System.Drawing;
	using System.Threading;
	
	using System.ComponentModel;
	using System.Windows.Forms;
	
	
	/// <summary>
	/// MainForm provides the user interface for the APOD Wallpaper application.  It
	/// allows the user to view updates, manage which images are used for the Wallpaper
	/// and setup prefrences such as how often to get a new image.
	/// </summary>
	public class MainForm : Form {
	
		//-------------------------
		// Constants
		//-------------------------
		
		/// <summary> Date in yyyy-MM-dd format </summary>
		const string DATE_FORMAT = "yyyy-MM-dd";
		
		/// <summary> Date and time in yyyy-MM-dd HH:mm format </summary>
		const string DATETIME_FORMAT = "yyyy-MM-dd HH:mm";
		
		/// <summary> time in HH:mm format </summary>
		const string TIME_FORMAT = "HH:mm";
		
		/// <summary> Registry key for the auto start of the current user </summary>
		string AUTOSTART_REG_KEY = @"Software\Microsoft\Windows\CurrentVersion\Run";
	
		/// <summary> Registry name of the value indicating that the app should start autmoatically </summary>
		string AUTOSTART_REG_VALUE = "CalviRelAPODWallpaper";
	
		/// <summary> Registry key for user specific settings </summary>
		string APPLICATION_REG_KEY = @"Software\CalviRel\APODWallpaper";

		/// <summary> Time that must elapse between update attempts </summary>
		TimeSpan TIMER_UPDATE_PERIOD = TimeSpan.FromMinutes(15.0);

		/// <summary> Number of update attempts allowed before we flag the user </summary>
		int MAX_ATTEMPTS_BEFORE_ERROR = 4;
		
		//--------------------------
		// Fields
		//--------------------------
		
		/// <summary> Class handles downloading th image </summary>
		APOD apod;
		
		/// <summary> did the first display of the app update the settings? </summary>
		bool isFirstRun;
		
		/// <summary> Number of failed attempts to update </summary>
		int nbrUpdateAttempts = 0;
		
		/// <summary>
		/// Dispose the form and all components.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Only a managed dispose releases the designer container, which owns the tray icon,
			// its context menu and the Forms timer created with it.
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			
			base.Dispose( disposing );
		}
	
		/// <summary>
		/// Creates the controls, takes their text and layout from the form's resources, and wires
		/// the event handlers defined below. All four style radio buttons share
		/// tiledRadio_CheckedChanged, and the form starts with WindowState set to Minimized.
		/// </summary>
		private void InitializeComponent() {
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
			this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
			this.contextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.restoreToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.aPODExplanationToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.browseAPODToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.browsePopularImagesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.APOD1Label = new System.Windows.Forms.Label();
			this.LastImageUrlLabel = new System.Windows.Forms.Label();
			this.lastUpdatedLabel = new System.Windows.Forms.Label();
			this.updateNowButton = new System.Windows.Forms.Button();
			this.LastUrlTextBox = new System.Windows.Forms.TextBox();
			this.LastUpdatedTextBox = new System.Windows.Forms.TextBox();
			this.APODLinkLabel = new System.Windows.Forms.LinkLabel();
			this.label5 = new System.Windows.Forms.Label();
			this.nextScheduledUpdateLabel = new System.Windows.Forms.Label();
			this.NextScheduledUpdateTextBox = new System.Windows.Forms.TextBox();
			this.UpdateTimeOfDayTextBox = new System.Windows.Forms.TextBox();
			this.UpdateTimeOfDayLabel = new System.Windows.Forms.Label();
			this.StartAutomaticallyCheckBox = new System.Windows.Forms.CheckBox();
			this.TimeZoneLabel = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.StretchedRadio = new System.Windows.Forms.RadioButton();
			this.centeredRadio = new System.Windows.Forms.RadioButton();
			this.tiledRadio = new System.Windows.Forms.RadioButton();
			this.label6 = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.pictureBox3 = new System.Windows.Forms.PictureBox();
			this.pictureBox2 = new System.Windows.Forms.PictureBox();
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.UseHiResImageCB = new System.Windows.Forms.CheckBox();
			this.panel3 = new System.Windows.Forms.Panel();
			this.panel2 = new System.Windows.Forms.Panel();
			this.pictureBox4 = new System.Windows.Forms.PictureBox();
			this.panel1 = new System.Windows.Forms.Panel();
			this.label2 = new System.Windows.Forms.Label();
			this.ScaledAndCenterRadioButton = new System.Windows.Forms.RadioButton();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.label7 = new System.Windows.Forms.Label();
			this.StatusTextBox = new System.Windows.Forms.TextBox();
			this.timer1 = new System.Windows.Forms.Timer(this.components);
			this.contextMenuStrip.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox3)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
			this.groupBox1.SuspendLayout();
			this.panel3.SuspendLayout();
			this.panel2.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox4)).BeginInit();
			this.panel1.SuspendLayout();
			this.groupBox2.SuspendLayout();
			this.SuspendLayout();
			// 
			// notifyIcon
			// 
			this.notifyIcon.ContextMenuStrip = this.contextMenuStrip;
			resources.ApplyResources(this.notifyIcon, "notifyIcon");
			this.notifyIcon.DoubleClick += new System.EventHandler(this.notifyIcon_DoubleClick);
			// 
			// contextMenuStrip
			// 
			this.contextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
									this.restoreToolStripMenuItem,
									this.aPODExplanationToolStripMenuItem,
									this.browseAPODToolStripMenuItem,
									this.browsePopularImagesToolStripMenuItem,
									this.exitToolStripMenuItem});
			this.contextMenuStrip.Name = "contextMenuStrip1";
			this.contextMenuStrip.ShowImageMargin = false;
			resources.ApplyResources(this.contextMenuStrip, "contextMenuStrip");
			// 
			// restoreToolStripMenuItem
			// 
			this.restoreToolStripMenuItem.Name = "restoreToolStripMenuItem";
			resources.ApplyResources(this.restoreToolStripMenuItem, "restoreToolStripMenuItem");
			this.restoreToolStripMenuItem.Click += new System.EventHandler(this.restoreToolStripMenuItem_Click);
			// 
			// aPODExplanationToolStripMenuItem
			// 
			this.aPODExplanationToolStripMenuItem.Name = "aPODExplanationToolStripMenuItem";
			resources.ApplyResources(this.aPODExplanationToolStripMenuItem, "aPODExplanationToolStripMenuItem");
			this.aPODExplanationToolStripMenuItem.Click += new System.EventHandler(this.APODExplanationToolStripMenuItem_Click);
			// 
			// browseAPODToolStripMenuItem
			// 
			this.browseAPODToolStripMenuItem.Name = "browseAPODToolStripMenuItem";
			resources.ApplyResources(this.browseAPODToolStripMenuItem, "browseAPODToolStripMenuItem");
			this.browseAPODToolStripMenuItem.Click += new System.EventHandler(this.browseAPODToolStripMenuItem_Click);
			// 
			// browsePopularImagesToolStripMenuItem
			// 
			this.browsePopularImagesToolStripMenuItem.Name = "browsePopularImagesToolStripMenuItem";
			resources.ApplyResources(this.browsePopularImagesToolStripMenuItem, "browsePopularImagesToolStripMenuItem");
			this.browsePopularImagesToolStripMenuItem.Click += new System.EventHandler(this.browsePopularImagesToolStripMenuItem_Click);
			// 
			// exitToolStripMenuItem
			// 
			this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
			resources.ApplyResources(this.exitToolStripMenuItem, "exitToolStripMenuItem");
			this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
			// 
			// APOD1Label
			// 
			resources.ApplyResources(this.APOD1Label, "APOD1Label");
			this.APOD1Label.Name = "APOD1Label";
			// 
			// LastImageUrlLabel
			// 
			resources.ApplyResources(this.LastImageUrlLabel, "LastImageUrlLabel");
			this.LastImageUrlLabel.Name = "LastImageUrlLabel";
			// 
			// lastUpdatedLabel
			// 
			resources.ApplyResources(this.lastUpdatedLabel, "lastUpdatedLabel");
			this.lastUpdatedLabel.Name = "lastUpdatedLabel";
			// 
			// updateNowButton
			// 
			resources.ApplyResources(this.updateNowButton, "updateNowButton");
			this.updateNowButton.Name = "updateNowButton";
			this.updateNowButton.UseVisualStyleBackColor = true;
			this.updateNowButton.Click += new System.EventHandler(this.UpdateNowButton_Click);
			// 
			// LastUrlTextBox
			// 
			resources.ApplyResources(this.LastUrlTextBox, "LastUrlTextBox");
			this.LastUrlTextBox.Name = "LastUrlTextBox";
			this.LastUrlTextBox.ReadOnly = true;
			// 
			// LastUpdatedTextBox
			// 
			resources.ApplyResources(this.LastUpdatedTextBox, "LastUpdatedTextBox");
			this.LastUpdatedTextBox.Name = "LastUpdatedTextBox";
			this.LastUpdatedTextBox.ReadOnly = true;
			// 
			// APODLinkLabel
			// 
			resources.ApplyResources(this.APODLinkLabel, "APODLinkLabel");
			this.APODLinkLabel.Name = "APODLinkLabel";
			this.APODLinkLabel.TabStop = true;
			this.APODLinkLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.APODLinkLabel_LinkClicked);
			// 
			// label5
			// 
			resources.ApplyResources(this.label5, "label5");
			this.label5.Name = "label5";
			// 
			// nextScheduledUpdateLabel
			// 
			resources.ApplyResources(this.nextScheduledUpdateLabel, "nextScheduledUpdateLabel");
			this.nextScheduledUpdateLabel.Name = "nextScheduledUpdateLabel";
			// 
			// NextScheduledUpdateTextBox
			// 
			resources.ApplyResources(this.NextScheduledUpdateTextBox, "NextScheduledUpdateTextBox");
			this.NextScheduledUpdateTextBox.Name = "NextScheduledUpdateTextBox";
			this.NextScheduledUpdateTextBox.ReadOnly = true;
			// 
			// UpdateTimeOfDayTextBox
			// 
			resources.ApplyResources(this.UpdateTimeOfDayTextBox, "UpdateTimeOfDayTextBox");
			this.UpdateTimeOfDayTextBox.Name = "UpdateTimeOfDayTextBox";
			this.UpdateTimeOfDayTextBox.Leave += new System.EventHandler(this.UpdateTimeOfDayTextBox_Leave);
			// 
			// UpdateTimeOfDayLabel
			// 
			resources.ApplyResources(this.UpdateTimeOfDayLabel, "UpdateTimeOfDayLabel");
			this.UpdateTimeOfDayLabel.Name = "UpdateTimeOfDayLabel";
			// 
			// StartAutomaticallyCheckBox
			// 
			resources.ApplyResources(this.StartAutomaticallyCheckBox, "StartAutomaticallyCheckBox");
			this.StartAutomaticallyCheckBox.Checked = true;
			this.StartAutomaticallyCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
			this.StartAutomaticallyCheckBox.Name = "StartAutomaticallyCheckBox";
			this.StartAutomaticallyCheckBox.UseVisualStyleBackColor = true;
			this.StartAutomaticallyCheckBox.CheckedChanged += new System.EventHandler(this.StartAutomaticallyCheckBox_CheckedChanged);
			// 
			// TimeZoneLabel
			// 
			resources.ApplyResources(this.TimeZoneLabel, "TimeZoneLabel");
			this.TimeZoneLabel.Name = "TimeZoneLabel";
			// 
			// label1
			// 
			resources.ApplyResources(this.label1, "label1");
			this.label1.ForeColor = System.Drawing.Color.LightSlateGray;
			this.label1.Name = "label1";
			// 
			// StretchedRadio
			// 
			resources.ApplyResources(this.StretchedRadio, "StretchedRadio");
			this.StretchedRadio.Name = "StretchedRadio";
			this.StretchedRadio.UseVisualStyleBackColor = true;
			this.StretchedRadio.CheckedChanged += new System.EventHandler(this.tiledRadio_CheckedChanged);
			// 
			// centeredRadio
			// 
			resources.ApplyResources(this.centeredRadio, "centeredRadio");
			this.centeredRadio.Name = "centeredRadio";
			this.centeredRadio.UseVisualStyleBackColor = true;
			this.centeredRadio.CheckedChanged += new System.EventHandler(this.tiledRadio_CheckedChanged);
			// 
			// tiledRadio
			// 
			resources.ApplyResources(this.tiledRadio, "tiledRadio");
			this.tiledRadio.Name = "tiledRadio";
			this.tiledRadio.UseVisualStyleBackColor = true;
			this.tiledRadio.CheckedChanged += new System.EventHandler(this.tiledRadio_CheckedChanged);
			// 
			// label6
			// 
			resources.ApplyResources(this.label6, "label6");
			this.label6.Name = "label6";
			// 
			// label4
			// 
			resources.ApplyResources(this.label4, "label4");
			this.label4.Name = "label4";
			// 
			// label3
			// 
			resources.ApplyResources(this.label3, "label3");
			this.label3.Name = "label3";
			// 
			// pictureBox3
			// 
			this.pictureBox3.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			resources.ApplyResources(this.pictureBox3, "pictureBox3");
			this.pictureBox3.Name = "pictureBox3";
			this.pictureBox3.TabStop = false;
			// 
			// pictureBox2
			// 
			this.pictureBox2.BackColor = System.Drawing.SystemColors.Control;
			resources.ApplyResources(this.pictureBox2, "pictureBox2");
			this.pictureBox2.Name = "pictureBox2";
			this.pictureBox2.TabStop = false;
			// 
			// pictureBox1
			// 
			this.pictureBox1.BackColor = System.Drawing.SystemColors.Control;
			resources.ApplyResources(this.pictureBox1, "pictureBox1");
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.TabStop = false;
			// 
			// groupBox1
			// 
			resources.ApplyResources(this.groupBox1, "groupBox1");
			this.groupBox1.Controls.Add(this.UseHiResImageCB);
			this.groupBox1.Controls.Add(this.panel3);
			this.groupBox1.Controls.Add(this.panel2);
			this.groupBox1.Controls.Add(this.panel1);
			this.groupBox1.Controls.Add(this.label2);
			this.groupBox1.Controls.Add(this.ScaledAndCenterRadioButton);
			this.groupBox1.Controls.Add(this.label6);
			this.groupBox1.Controls.Add(this.label4);
			this.groupBox1.Controls.Add(this.centeredRadio);
			this.groupBox1.Controls.Add(this.label3);
			this.groupBox1.Controls.Add(this.tiledRadio);
			this.groupBox1.Controls.Add(this.pictureBox3);
			this.groupBox1.Controls.Add(this.StretchedRadio);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.TabStop = false;
			// 
			// UseHiResImageCB
			// 
			resources.ApplyResources(this.UseHiResImageCB, "UseHiResImageCB");
			this.UseHiResImageCB.Checked = true;
			this.UseHiResImageCB.CheckState = System.Windows.Forms.CheckState.Checked;
			this.UseHiResImageCB.Name = "UseHiResImageCB";
			this.UseHiResImageCB.UseVisualStyleBackColor = true;
			this.UseHiResImageCB.CheckedChanged += new System.EventHandler(this.UseHiResImageCB_CheckedChanged);
			// 
			// panel3
			// 
			this.panel3.BackColor = System.Drawing.SystemColors.Desktop;
			this.panel3.Controls.Add(this.pictureBox2);
			resources.ApplyResources(this.panel3, "panel3");
			this.panel3.Name = "panel3";
			// 
			// panel2
			// 
			this.panel2.BackColor = System.Drawing.SystemColors.Desktop;
			this.panel2.Controls.Add(this.pictureBox4);
			resources.ApplyResources(this.panel2, "panel2");
			this.panel2.Name = "panel2";
			// 
			// pictureBox4
			// 
			this.pictureBox4.BackColor = System.Drawing.SystemColors.Control;
			this.pictureBox4.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			resources.ApplyResources(this.pictureBox4, "pictureBox4");
			this.pictureBox4.Name = "pictureBox4";
			this.pictureBox4.TabStop = false;
			// 
			// panel1
			// 
			this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.panel1.Controls.Add(this.pictureBox1);
			resources.ApplyResources(this.panel1, "panel1");
			this.panel1.Name = "panel1";
			// 
			// label2
			// 
			resources.ApplyResources(this.label2, "label2");
			this.label2.Name = "label2";
			// 
			// ScaledAndCenterRadioButton
			// 
			resources.ApplyResources(this.ScaledAndCenterRadioButton, "ScaledAndCenterRadioButton");
			this.ScaledAndCenterRadioButton.Checked = true;
			this.ScaledAndCenterRadioButton.Name = "ScaledAndCenterRadioButton";
			this.ScaledAndCenterRadioButton.TabStop = true;
			this.ScaledAndCenterRadioButton.UseVisualStyleBackColor = true;
			this.ScaledAndCenterRadioButton.CheckedChanged += new System.EventHandler(this.tiledRadio_CheckedChanged);
			// 
			// groupBox2
			// 
			resources.ApplyResources(this.groupBox2, "groupBox2");
			this.groupBox2.Controls.Add(this.label7);
			this.groupBox2.Controls.Add(this.StatusTextBox);
			this.groupBox2.Controls.Add(this.UpdateTimeOfDayLabel);
			this.groupBox2.Controls.Add(this.updateNowButton);
			this.groupBox2.Controls.Add(this.LastImageUrlLabel);
			this.groupBox2.Controls.Add(this.label1);
			this.groupBox2.Controls.Add(this.lastUpdatedLabel);
			this.groupBox2.Controls.Add(this.LastUrlTextBox);
			this.groupBox2.Controls.Add(this.LastUpdatedTextBox);
			this.groupBox2.Controls.Add(this.NextScheduledUpdateTextBox);
			this.groupBox2.Controls.Add(this.nextScheduledUpdateLabel);
			this.groupBox2.Controls.Add(this.TimeZoneLabel);
			this.groupBox2.Controls.Add(this.UpdateTimeOfDayTextBox);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.TabStop = false;
			// 
			// label7
			// 
			resources.ApplyResources(this.label7, "label7");
			this.label7.Name = "label7";
			// 
			// StatusTextBox
			// 
			resources.ApplyResources(this.StatusTextBox, "StatusTextBox");
			this.StatusTextBox.Name = "StatusTextBox";
			this.StatusTextBox.ReadOnly = true;
			// 
			// MainForm
			// 
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.SystemColors.Control;
			this.ContextMenuStrip = this.contextMenuStrip;
			this.Controls.Add(this.groupBox2);
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.StartAutomaticallyCheckBox);
			this.Controls.Add(this.label5);
			this.Controls.Add(this.APODLinkLabel);
			this.Controls.Add(this.APOD1Label);
			this.MaximizeBox = false;
			this.Name = "MainForm";
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
			this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
			this.Load += new System.EventHandler(this.MainForm_Load);
			this.VisibleChanged += new System.EventHandler(this.MainForm_VisibleChanged);
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
			this.Resize += new System.EventHandler(this.MainForm_Resize);
			this.contextMenuStrip.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.pictureBox3)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			this.panel3.ResumeLayout(false);
			this.panel2.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.pictureBox4)).EndInit();
			this.panel1.ResumeLayout(false);
			this.groupBox2.ResumeLayout(false);
			this.groupBox2.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		/// <summary>
		/// Container passed to the tray icon, context menu and Forms timer so that Dispose releases
		/// them together.
		/// </summary>
		private System.ComponentModel.IContainer components;

		private System.Windows.Forms.NotifyIcon notifyIcon;
		private System.Windows.Forms.ContextMenuStrip contextMenuStrip;
		private System.Windows.Forms.ToolStripMenuItem restoreToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
		private System.Windows.Forms.Label APOD1Label;
		private System.Windows.Forms.Label LastImageUrlLabel;
		private System.Windows.Forms.Label lastUpdatedLabel;
		private System.Windows.Forms.Button updateNowButton;
		private System.Windows.Forms.TextBox LastUrlTextBox;
		private System.Windows.Forms.TextBox LastUpdatedTextBox;
		private System.Windows.Forms.LinkLabel APODLinkLabel;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.Label nextScheduledUpdateLabel;
		private System.Windows.Forms.TextBox NextScheduledUpdateTextBox;
		private System.Windows.Forms.TextBox UpdateTimeOfDayTextBox;
		private System.Windows.Forms.Label UpdateTimeOfDayLabel;
		private System.Windows.Forms.CheckBox StartAutomaticallyCheckBox;
		private System.Windows.Forms.Label TimeZoneLabel;
		private System.Windows.Forms.ToolStripMenuItem aPODExplanationToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem browseAPODToolStripMenuItem;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.RadioButton StretchedRadio;
		private System.Windows.Forms.RadioButton centeredRadio;
		private System.Windows.Forms.RadioButton tiledRadio;
		private System.Windows.Forms.PictureBox pictureBox3;
		private System.Windows.Forms.PictureBox pictureBox2;
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.GroupBox groupBox2;
		
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.RadioButton ScaledAndCenterRadioButton;
		private System.Windows.Forms.PictureBox pictureBox4;
		private System.Windows.Forms.Timer timer1;
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.Panel panel3;
		private System.Windows.Forms.Panel panel2;
		private System.Windows.Forms.ToolStripMenuItem browsePopularImagesToolStripMenuItem;
		private System.Windows.Forms.Label label7;
		private System.Windows.Forms.TextBox StatusTextBox;
		private System.Windows.Forms.CheckBox UseHiResImageCB;
		
		
		public MainForm() {
			InitializeComponent();
			
			apod = new APOD();
			
			// Initialize must run before modelToView. calcIsFirstRun detects a first run by the
			// application key being absent, and the registry getters called by modelToView create
			// that key, so the reverse order would never report a first run.
			Initialize();
			modelToView();

			// Reading VisitorId creates and stores a new GUID on the first call, so APOD receives
			// the same id on later runs.
			apod.VisitorId = VisitorId;
			
			// check for update on schedule
			Thread t = Thread.CurrentThread;
			Trace.WriteLine("Start on thread " + t.Name + " " + t.ToString());
			// Setting SynchronizingObject to the form makes Elapsed run on the UI thread, which
			// lets timer1_Tick touch controls directly. With a 15-minute period, a due update
			// starts at most about 15 minutes late.
			System.Timers.Timer timer = new System.Timers.Timer();
			timer.Interval = TIMER_UPDATE_PERIOD.TotalMilliseconds;
			timer.Elapsed += new System.Timers.ElapsedEventHandler(timer1_Tick);
			timer.SynchronizingObject = this;
			timer.Start();
		}

		//-------------------------------------------------------------
		// registry support
		//-------------------------------------------------------------

		private RegistryKey createApodRegKey() {
			// CreateSubKey creates the key, with any missing parents, when it is absent and
			// returns it open for writing.
			return Registry.CurrentUser.CreateSubKey(APPLICATION_REG_KEY);
		}

		/// <summary>
		/// Returns the stored string, or defaultValue when the value is missing. The key is opened
		/// read-only, or created when absent, and closed in the finally block.
		/// </summary>
		private string getApodRegValue(string valueKey, string defaultValue) {
			string value = null;
			RegistryKey subkey = Registry.CurrentUser.OpenSubKey(APPLICATION_REG_KEY);
			try {
				if(subkey == null) {
					subkey = createApodRegKey();
				}
				value = (string)subkey.GetValue(valueKey, defaultValue);
			} finally {
				if(subkey != null) {
					subkey.Close();
				}
			}
			return value;
		}
		
		/// <summary>
		/// Opens the application key for writing and creates it first when absent, so callers never
		/// need to check that the key exists.
		/// </summary>
		private void setApodRegValue(string valueKey, string value) {
			RegistryKey subkey = Registry.CurrentUser.OpenSubKey(APPLICATION_REG_KEY, true);
			try {
				if(subkey == null) {
					subkey = createApodRegKey();
				}
				subkey.SetValue(valueKey, value);
			} finally {
				if(subkey != null) {
					subkey.Close();
				}
			}
		}
		
		/// <summary>
		/// Auto start counts as on when the Run key holds any value under the application's value
		/// name, whatever its data.
		/// </summary>
		private bool isAutoStartReg() {
			bool isAuto = false;
			RegistryKey subkey = Registry.CurrentUser.OpenSubKey(AUTOSTART_REG_KEY, false);
			try {
				if(subkey != null) {
					isAuto = subkey.GetValue(AUTOSTART_REG_VALUE) != null;
				}
			} finally {
				if(subkey != null) {
					subkey.Close();
				}
			}
			return isAuto;
		}
		
		/// <summary>
		/// Writes the current executable path into the per-user Run key so Windows starts the app
		/// at logon. When the Run key itself is missing, the request is only traced and the key is
		/// not created.
		/// </summary>
		private void enableAutoStart() {
			RegistryKey subkey = Registry.CurrentUser.OpenSubKey(AUTOSTART_REG_KEY, true);
			if(subkey == null) {
				Trace.WriteLine("HKEY_CURRENT_USER\\" + AUTOSTART_REG_KEY + " does not exist!");
				return;
			}
			try {
				subkey.SetValue(AUTOSTART_REG_VALUE, Application.ExecutablePath, RegistryValueKind.String);
			} finally {
				if(subkey != null) {
					subkey.Close();
				}
			}
		}
		
		/// <summary>
		/// Passing false to DeleteValue makes removing an absent value a no-op instead of an
		/// exception.
		/// </summary>
		private void disableAutoStart() {
			RegistryKey subkey = Registry.CurrentUser.OpenSubKey(AUTOSTART_REG_KEY, true);
			if(subkey == null) {
				return;
			}
			try {
				subkey.DeleteValue(AUTOSTART_REG_VALUE, false);
			} finally {
				if(subkey != null) {
					subkey.Close();
				}
			}
		}
		
		/// <summary>
		/// True if the application loads automatically. This is saved in the Registry.
		/// </summary>
		public bool IsAutoStart {
			// Each get reads the registry, so the result reflects changes made outside the form.
			get { return isAutoStartReg(); }
			set {
				if(value) {
					enableAutoStart(); 
				} else {
					disableAutoStart(); 
				}
			}
		}
		
		public string LastAPODImageUrl {
			// A missing value yields the text "Not Available".
			get { return getApodRegValue("LastImageUrl", "Not Available"); }
			set { setApodRegValue("LastImageUrl", value); }
		}

		public string LastAPODExplanation {
			get { return getApodRegValue("LastExplanation", "Not Available"); }
			set { setApodRegValue("LastExplanation", value); }
		}

		/// <summary>
		/// Falls back to defaultValue when the value is missing or when Boolean.Parse rejects the
		/// stored text, such as "yes".
		/// </summary>
		private bool getApodRegBool(string valuekey, bool defaultValue) {
			bool b = defaultValue;
			string sval = getApodRegValue(valuekey, null);
			if(sval != null) {
				try {
					b = Boolean.Parse(sval);
				} catch (Exception) {
					b = defaultValue;
				}
			}
			return b;
		}

		/// <summary>
		/// DateTime.MinValue stands for "never updated"; NextUpdateDtm, modelToView and timer1_Tick
		/// all test for it.
		/// </summary>
		private DateTime getApodRegDateTime(string valuekey) {
			DateTime dt = DateTime.MinValue;
			string sval = getApodRegValue(valuekey, null);
			if(sval != null) {
				try {
					dt = DateTime.Parse(sval);
				} catch (Exception) {
					dt = DateTime.MinValue;
				}
			}
			return dt;
		}

		/// <summary>
		/// A missing or unparsable value gives TimeSpan.Zero, which the scheduling code treats as
		/// midnight.
		/// </summary>
		private TimeSpan getApodRegTimeSpan(string valuekey) {
			TimeSpan ts = TimeSpan.Zero;
			string sval = getApodRegValue(valuekey, null);
			if(sval != null) {
				try {
					ts = TimeSpan.Parse(sval);
				} catch (Exception) {
					ts = TimeSpan.Zero;
				}
			}
			return ts;
		}

		/// <summary>
		/// Sets and gets the date and time of our last update.
		/// </summary>
		public DateTime LastUpdate {
			get { return getApodRegDateTime("LastUpdateDtm"); }
			// The "s" sortable pattern (yyyy-MM-ddTHH:mm:ss) is culture-independent, so
			// DateTime.Parse reads it back the same way in any locale.
			set { setApodRegValue("LastUpdateDtm", value.ToString("s")); }
		}

		/// <summary>
		/// Sets and gets the text explanation of the last image that was downloaded
		/// This test normally includes special explanations as well as credit for
		/// the image.
		/// </summary>
		public string LastExplanation {
			// Uses the same LastExplanation registry value as LastAPODExplanation, so both
			// properties read and write the same text.
			get { return getApodRegValue("LastExplanation", "Not Available"); }
			set { setApodRegValue("LastExplanation", value); }
		}

		/// <summary>
		/// The date of the day after our last update at the tiem specified by
		/// the user for subsequent updates. Can't precede the LastUpdate.
		/// </summary>
		public DateTime NextUpdateDtm {
			// Example: a last update at 14:30 with AutoUpdateTimeOfDay of 06:00 gives 06:00 on the
			// following day. An update at 05:00 also gives the following day at 06:00, not the
			// same day. With no recorded update the result is MinValue, which makes timer1_Tick
			// update at once.
			get {
				DateTime nextDate;
				DateTime lastupdate = LastUpdate;
				if(lastupdate > DateTime.MinValue) {
					nextDate = lastupdate.Date.AddDays(1).Add(AutoUpdateTimeOfDay);
				} else {
					nextDate = DateTime.MinValue;
				}
				return nextDate;
			}
		}
		
		/// <summary>
		/// The time of day in hours minutes and seconds at which we will 
		/// automatically update the wallpaper.
		/// </summary>
		public TimeSpan AutoUpdateTimeOfDay {
			// Stored as TimeSpan.ToString text, for example 06:30:00 for half past six.
			get { return getApodRegTimeSpan("AutoUpdateTimeOfDay"); }
			set { setApodRegValue("AutoUpdateTimeOfDay", value.ToString()); }
		}
		
		/// <summary>
		/// The VisitorId as a GUID that is generated the first time the app
		/// runs for a given user. The id is used to track visits through the
		/// apod wallpaper site.
		/// </summary>		
		public string VisitorId {
			get {
				// The "unknown" default marks an absent id. A new GUID is then generated and saved
				// through the setter, so every later read returns that same id.
				string id = getApodRegValue("VisitorId", "unknown");
				if(id.Equals("unknown")) {
					id = System.Guid.NewGuid().ToString();
					VisitorId = id;
				}
				return id;
			}
			set { setApodRegValue("VisitorId", value); }
		}

		/// <summary>
		/// By default the APOD web site provides a low and high resolution
		/// version of the image site. The user can select between the two
		/// versions of the image.
		/// </summary>
		public bool UseHighResolutionImages {
			get { 
				// Defaults to true when nothing or unparsable text is stored, which matches the
				// checked state set in InitializeComponent.
				return getApodRegBool("UseHighResolutionImages", true);
			}
			set { setApodRegValue("UseHighResolutionImages", value.ToString()); }
		}

		public Wallpaper.Style WallpaperStyle {
			// Stored as the enum member name. A missing value, or a name that Enum.Parse rejects,
			// falls back to Stretched.
			get { 
				Wallpaper.Style st = Wallpaper.Style.Stretched;
				string sval = getApodRegValue("WallPaperStyle", null);
				if(sval != null) {
					try {
						st = (Wallpaper.Style)Enum.Parse(st.GetType(), sval);
					} catch (Exception) {
						st = Wallpaper.Style.Stretched;
					}
				}
				return st;
			}
			set { setApodRegValue("WallPaperStyle", value.ToString()); }
		}
		
		/// <summary>
		/// A first run means the application key does not exist yet. The key is created here, so
		/// any later call returns false, and the call must come before any registry getter.
		/// </summary>
		bool calcIsFirstRun() {
			bool isFirstRun = false;
			RegistryKey subkey = Registry.CurrentUser.OpenSubKey(APPLICATION_REG_KEY);
			try {
				if(subkey == null) {
					isFirstRun = true;
					Registry.CurrentUser.CreateSubKey(APPLICATION_REG_KEY);
				}
			} finally {
				if(subkey != null) {
					subkey.Close();
				}
			}
			return isFirstRun;
		}


		/// <summary>
		/// Called by the constructor of MainForm to setup global settings prior to
		/// transfering model to view.
		/// </summary>
		void Initialize() {
			isFirstRun = calcIsFirstRun();
			// Status starts as "ok", and UpdateNow overwrites it after each attempt.
			StatusTextBox.Text = "ok";
			nbrUpdateAttempts = 0;
		}


		/// <summary>
		/// Allows the app to respond to a minimize and go to the tray
		/// </summary>
		void MainForm_Resize(object sender, EventArgs e) {
			// Minimizing saves the current control values to the registry and hides the form. The
			// form can be brought back with a double-click on the tray icon or with the Restore
			// menu item.
			if(FormWindowState.Minimized == WindowState) {
				viewToModel();
				Hide();
			}
		}

		void notifyIcon_DoubleClick(object sender, EventArgs e) {
			// The form is hidden while minimized, so it must be shown and also taken out of the
			// minimized state. Showing it raises VisibleChanged, which refreshes the controls.
			Show();
			this.WindowState = FormWindowState.Normal;
		}

		void exitToolStripMenuItem_Click(object sender, EventArgs e) {
			// Application.Exit closes the form with CloseReason.ApplicationExitCall, which
			// MainForm_FormClosing does not cancel.
			Application.Exit();
		}

		void restoreToolStripMenuItem_Click(object sender, EventArgs e) {
			Show();
			this.WindowState = FormWindowState.Normal;
		}

		void UpdateNowButton_Click(object sender, EventArgs e) {
			// Passing true makes UpdateNow set the wallpaper even when the image URL has not
			// changed since the last update.
			UpdateNow(true);
		}

		void MainForm_VisibleChanged(object sender, EventArgs e) {
			// Refreshes the controls from the registry each time the form is shown or hidden.
			modelToView();
		}

		/// <summary>
		/// Supports transfering information from our internal model to the
		/// user interface.
		/// </summary>
		void modelToView() {
			// When the value changes, assigning Checked raises the CheckedChanged handlers wired
			// in InitializeComponent, and these write the same setting back to the registry.
			StartAutomaticallyCheckBox.Checked = IsAutoStart;
			UseHiResImageCB.Checked = UseHighResolutionImages;
			
			
			Wallpaper.Style style = WallpaperStyle;
			switch(style) {
				case Wallpaper.Style.ScaledAndCentered:
					ScaledAndCenterRadioButton.Checked = true;
					break;
				case Wallpaper.Style.Stretched:
					StretchedRadio.Checked = true;
					break;
				case Wallpaper.Style.Centered:
					centeredRadio.Checked = true;
					break;
				case Wallpaper.Style.Tiled:
					tiledRadio.Checked = true;
					break;
			}
			
			//next scheduled update time
			//Determine the next scheduled update date and time
			DateTime nextDate = DateTime.Now.Date.Add(AutoUpdateTimeOfDay);
			// Only the time part matters here. Adding it to today's date lets it be formatted as
			// HH:mm, so 06:30:00 shows as 06:30 and any seconds are dropped.
			UpdateTimeOfDayTextBox.Text = nextDate.ToString(TIME_FORMAT);
			
			// Shows the standard-time name even during daylight saving time.
			TimeZoneLabel.Text = TimeZone.CurrentTimeZone.StandardName;
						
			if(LastAPODImageUrl != null) {
				LastUrlTextBox.Text = LastAPODImageUrl;
			} else {
				LastUrlTextBox.Text = "Not available";	
			}
			
			if(LastUpdate != DateTime.MinValue) {
				LastUpdatedTextBox.Text = LastUpdate.ToString();
			} else {
				LastUpdatedTextBox.Text = "";
			}
			
			// Shows a window rather than an exact time because timer ticks are 15 minutes apart. A
			// next update at 06:00 is displayed as between 06:00 and 06:15, in the user's short
			// time format.
			nextDate = NextUpdateDtm;
			if(nextDate != DateTime.MinValue) {
				//next scheduled update time
				StringBuilder nextDateText = new StringBuilder();
				nextDateText.Append(nextDate.ToShortDateString());
				nextDateText.Append(" between ");
				nextDateText.Append(nextDate.ToShortTimeString());
				nextDateText.Append(" and ");
				nextDateText.Append(nextDate.Add(TIMER_UPDATE_PERIOD).ToShortTimeString());
				NextScheduledUpdateTextBox.Text = nextDateText.ToString();
			} else {
				NextScheduledUpdateTextBox.Text = "";
			}
		}

		/// <summary>
		/// Allow transfer of information from the user interface to our internal model.
		/// </summary>
		void viewToModel() {
			// The wallpaper style is not copied here because the radio handlers save it as soon as
			// the selection changes.
			setStartAutomatically();
			setUseHighResolutionImages();
			setUpdateTimeOfDay();
		}

		/// <summary>
		/// Allows the form to respond to a close and minimize to the tray.
		/// </summary>
		void MainForm_FormClosing(object sender, FormClosingEventArgs e) {
			// Only a user close is turned into hiding in the tray. Closes from Application.Exit,
			// shutdown or any other reason go ahead.
			e.Cancel = false;
			if (e.CloseReason == CloseReason.UserClosing) {
				viewToModel();
				e.Cancel = true;
				Visible = false;
				notifyIcon.Visible = true;
			}
		}

		void setWallPaperStyle() {
			// Checks the radios in a fixed order and saves the first one that is checked. When
			// none is checked, the stored style is left unchanged.
			if(ScaledAndCenterRadioButton.Checked) {
				WallpaperStyle = Wallpaper.Style.ScaledAndCentered;
			} else if(StretchedRadio.Checked) {
				WallpaperStyle = Wallpaper.Style.Stretched;
			} else if(centeredRadio.Checked) {
				WallpaperStyle = Wallpaper.Style.Centered;
			} else if(tiledRadio.Checked) {
				WallpaperStyle = Wallpaper.Style.Tiled;
			}
		}

		void setStartAutomatically() {
			if(StartAutomaticallyCheckBox.Checked) {
				enableAutoStart();
			} else {
				disableAutoStart();
			}
		}
		
		void setUseHighResolutionImages() {
			UseHighResolutionImages = UseHiResImageCB.Checked;
		}


		void setUpdateTimeOfDay() {
			// parseUpdateTimeOfDay replaces invalid text with midnight, so a time is always saved.
			AutoUpdateTimeOfDay = parseUpdateTimeOfDay(UpdateTimeOfDayTextBox.Text);
		}
		
		TimeSpan parseUpdateTimeOfDay(string s) {
		// Parses the text as HH:mm by putting today's date in front and parsing the whole with the
		// invariant culture; "06:30" gives 06:30:00. If parsing fails, d still holds today's
		// midnight, so "abc" shows a message, resets the box to 00:00 and returns TimeSpan.Zero.
		DateTime d = DateTime.Now.Date;
		string dts;
		try {
			dts = d.ToString(DATE_FORMAT) + " " + s;
			d = DateTime.ParseExact(dts, DATETIME_FORMAT, System.Globalization.CultureInfo.InvariantCulture);
		} catch (Exception) {
			MessageBox.Show("Invalid time of day " + s + " using " + d.ToString(TIME_FORMAT));
			UpdateTimeOfDayTextBox.Text = d.ToString(TIME_FORMAT);
		}
		return d.TimeOfDay;
		}

		void APODExplanationToolStripMenuItem_Click(object sender, EventArgs e) {
			// Each click opens a new non-modal window, so several can be open at once.
			ExplanationForm f = new ExplanationForm();
			f.setText(LastExplanation);
			Application.DoEvents();
			f.Show();
		}

		void browseAPODToolStripMenuItem_Click(object sender, EventArgs e) {
			browseAPOD();
		}

		void APODLinkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e) {
			browseAPOD();
		}
		void browseAPOD(){
			// Process.Start with a URL opens it in the system's default browser.
			Process.Start(APOD.apodBaseUrl);
		}

		void UpdateTimeOfDayTextBox_Leave(object sender, System.EventArgs e) {
			// Saving and then refreshing shows the parsed value in HH:mm form and recomputes the
			// next scheduled update text.
			setUpdateTimeOfDay();
			modelToView();
		}

		/// <summary>
		/// Allows the user to check the auto update checkbox
		/// </summary>
		void StartAutomaticallyCheckBox_CheckedChanged(object sender, System.EventArgs e) {
			// Applies the change to the Run key at once rather than waiting for the form to be
			// hidden.
			setStartAutomatically();
		}

		/// <summary>
		/// Allows us to update at the appropriate time
		/// </summary>
		void timer1_Tick(object sender, EventArgs e) {
			// Reads the current time once, so the trace and the comparison use the same instant.
			DateTime d = DateTime.Now;
			Thread t = Thread.CurrentThread;
			Trace.WriteLine("Timer tick @ " + d + " on thread " + t.Name + " " + t.ToString());
			// NextUpdateDtm reads the registry on each use. MinValue (never updated) or a passed
			// schedule triggers an automatic update, which replaces the wallpaper only when the
			// image URL differs.
			if(NextUpdateDtm.Equals(DateTime.MinValue) || d >= NextUpdateDtm) {
				Trace.WriteLine("-- Update from APOD " + DateTime.Now);
				UpdateNow(false);				
			} else {
				Trace.WriteLine("-- Don't update until " + NextUpdateDtm);	
			}		
		}

		/// <summary>
		/// Allows us to communicate with the user in a meaningfull way that there
		/// is some problem updating.
		/// </summary>
		/// <param name="msg">Message describing our issue</param>
		/// <param name="ex">Exception generating the issue</param>
		/// 
		void displayError(string msg, Exception ex) {
			// Warns through a tray balloon so the user sees the problem even while the form is
			// hidden, then records the details in the event log.
			notifyIcon.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Warning;
			notifyIcon.BalloonTipText = msg + "\nSee the application event log for more details.";
			notifyIcon.BalloonTipTitle = "APOD Wallpaper";
			notifyIcon.ShowBalloonTip((int)TimeSpan.FromSeconds(30).TotalMilliseconds);
			writeEventLog(msg, ex);
		}
		
		
		void writeEventLog(string msg, Exception ex) {
			// Writes under the Application source only when SourceExists reports that it exists.
			// Any exception from checking or writing is swallowed, so logging never interrupts an
			// update.
			try {
				string logSource = "Application";
				bool exists =  System.Diagnostics.EventLog.SourceExists(logSource);
				if(exists) {
					string line = "\n\nAPOD Wallpaper failed to update the desktop background.  ";
					line += "\n" + msg;
					if(ex != null) {
						line += "\nUnexpected exception " + ex;
						line += "\n" + ex.StackTrace;
					}
					System.Diagnostics.EventLog.WriteEntry(logSource, line, EventLogEntryType.Warning);
				} else {
					Trace.WriteLine("Event log source " + logSource + " does not exist");
				}
				
			} catch (Exception) {
				// writing to event log is never fatal
			}
		}
		
		void TraceLogs(){
			// Traces the name of every event log, each followed by its registered sources.
			EventLog[] logs =  EventLog.GetEventLogs();
			foreach(EventLog elog in logs) {
				Trace.WriteLine("Event log " + elog.Log);
				TraceLogSources(elog.Log);
			}
		}
		
		public void TraceLogSources(string logName) {
			// A log's sources are the subkeys of its key under the Eventlog service key in
			// HKEY_LOCAL_MACHINE. A missing key, or one without subkeys, traces nothing.
			RegistryKey k = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\Eventlog\\" + logName);
			if (k != null) {
				if (k.SubKeyCount > 0) {
					string[] rkSources = k.GetSubKeyNames();
					foreach(string s in rkSources) {
							Trace.WriteLine("   src: " + s);
					}
				}
			}
		}
		
		/// <summary>
		/// encapsulate the guts of getting the image and setting the
		/// wallpaper into a single method that can be called by a
		/// timer. We will hit the apos site once each day for an
		/// update. If that attempt fails we will reattempt on each
		/// timer tick, and once the allowed number of attempts is
		/// exceeded we let the user know we are not able to update.
		/// </summary>
		/// <param name="forceUpdate">
		/// set true if the user has initiated an update and needs to know
		/// about errors. False indicates that we will attempt to auto update
		/// the wallpaper.
		/// </param>
		string UpdateNow(bool forceUpdate) {
			
			// Null means success; any message set below is shown in the status box and returned.
			string msg = null;
			try {
				Cursor = Cursors.WaitCursor;
				// With no network, no download is tried and the failure counter is left unchanged.
				if(!NetworkInterface.GetIsNetworkAvailable()) {
					msg = "Can not update APOD image because the network is not availabile.";
					StatusTextBox.Text = msg;
					return msg;
				}
				
				try {
					apod.updateImage(UseHiResImageCB.Checked);
					// A successful download resets the count of consecutive failures.
					nbrUpdateAttempts = 0;
				} catch (Exception ex) {
					Trace.WriteLine("Exception when calling apod.updateImage " + ex);
					nbrUpdateAttempts++;
					// With MAX_ATTEMPTS_BEFORE_ERROR at 4, failures one through four only set a
					// status message such as "Attempt # 3 of 4". The fifth and every later
					// consecutive failure also shows the balloon and writes the event log.
					if(nbrUpdateAttempts > MAX_ATTEMPTS_BEFORE_ERROR) {
						msg = "Could not update image from APOD site.";
						displayError(msg, ex);
					} else {
						msg = "Could not update image from APOD site. Attempt # " + nbrUpdateAttempts + " of " + MAX_ATTEMPTS_BEFORE_ERROR + ".";
					}				
				}
				
				// Runs even after a failed download and compares apod's current URL with the one
				// saved in the registry. An automatic update changes the wallpaper only when the
				// two differ, while a forced update always does.
				try {
					// set desktop background only if we have an image and it has changed
					// or the user is forcing the update
					if(forceUpdate || LastAPODImageUrl != null && !LastAPODImageUrl.Equals(apod.LastAPODImageUrl)) {
						// check that the file is jpg, gif, png or bmp
						if(isImageUri(apod.LastAPODImageUrl)) {
							// The registry is updated only after Wallpaper.Set returns. If it
							// fails, the previous URL and update time stay stored, the update is
							// still due, and the next tick tries again.
							Wallpaper.Set(new Uri(apod.LastAPODImageUrl), WallpaperStyle);
							LastAPODImageUrl = apod.LastAPODImageUrl;
							// Saving apod's update time moves NextUpdateDtm to the next day, which
							// stops further automatic attempts until then.
							LastUpdate = apod.LastUpdate;
							LastExplanation = apod.LastExplanation;
							modelToView();
							// Called only after the new wallpaper and its details have been saved.
							apod.trackUpdate();
						} else {
							msg = "Background not updated because the APOD image is not a supported image type (jpg,gif,png). The image url is " + apod.LastAPODImageUrl;
							Trace.WriteLine("URI is not a recognized image: " + apod.LastAPODImageUrl);
						}
					} else {
						Trace.WriteLine("URI has not changed: " + apod.LastAPODImageUrl + ". ");
					}
				} catch (Exception ex) {
					msg = "Could not set wall paper from APOD image.";
					displayError(msg, ex);
					
					Trace.WriteLine("Exception when trying to set wall paper " + ex);
				}
				
				if(msg == null) {
					StatusTextBox.Text =  "ok";
				} else {
					StatusTextBox.Text = msg;
				}
			} finally {
				// Restores the cursor on every exit path, including the early return when the
				// network is down.
				Cursor = Cursors.Default;
			}
			return msg;
		}	
		
		/// <summary>
		/// Indicates if the specified uri is supported and has a .jpg, .gif, .png or .bmp extension.
		/// </summary>
		/// <param name="uriString">full uri for the image</param>
		/// <returns>true only if it's a .jpg, .gif, .png or .bmp</returns>
		bool isImageUri(string uriString) {
			// Matching is case-sensitive and by suffix, so "photo.JPG" or "photo.jpeg" returns
			// false and the wallpaper is left unchanged.
			if(uriString == null) {
				return false;
			}
			return uriString.EndsWith(".jpg") || uriString.EndsWith(".png") || uriString.EndsWith(".gif")  || uriString.EndsWith(".bmp");
		}

		void MainForm_Load(object sender, EventArgs e) {
			// On a first run the defaults are written and the form is shown so the user can review
			// them; otherwise the app starts hidden in the tray.
			if(isFirstRun) {
				IsAutoStart = true;
				// TimeSpan.Zero schedules the daily update for midnight.
				AutoUpdateTimeOfDay = TimeSpan.Zero;
				WindowState = FormWindowState.Normal;
				WallpaperStyle = Wallpaper.Style.Stretched;
				modelToView();
			} else {
				WindowState = FormWindowState.Minimized;
				Visible = false;
			}

		}

		void tiledRadio_CheckedChanged(object sender, System.EventArgs e) {
			// All four style radios share this handler. setWallPaperStyle reads every radio, so it
			// does not matter which one raised the event.
			setWallPaperStyle();
		}

		void browsePopularImagesToolStripMenuItem_Click(object sender, EventArgs e) {
			browseAPODWallPaperPopular();
		}
		
		void browseAPODWallPaperPopular(){
			string APODWALLPAPERPOPULAR_URL = "http://popular-images.example/popular-apod-images";
			Process.Start(APODWALLPAPERPOPULAR_URL);
		}

		void UseHiResImageCB_CheckedChanged(object sender, System.EventArgs e) {
			// Saves the choice at once; UpdateNow reads the check box itself when downloading.
			setUseHighResolutionImages();
		}
	}
}
