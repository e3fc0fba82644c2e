/*
 * Runs a step-by-step recovery wizard in one main window. A panel shows one child page at a time,
 * and Next and Back move a CurrentStep value through drive selection, mode selection, a setup page
 * and one of two scan views. The constructor builds the list of format recognizers, the list of
 * known extensions and a pool of thumbnail images that child pages can reach through public
 * fields, then calls SetNextStep to show the first page. SetNextStep and SetPrevStep each close
 * the current child before creating the next one, and they freeze window redraw while they swap.
 * On close, the form asks for confirmation past the first page, stops any running scan and closes
 * the open disk, and disk read errors are routed back here so the user can abort, retry or ignore.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Globalization;

using DiskDigger.Formats;

namespace DiskDigger
{
	/// <summary>
	/// Main wizard window; each child page receives this instance in its constructor, so it can
	/// reach the public fields such as currentDisk, currentPartition, digDeeperFormats and
	/// digDeeperSettings.
	/// </summary>
	public class Form1 : System.Windows.Forms.Form
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.Button btnAbout;
		private System.Windows.Forms.Button btnNext;
		private System.Windows.Forms.Button btnBack;
		private System.Windows.Forms.Panel panel1;
		public System.Windows.Forms.ImageList imageListFormats;
		private FixedLinkLabel lblDonateLink;
		public System.Windows.Forms.ImageList imageListSpecial;
		/// <summary>
		/// The constructor fills this list: the first maxThumbnailItems slots hold blank bitmaps,
		/// followed by the cross and hourglass images.
		/// </summary>
		public System.Windows.Forms.ImageList imageListThumbnails;

        /// <summary>
        /// The constructor reads these to size and prefill imageListThumbnails; with the defaults
        /// that is 100 blank bitmaps of 100x75 pixels.
        /// </summary>
        public static int thumbnailWidth = 100;
        public static int thumbnailHeight = 75;
        public static int maxThumbnailItems = 100;

        /// <summary>
        /// The page currently docked in panel1; SetNextStep and SetPrevStep close it before
        /// replacing it.
        /// </summary>
        private Form currentChild;
        /// <summary>
        /// Wizard pages; SetNextStep and SetPrevStep compare currentStep against these values to
        /// decide which page to build next.
        /// </summary>
        public enum CurrentStep
        {
            Startup = 0,
            SelectDrive,
            SelectMode,
            DigDeepSetup,
            DigDeeperSetup,
            DigDeep,
            DigDeeper
        }

        /// <summary>
        /// Starts at Startup so that the SetNextStep call at the end of the constructor loads the
        /// drive selection page.
        /// </summary>
        private CurrentStep currentStep = CurrentStep.Startup;

        /// <summary>
        /// Reader for the chosen drive, set when leaving SelectDrive; FormClosing closes it and
        /// clears it.
        /// </summary>
        public DiskReader currentDisk;

        /// <summary>
        /// Recognizers for the deeper scan, built once in the constructor.
        /// </summary>
        public List<FormatBase> digDeeperFormats;
        /// <summary>
        /// StartSector is reset to 0 each time the setup page is entered from SelectMode.
        /// </summary>
        public DigDeeperSettings digDeeperSettings;

        /// <summary>
        /// When true, OnDiskReadError skips a failing read without asking the user.
        /// </summary>
        public bool AutoSkipBadSectors = false;
        /// <summary>
        /// Copied from the drive page's checkbox when leaving SelectDrive, then onto the partition
        /// when the DigDeep page opens.
        /// </summary>
        public bool GetNonDeletedFiles = false;

        /// <summary>
        /// Every extension of every entry in digDeeperFormats, in list order; duplicates are kept.
        /// </summary>
        public List<string> KnownExtensions;

        /// <summary>
        /// Partition chosen on the mode page; set only when the DigDeep branch of SetNextStep runs.
        /// </summary>
        public PartitionBase currentPartition;

        /// <summary>
        /// Win32 call that stops painting of the given window while it is locked; passing
        /// IntPtr.Zero unlocks it. It is only called when Functions.IsWindows is true.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern bool LockWindowUpdate(IntPtr hWndLock);

        /// <summary>
        /// Disposing the designer container also disposes the three image lists that were created
        /// with it.
        /// </summary>
        protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.btnAbout = new System.Windows.Forms.Button();
            this.btnNext = new System.Windows.Forms.Button();
            this.imageListFormats = new System.Windows.Forms.ImageList(this.components);
            this.btnBack = new System.Windows.Forms.Button();
            this.panel1 = new System.Windows.Forms.Panel();
            this.imageListSpecial = new System.Windows.Forms.ImageList(this.components);
            this.imageListThumbnails = new System.Windows.Forms.ImageList(this.components);
            this.lblDonateLink = new DiskDigger.FixedLinkLabel();
            this.SuspendLayout();
            // 
            // btnAbout
            // 
            this.btnAbout.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnAbout.Image = ((System.Drawing.Image)(resources.GetObject("btnAbout.Image")));
            this.btnAbout.ImageAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.btnAbout.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btnAbout.Location = new System.Drawing.Point(12, 567);
            this.btnAbout.Name = "btnAbout";
            this.btnAbout.Size = new System.Drawing.Size(126, 25);
            this.btnAbout.TabIndex = 0;
            this.btnAbout.Text = "About...";
            this.btnAbout.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnAbout.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.btnAbout.UseVisualStyleBackColor = true;
            this.btnAbout.Click += new System.EventHandler(this.btnAbout_Click);
            // 
            // btnNext
            // 
            this.btnNext.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnNext.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnNext.ImageKey = "go-next";
            this.btnNext.ImageList = this.imageListFormats;
            this.btnNext.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btnNext.Location = new System.Drawing.Point(646, 567);
            this.btnNext.Name = "btnNext";
            this.btnNext.Size = new System.Drawing.Size(116, 25);
            this.btnNext.TabIndex = 2;
            this.btnNext.Text = "Next";
            this.btnNext.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.btnNext.TextImageRelation = System.Windows.Forms.TextImageRelation.TextBeforeImage;
            this.btnNext.UseVisualStyleBackColor = true;
            this.btnNext.Click += new System.EventHandler(this.btnNext_Click);
            // 
            // imageListFormats
            // 
            this.imageListFormats.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageListFormats.ImageStream")));
            this.imageListFormats.TransparentColor = System.Drawing.Color.Transparent;
            this.imageListFormats.Images.SetKeyName(0, "partition");
            this.imageListFormats.Images.SetKeyName(1, "exefile");
            this.imageListFormats.Images.SetKeyName(2, "soundfile");
            this.imageListFormats.Images.SetKeyName(3, "fontfile");
            this.imageListFormats.Images.SetKeyName(4, "imagefile");
            this.imageListFormats.Images.SetKeyName(5, "zipfile");
            this.imageListFormats.Images.SetKeyName(6, "htmlfile");
            this.imageListFormats.Images.SetKeyName(7, "textfile");
            this.imageListFormats.Images.SetKeyName(8, "scriptfile");
            this.imageListFormats.Images.SetKeyName(9, "videofile");
            this.imageListFormats.Images.SetKeyName(10, "docfile");
            this.imageListFormats.Images.SetKeyName(11, "drawingfile");
            this.imageListFormats.Images.SetKeyName(12, "presentfile");
            this.imageListFormats.Images.SetKeyName(13, "spreadfile");
            this.imageListFormats.Images.SetKeyName(14, "systemfile");
            this.imageListFormats.Images.SetKeyName(15, "internetfile");
            this.imageListFormats.Images.SetKeyName(16, "musicfile");
            this.imageListFormats.Images.SetKeyName(17, "folder");
            this.imageListFormats.Images.SetKeyName(18, "information");
            this.imageListFormats.Images.SetKeyName(19, "docgreen");
            this.imageListFormats.Images.SetKeyName(20, "docred");
            this.imageListFormats.Images.SetKeyName(21, "docqst");
            this.imageListFormats.Images.SetKeyName(22, "go-next");
            this.imageListFormats.Images.SetKeyName(23, "go-previous");
            this.imageListFormats.Images.SetKeyName(24, "photofile");
            // 
            // btnBack
            // 
            this.btnBack.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnBack.ImageAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.btnBack.ImageKey = "go-previous";
            this.btnBack.ImageList = this.imageListFormats;
            this.btnBack.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btnBack.Location = new System.Drawing.Point(524, 567);
            this.btnBack.Name = "btnBack";
            this.btnBack.Size = new System.Drawing.Size(116, 25);
            this.btnBack.TabIndex = 3;
            this.btnBack.Text = "Back";
            this.btnBack.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnBack.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.btnBack.UseVisualStyleBackColor = true;
            this.btnBack.Click += new System.EventHandler(this.btnBack_Click);
            // 
            // panel1
            // 
            this.panel1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(784, 561);
            this.panel1.TabIndex = 6;
            // 
            // imageListSpecial
            // 
            this.imageListSpecial.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageListSpecial.ImageStream")));
            this.imageListSpecial.TransparentColor = System.Drawing.Color.Transparent;
            this.imageListSpecial.Images.SetKeyName(0, "imgCross");
            this.imageListSpecial.Images.SetKeyName(1, "imgHourglass");
            // 
            // imageListThumbnails
            // 
            this.imageListThumbnails.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
            this.imageListThumbnails.ImageSize = new System.Drawing.Size(100, 75);
            this.imageListThumbnails.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // lblDonateLink
            // 
            this.lblDonateLink.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.lblDonateLink.Cursor = System.Windows.Forms.Cursors.Hand;
            this.lblDonateLink.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold);
            this.lblDonateLink.ForeColor = System.Drawing.SystemColors.HotTrack;
            this.lblDonateLink.HoverColor = System.Drawing.Color.Empty;
            this.lblDonateLink.Location = new System.Drawing.Point(144, 574);
            this.lblDonateLink.Name = "lblDonateLink";
            this.lblDonateLink.RegularColor = System.Drawing.Color.Empty;
            this.lblDonateLink.Size = new System.Drawing.Size(374, 21);
            this.lblDonateLink.TabIndex = 7;
            this.lblDonateLink.Text = "Unregistered copy - buy a license today!";
            this.lblDonateLink.Click += new System.EventHandler(this.lblDonateLink_Click);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(784, 604);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.btnBack);
            this.Controls.Add(this.btnNext);
            this.Controls.Add(this.btnAbout);
            this.Controls.Add(this.lblDonateLink);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.KeyPreview = true;
            this.Name = "Form1";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
            this.Paint += new System.Windows.Forms.PaintEventHandler(this.Form1_Paint);
            this.Shown += new System.EventHandler(this.Form1_Shown);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.Form1_KeyDown);
            this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// formLeft and formTop place the window, and -1 in either keeps the default start
		/// position. The order of setup matters: localization comes before the label texts, formats
		/// come before the extension list, and everything is in place before SetNextStep shows the
		/// first page.
		/// </summary>
		public Form1(int formLeft, int formTop)
		{
			//
			// Required for Windows Form Designer support
			//
			
			InitializeComponent();

			Functions.AddDebugString("Fixing dialog font (main)...");
			Functions.FixDialogFont(this);

			Functions.AddDebugString("Setting RTL...");
			// Follows the current UI culture's text direction; for right-to-left cultures the
			// dialog is also adjusted by Functions.FixDialogRTL.
			this.RightToLeft = Thread.CurrentThread.CurrentUICulture.TextInfo.IsRightToLeft ? RightToLeft.Yes : RightToLeft.No;
			if(Thread.CurrentThread.CurrentUICulture.TextInfo.IsRightToLeft)
				Functions.FixDialogRTL (this, true);

            // With a mirrored layout the arrow icons are swapped so that each still points in the
            // direction its button moves.
            if (RightToLeftLayout)
            {
                btnNext.ImageKey = "go-previous";
                btnBack.ImageKey = "go-next";
            }


			#region initialize a few things
            // Gives EnterSerial's static mainForm this form before the registration calls below
            // run.
            EnterSerial.mainForm = this;

			// Both coordinates must differ from -1; otherwise the designer's start position is
			// kept.
			if(formLeft != -1 && formTop != -1)
			{
				Functions.AddDebugString("Setting form position...");
				StartPosition = FormStartPosition.Manual;
				Left = formLeft;
				Top = formTop;
			}

			Functions.AddDebugString("Initializing localizer...");
			DiskDigger.Localizer.InitializeCultureResources ();

			// Repeated lines for the registration item, because the culture might be changed in the next lines ;)
			if(Localizer.UseLocalCulture)
			{
				lblDonateLink.Text = Localizer.GetLocalizedUIString ("Form1_donateLink");
				btnAbout.Text = Localizer.GetLocalizedUIString ("Form1_btnAbout");
				btnNext.Text = Localizer.GetLocalizedUIString ("Form1_btnNext");
				btnBack.Text = Localizer.GetLocalizedUIString ("Form1_btnBack");
			}

			Functions.AddDebugString("Checking registration...");
			// Its result is not used here; UpdateRegistration below reads
			// EnterSerial.AreWeRegistered instead.
			EnterSerial.IsRegistered();

			Functions.AddDebugString("Updating registration...");
			UpdateRegistration();
			#endregion

			#region digDeeperFormats
            Functions.AddDebugString("Initializing formats...");
            // One shared buffer of FormatBase.tempStaticBytesLength bytes is allocated before any
            // format object is created.
            FormatBase.tempStaticBytes = new byte[FormatBase.tempStaticBytesLength];
			// Built-in recognizers; a new format type needs an instance added here, and its
			// extensions then appear in KnownExtensions.
			digDeeperFormats = new List<FormatBase>();
			digDeeperFormats.Add(new Jpg());
			digDeeperFormats.Add(new Png());
			digDeeperFormats.Add(new Gif());
			digDeeperFormats.Add(new Bmp());
			digDeeperFormats.Add(new Mp3());
			digDeeperFormats.Add(new Doc());
			digDeeperFormats.Add(new Zip());
			digDeeperFormats.Add(new Riff());
			digDeeperFormats.Add(new Mid());
			digDeeperFormats.Add(new Tiff());
			digDeeperFormats.Add(new Psd());
			digDeeperFormats.Add(new Psp());
			digDeeperFormats.Add(new Pdf());
			digDeeperFormats.Add(new Xml());
			digDeeperFormats.Add(new Rtf());
			digDeeperFormats.Add(new Wpd());
			digDeeperFormats.Add(new Mdb());
			digDeeperFormats.Add(new Flv());
			digDeeperFormats.Add(new Ico());
			digDeeperFormats.Add(new Asf());
			digDeeperFormats.Add(new Mov());
			digDeeperFormats.Add(new Iso());
			digDeeperFormats.Add(new Rar());
			digDeeperFormats.Add(new Pst());
			digDeeperFormats.Add(new SevenZ());
			digDeeperFormats.Add(new Exe());
			digDeeperFormats.Add(new Sit());
			digDeeperFormats.Add(new Ras());
			digDeeperFormats.Add(new Thumbcache());
			digDeeperFormats.Add(new Html());
			digDeeperFormats.Add(new Gzip());
			digDeeperFormats.Add(new Dwg());
			digDeeperFormats.Add(new Dxf());
			digDeeperFormats.Add(new Rm());
			digDeeperFormats.Add(new Ebml());
			digDeeperFormats.Add(new Mpeg());
			digDeeperFormats.Add(new Mts());
			digDeeperFormats.Add(new Cab());
			digDeeperFormats.Add(new Chm());
			digDeeperFormats.Add(new Szdd());
			digDeeperFormats.Add(new Mdf());
			digDeeperFormats.Add(new Mobi());
			digDeeperFormats.Add(new Ogg());
			digDeeperFormats.Add(new Flac());
			digDeeperFormats.Add(new Pln());
			digDeeperFormats.Add(new Au());
			digDeeperFormats.Add(new Iff());
			digDeeperFormats.Add(new Wri());
			digDeeperFormats.Add(new Art());
			digDeeperFormats.Add(new Wmf());
			digDeeperFormats.Add(new Red());
			digDeeperFormats.Add(new Ape());
			digDeeperFormats.Add(new Ofr());
			digDeeperFormats.Add(new Ace());
			digDeeperFormats.Add(new Class());
			digDeeperFormats.Add(new Ttf());
			digDeeperFormats.Add(new Pnm());
			digDeeperFormats.Add(new Dicom());
            digDeeperFormats.Add(new Pcx());
			digDeeperFormats.Add(new Indd());

			// add user-defined formats
			DiskDigger.Formats.CustomHeuristics custom = new DiskDigger.Formats.CustomHeuristics();
			// The custom format joins the list only if it defines at least one extension.
			if(custom.Extensions.Count > 0)
				digDeeperFormats.Add(custom);

			digDeeperSettings = new DigDeeperSettings();


			// Built after the custom format has had its chance to be added, so its extensions are
			// included.
			KnownExtensions = new List<string>();
			foreach(DiskDigger.Formats.FormatBase fmt in digDeeperFormats)
				foreach(DiskDigger.Formats.FormatExtension ext in fmt.Extensions)
					KnownExtensions.Add(ext.ext);
			#endregion

			#region initialize icons and stuff
			Functions.AddDebugString("Initializing thumbnail lists...");
			// Blank bitmaps occupy indices 0 to maxThumbnailItems-1; with the default of 100, the
			// cross lands at index 100 and the hourglass at 101, taken from imageListSpecial slots
			// 0 and 1.
			imageListThumbnails.ImageSize = new Size(thumbnailWidth, thumbnailHeight);
			imageListThumbnails.Images.Clear();
			for(int i = 0; i < maxThumbnailItems; i++)
				imageListThumbnails.Images.Add(new Bitmap(thumbnailWidth, thumbnailHeight));
			// thumb cross
			imageListThumbnails.Images.Add(imageListSpecial.Images[0]);
			// thumb hourglass
			imageListThumbnails.Images.Add(imageListSpecial.Images[1]);
			#endregion

			// set the first step
			SetNextStep();
		}

		private void Form1_Shown(object sender, EventArgs e)
		{
			// Pulls the panel and the bottom row up when the About button would sit within 25
			// pixels of the bottom edge. Example: a client height of 580 gives 567 > 555, so the
			// panel becomes 544 high and the buttons and link move to top 550.
			if(btnAbout.Top > ClientSize.Height - 25)
			{
				panel1.Height = ClientSize.Height - 36;
				btnAbout.Top = ClientSize.Height - 30;
				btnBack.Top = ClientSize.Height - 30;
				btnNext.Top = ClientSize.Height - 30;
				lblDonateLink.Top = ClientSize.Height - 30;
			}
		}

		/// <summary>
		/// Refreshes the link label and the window title from EnterSerial's state; a nonzero
		/// AreWeRegistered counts as registered. On Windows the registered text is msg_RegisteredTo
		/// formatted with name and email, and elsewhere the plain link text is shown. The " -
		/// Debugging" suffix is added when Functions.Debugging is set, except in the non-Windows
		/// registered case.
		/// </summary>
		public void UpdateRegistration()
		{
			if(EnterSerial.AreWeRegistered != 0)
			{
				lblDonateLink.ForeColor = SystemColors.Highlight;
				if(Functions.IsWindows)
				{
					lblDonateLink.Text = string.Format(Localizer.GetLocalizedUIString("msg_RegisteredTo"), EnterSerial.RegName, EnterSerial.RegEmail);
					Text = Application.ProductName + " - " + string.Format(Localizer.GetLocalizedUIString("msg_RegisteredTo")+(Functions.Debugging?" - Debugging":""), EnterSerial.RegName, EnterSerial.RegEmail);
				}
				else
				{
					lblDonateLink.Text =  Localizer.GetLocalizedUIString ("Form1_donateLink");
					Text = Application.ProductName;
				}
			}
			else
			{
				lblDonateLink.ForeColor = Color.Red;
				lblDonateLink.Text = Localizer.GetLocalizedUIString("msg_UnregisteredBuy");
				Text = Application.ProductName + " - " + Localizer.GetLocalizedUIString("msg_Unregistered")+(Functions.Debugging?" - Debugging":"");
			}
		}

		// step stuff
        public void SetNextStep()
        {
			// Advances one page based on currentStep: each branch closes the old child, docks a
			// new one in panel1, then updates the step and the Back and Next buttons. If the drive
			// page returns no reader, or the mode page returns no partition, nothing changes and
			// the user stays on that page. On DigDeep and DigDeeper no branch matches, so only the
			// lock and unlock run.
			Functions.AddDebugString("Setting next step...");
            try
            {
                // Drawing is locked during the swap and unlocked in finally, so an exception while
                // building a page still leaves the window repaintable.
                if (Functions.IsWindows)
                    LockWindowUpdate(Handle);
                if (currentStep == CurrentStep.Startup)
                // load SelectDrive
                {
                    if (currentChild != null)
                    {
                        currentChild.Close();
                        currentChild = null;
                    }
                    currentChild = new SelectDriveForm(this);
                    currentChild.Parent = panel1;
                    currentChild.Dock = DockStyle.Fill;
                    currentChild.Visible = true;
                    currentStep = CurrentStep.SelectDrive;
                    btnBack.Enabled = false;
                }
                else if (currentStep == CurrentStep.SelectDrive)
                // load SelectMode
                {
                    currentDisk = ((SelectDriveForm)currentChild).GetDiskReader();
                    if (currentDisk != null)
                    {
                        GetNonDeletedFiles = ((SelectDriveForm)currentChild).chkGetAllFiles.Checked;
                        // The read error handler is attached to each reader obtained here;
                        // OnDiskReadError decides whether a failed read is retried, skipped or
                        // aborted.
                        currentDisk.OnDiskReadError += new DiskReader.DiskReadError(OnDiskReadError);
                        currentChild.Close();
                        currentChild = new SelectModeForm(this);
                        currentChild.Parent = panel1;
                        currentChild.Dock = DockStyle.Fill;
                        currentChild.Visible = true;
                        currentStep = CurrentStep.SelectMode;
                        btnBack.Enabled = true;
                        btnNext.Enabled = true;
                    }
                }
                else if (currentStep == CurrentStep.SelectMode)
                    if (((SelectModeForm)currentChild).rbDigDeep.Checked)
                    // next, go to dig deep
                    {
                        currentPartition = ((SelectModeForm)currentChild).GetPartition();
                        if (currentPartition != null)
                        {
                            currentPartition.GetAllFiles = GetNonDeletedFiles;
                            currentChild.Close();
                            currentChild = new DigDeepForm(this);
                            currentChild.Parent = panel1;
                            currentChild.Dock = DockStyle.Fill;
                            currentChild.Visible = true;
                            currentStep = CurrentStep.DigDeep;
                            btnBack.Enabled = true;
                            btnNext.Enabled = false;
                        }
                    }
                    else
                    // next, go to dig deeper setup
                    {
                        currentChild.Close();
                        // Each entry to the setup page from the mode page starts the deeper scan
                        // at sector 0.
                        digDeeperSettings.StartSector = 0;
                        currentChild = new DigDeeperSetupForm(this);
                        currentChild.Parent = panel1;
                        currentChild.Dock = DockStyle.Fill;
                        currentChild.Visible = true;
                        currentStep = CurrentStep.DigDeeperSetup;
                        btnBack.Enabled = true;
                        btnNext.Enabled = true;
                    }
                else if (currentStep == CurrentStep.DigDeeperSetup)
                // next, go into dig deeper mode
                {
                    currentChild.Close();
                    currentChild = new DigDeeperForm(this);
                    currentChild.Parent = panel1;
                    currentChild.Dock = DockStyle.Fill;
                    currentChild.Visible = true;
                    currentStep = CurrentStep.DigDeeper;
                    btnBack.Enabled = true;
                    btnNext.Enabled = false;
                    Application.DoEvents();
                    ((DigDeeperForm)currentChild).DoScan();
                }
            }
            finally
            {
                if (Functions.IsWindows)
                    LockWindowUpdate(IntPtr.Zero);
            }
        }

        public void SetPrevStep()
        {
			// Moves back one page. From SelectMode it returns to SelectDrive and disables Back;
			// from DigDeeperSetup and DigDeep it returns to SelectMode; from DigDeeper it returns
			// to the setup page. A running deeper scan is stopped only after the user agrees to
			// clear results, while a running DigDeep scan is stopped without asking.
			Functions.AddDebugString("Setting previous step...");
            try
            {
				if(Functions.IsWindows)
                	LockWindowUpdate(Handle);
                // go back to select drive
                if (currentStep == CurrentStep.SelectMode)
                {
                    if (currentChild != null)
                    {
                        currentChild.Close();
                        currentChild = null;
                    }
                    currentChild = new SelectDriveForm(this);
                    currentChild.Parent = panel1;
                    currentChild.Dock = DockStyle.Fill;
                    currentChild.Visible = true;
                    currentStep = CurrentStep.SelectDrive;
                    btnBack.Enabled = false;
                    btnNext.Enabled = true;
                }
                // go back to get select mode
                if (currentStep == CurrentStep.DigDeeperSetup)
                {
                    if (currentChild != null)
                    {
                        currentChild.Close();
                        currentChild = null;
                    }
                    currentChild = new SelectModeForm(this);
                    currentChild.Parent = panel1;
                    currentChild.Dock = DockStyle.Fill;
                    currentChild.Visible = true;
                    currentStep = CurrentStep.SelectMode;
                    btnBack.Enabled = true;
                    btnNext.Enabled = true;
                }
                // go back to dig deeper setup
                else if (currentStep == CurrentStep.DigDeeper)
                {
                    if (((DigDeeperForm)currentChild).scanning)
                    {
                        // Answering No returns from inside try, so finally still unlocks drawing
                        // and the page stays as it is.
                        if (MessageBox.Show(this, Localizer.GetLocalizedUIString("msg_ClearResults"), Application.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                            return;
                        else
                            ((DigDeeperForm)currentChild).StopScan();
                    }
                    currentChild.Close();
                    currentChild = new DigDeeperSetupForm(this);
                    currentChild.Parent = panel1;
                    currentChild.Dock = DockStyle.Fill;
                    currentChild.Visible = true;
                    currentStep = CurrentStep.DigDeeperSetup;
                    btnBack.Enabled = true;
                    btnNext.Enabled = true;
                }
                // go back to select mode
                else if (currentStep == CurrentStep.DigDeep)
                {
                    if (((DigDeepForm)currentChild).scanning)
                    {
                        ((DigDeepForm)currentChild).StopScan();
                    }
                    currentChild.Close();
                    currentChild = new SelectModeForm(this);
                    currentChild.Parent = panel1;
                    currentChild.Dock = DockStyle.Fill;
                    currentChild.Visible = true;
                    currentStep = CurrentStep.SelectMode;
                    btnBack.Enabled = true;
                    btnNext.Enabled = true;
                }
            }
            finally
            {
				if(Functions.IsWindows)
                	LockWindowUpdate(IntPtr.Zero);
            }
        }

        // intercept next and back buttons
        private void btnNext_Click(object sender, System.EventArgs e)
        {
            SetNextStep();
        }

        private void btnBack_Click(object sender, System.EventArgs e)
        {
            SetPrevStep();
        }

        /// <summary>
        /// Closing is allowed without a question only on the SelectDrive page. Cancel is set to
        /// true first, so every early return after a No answer keeps the window open; once all
        /// questions are answered Yes, the scan is stopped, its page closed, the disk closed and
        /// Cancel cleared. On SelectMode or DigDeeperSetup only the exit question is asked.
        /// </summary>
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            {
                if (currentStep != CurrentStep.SelectDrive)
                {
                    e.Cancel = true;
                    if (MessageBox.Show(this, Localizer.GetLocalizedUIString("msg_confirmExit"), Application.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                        return;
                    else if (currentStep == CurrentStep.DigDeeper)
                    {
                        if (((DigDeeperForm)currentChild).scanning)
                        {
                            if (MessageBox.Show(this, string.Format(Localizer.GetLocalizedUIString("msg_StillScanning"), Application.ProductName), Application.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                                return;
                            ((DigDeeperForm)currentChild).StopScan();
                        }
                        ((DigDeeperForm)currentChild).Close();
                    }
                    else if (currentStep == CurrentStep.DigDeep)
                    {
                        if (((DigDeepForm)currentChild).scanning)
                        {
                            if (MessageBox.Show(this, string.Format(Localizer.GetLocalizedUIString("msg_StillScanning"), Application.ProductName), Application.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                                return;
                            ((DigDeepForm)currentChild).StopScan();
                        }
                        ((DigDeepForm)currentChild).Close();
                    }
                }
                // Reached directly on SelectDrive, or after every confirmation on later pages.
                if (currentDisk != null)
                {
                    currentDisk.CloseDisk();
                    currentDisk = null;
                }
				e.Cancel = false;
            }
        }

		private void btnAbout_Click(object sender, System.EventArgs e)
		{
			AboutForm f = new AboutForm();
			f.ShowDialog(this);
		}

		private void Form1_Paint(object sender, PaintEventArgs e)
		{
		}

		/// <summary>
		/// Handles a failed read reported by the disk reader with a Win32 error code. It returns
		/// true when the user picks Retry, and false for Ignore or automatic skipping; choosing
		/// Abort throws the error as a Win32Exception.
		/// </summary>
		private bool OnDiskReadError(int error)
		{
			Win32Exception ex = new Win32Exception(error);
			Functions.AddDebugString("Error reading disk: "+ex.Message);
            if (AutoSkipBadSectors)
            {
                // skip sector
                Functions.AddDebugString("Automatically ignoring this error...");
                return false;
            }
			DialogResult ret = DialogResult.Abort;
			// Invoke runs the message box on the form's UI thread and waits for it to close, so
			// ret is set before the checks below even when the handler is raised from another
			// thread.
			Invoke(new MethodInvoker(
				delegate()
				{
			ret = MessageBox.Show(this, "There was an error while reading from the disk:\n"+ex.Message+"\n\nHow would you like to proceed?", Application.ProductName, 
						MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Question);
				}));

            if (ret == DialogResult.Abort)
                throw ex;
            else if (ret == DialogResult.Retry)
                return true;
            else
                return false;
		}

		/// <summary>
		/// When registered, opens a web page with Process.Start, using a different page on
		/// non-Windows systems and ignoring any failure to launch; otherwise it shows the
		/// registration prompt. The label is refreshed afterwards in both cases.
		/// </summary>
		private void lblDonateLink_Click(object sender, System.EventArgs e)
		{
			if(EnterSerial.IsRegistered())
			{
				if(Functions.IsWindows)
				{
					try
					{
                        Process.Start("http://recovery-tool.example");
					}
					catch
					{
					}
				}
				else
				{
					try
					{
                        Process.Start("http://recovery-tool.example/donate");
					}
					catch
					{
					}
				}
			}
			else
			{
				EnterSerial.VerifyRegistered(this);
			}
			UpdateRegistration();
		}

		/// <summary>
		/// F12 builds a detailed report from the active scan page; on other pages the key is
		/// ignored. KeyPreview is enabled in the designer code, so the form receives the key even
		/// when a child control has focus.
		/// </summary>
		private void Form1_KeyDown(object sender, KeyEventArgs e)
		{
			if(e.KeyCode == Keys.F12)
			{
				if(currentStep == CurrentStep.DigDeep)
					DetailedReport.Generate((DigDeepForm)currentChild);
				else if(currentStep == CurrentStep.DigDeeper)
					DetailedReport.Generate((DigDeeperForm)currentChild);
			}
		}
	}
}
