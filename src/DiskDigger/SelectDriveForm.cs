/*
 * Builds the embedded first step of the main window, where the user picks a physical disk, a
 * logical drive or a disk image file to scan. The constructor fills the language list under a
 * guard so that filling it does not trigger a relaunch. A one-millisecond timer then runs the
 * licence check and the first drive scan after construction. FillDrives probes device paths and
 * logical drives, tagging each list item with its DiskReader. GetDiskReader later opens the chosen
 * source for the parent form.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace DiskDigger {
	public class SelectDriveForm : System.Windows.Forms.Form {
		private System.ComponentModel.IContainer components;

		private System.Windows.Forms.TabControl tabControl1;

		private TextBox txtDiskImageFile;

        /// <summary>
        /// Disposes the designer container only on explicit disposal, then lets the base form
        /// release its handle.
        /// </summary>
        protected override void Dispose( bool disposing ) {
			if( disposing && components != null ) {
				components.Dispose();
			}
			base.Dispose( disposing );
		}
		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SelectDriveForm));
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabDiskSelect = new System.Windows.Forms.TabPage();
            this.btnRefresh = new System.Windows.Forms.Button();
            this.lstDrives = new DiskDigger.ListViewDblBuf();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.imageList1 = new System.Windows.Forms.ImageList(this.components);
            this.tabAdvanced = new System.Windows.Forms.TabPage();
            this.chkGetAllFiles = new System.Windows.Forms.CheckBox();
            this.lblTypesSupported = new FixedLinkLabel();
            this.lblBytesPerSector = new System.Windows.Forms.Label();
            this.txtBytesPerSector = new System.Windows.Forms.TextBox();
            this.lblSelectImageFile = new System.Windows.Forms.Label();
            this.btnBrowse = new System.Windows.Forms.Button();
            this.txtDiskImageFile = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.cbLanguage = new System.Windows.Forms.ComboBox();
            this.lblLanguage = new System.Windows.Forms.Label();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.timerFirstRun = new System.Windows.Forms.Timer(this.components);
            this.panel1 = new System.Windows.Forms.Panel();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.tabControl1.SuspendLayout();
            this.tabDiskSelect.SuspendLayout();
            this.tabAdvanced.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // tabControl1
            // 
            resources.ApplyResources(this.tabControl1, "tabControl1");
            this.tabControl1.Controls.Add(this.tabDiskSelect);
            this.tabControl1.Controls.Add(this.tabAdvanced);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            // 
            // tabDiskSelect
            // 
            this.tabDiskSelect.Controls.Add(this.lstDrives);
            resources.ApplyResources(this.tabDiskSelect, "tabDiskSelect");
            this.tabDiskSelect.Name = "tabDiskSelect";
            this.tabDiskSelect.UseVisualStyleBackColor = true;
            // 
            // lstDrives
            // 
            this.lstDrives.AllowColumnReorder = true;
            this.lstDrives.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1});
            resources.ApplyResources(this.lstDrives, "lstDrives");
            this.lstDrives.FullRowSelect = true;
            this.lstDrives.HideSelection = false;
            this.lstDrives.MultiSelect = false;
            this.lstDrives.Name = "lstDrives";
            this.lstDrives.SmallImageList = this.imageList1;
            this.lstDrives.UseCompatibleStateImageBehavior = false;
            this.lstDrives.View = System.Windows.Forms.View.Details;
            this.lstDrives.DoubleClick += new System.EventHandler(this.lstDrives_DoubleClick);
            // 
            // columnHeader1
            // 
            resources.ApplyResources(this.columnHeader1, "columnHeader1");
            // 
            // imageList1
            // 
            this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
            this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
            this.imageList1.Images.SetKeyName(0, "cdrom");
            this.imageList1.Images.SetKeyName(1, "memorycard");
            this.imageList1.Images.SetKeyName(2, "floppy");
            this.imageList1.Images.SetKeyName(3, "harddisk");
            this.imageList1.Images.SetKeyName(4, "tape");
            // 
            // tabAdvanced
            // 
            this.tabAdvanced.Controls.Add(this.chkGetAllFiles);
            this.tabAdvanced.Controls.Add(this.lblTypesSupported);
            this.tabAdvanced.Controls.Add(this.lblBytesPerSector);
            this.tabAdvanced.Controls.Add(this.txtBytesPerSector);
            this.tabAdvanced.Controls.Add(this.lblSelectImageFile);
            this.tabAdvanced.Controls.Add(this.btnBrowse);
            this.tabAdvanced.Controls.Add(this.txtDiskImageFile);
            resources.ApplyResources(this.tabAdvanced, "tabAdvanced");
            this.tabAdvanced.Name = "tabAdvanced";
            this.tabAdvanced.UseVisualStyleBackColor = true;
            // 
            // chkGetAllFiles
            // 
            resources.ApplyResources(this.chkGetAllFiles, "chkGetAllFiles");
            this.chkGetAllFiles.Name = "chkGetAllFiles";
            this.chkGetAllFiles.UseVisualStyleBackColor = true;
            // 
            // lblTypesSupported
            // 
            resources.ApplyResources(this.lblTypesSupported, "lblTypesSupported");
            this.lblTypesSupported.Cursor = System.Windows.Forms.Cursors.Hand;
            this.lblTypesSupported.ForeColor = System.Drawing.SystemColors.HotTrack;
            this.lblTypesSupported.HoverColor = System.Drawing.Color.Empty;
            this.lblTypesSupported.Name = "lblTypesSupported";
            this.lblTypesSupported.RegularColor = System.Drawing.Color.Empty;
            this.lblTypesSupported.MouseLeave += new System.EventHandler(this.lblTypesSupported_MouseLeave);
            this.lblTypesSupported.Click += new System.EventHandler(this.lblTypesSupported_Click);
            // 
            // lblBytesPerSector
            // 
            resources.ApplyResources(this.lblBytesPerSector, "lblBytesPerSector");
            this.lblBytesPerSector.Name = "lblBytesPerSector";
            // 
            // txtBytesPerSector
            // 
            resources.ApplyResources(this.txtBytesPerSector, "txtBytesPerSector");
            this.txtBytesPerSector.Name = "txtBytesPerSector";
            // 
            // lblSelectImageFile
            // 
            resources.ApplyResources(this.lblSelectImageFile, "lblSelectImageFile");
            this.lblSelectImageFile.Name = "lblSelectImageFile";
            // 
            // btnBrowse
            // 
            resources.ApplyResources(this.btnBrowse, "btnBrowse");
            this.btnBrowse.Name = "btnBrowse";
            this.btnBrowse.UseVisualStyleBackColor = true;
            this.btnBrowse.Click += new System.EventHandler(this.btnBrowse_Click);
            // 
            // txtDiskImageFile
            // 
            this.txtDiskImageFile.AllowDrop = true;
            resources.ApplyResources(this.txtDiskImageFile, "txtDiskImageFile");
            this.txtDiskImageFile.Name = "txtDiskImageFile";
            this.txtDiskImageFile.DragDrop += new System.Windows.Forms.DragEventHandler(this.txtDiskImageFile_DragDrop);
            this.txtDiskImageFile.DragEnter += new System.Windows.Forms.DragEventHandler(this.txtDiskImageFile_DragEnter);
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.AutoEllipsis = true;
            this.label1.Name = "label1";
            // 
            // btnRefresh
            // 
            resources.ApplyResources(this.btnRefresh, "btnRefresh");
            this.btnRefresh.Name = "btnRefresh";
            this.btnRefresh.UseVisualStyleBackColor = true;
            this.btnRefresh.Click += new System.EventHandler(this.btnRefresh_Click);
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.AutoEllipsis = true;
            this.label2.Name = "label2";
            // 
            // cbLanguage
            // 
            resources.ApplyResources(this.cbLanguage, "cbLanguage");
            this.cbLanguage.BackColor = System.Drawing.SystemColors.Control;
            this.cbLanguage.DropDownHeight = 480;
            this.cbLanguage.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbLanguage.FormattingEnabled = true;
            this.cbLanguage.Name = "cbLanguage";
            this.cbLanguage.SelectedIndexChanged += new System.EventHandler(this.cbLanguage_SelectedIndexChanged);
            // 
            // lblLanguage
            // 
            resources.ApplyResources(this.lblLanguage, "lblLanguage");
            this.lblLanguage.AutoEllipsis = true;
            this.lblLanguage.ForeColor = System.Drawing.SystemColors.HighlightText;
            this.lblLanguage.Name = "lblLanguage";
            // 
            // pictureBox1
            // 
            resources.ApplyResources(this.pictureBox1, "pictureBox1");
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.TabStop = false;
            // 
            // timerFirstRun
            // 
            this.timerFirstRun.Enabled = true;
            this.timerFirstRun.Interval = 1;
            this.timerFirstRun.Tick += new System.EventHandler(this.timerFirstRun_Tick);
            // 
            // panel1
            // 
            this.panel1.BackColor = System.Drawing.SystemColors.Highlight;
            this.panel1.Controls.Add(this.lblLanguage);
            this.panel1.Controls.Add(this.cbLanguage);
            resources.ApplyResources(this.panel1, "panel1");
            this.panel1.Name = "panel1";
            // 
            // toolTip1
            // 
            this.toolTip1.AutomaticDelay = 100;
            this.toolTip1.AutoPopDelay = 60000;
            this.toolTip1.InitialDelay = 100;
            this.toolTip1.ReshowDelay = 20;
            this.toolTip1.ToolTipIcon = System.Windows.Forms.ToolTipIcon.Info;
            // 
            // SelectDriveForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.btnRefresh);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.tabControl1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "SelectDriveForm";
            this.tabControl1.ResumeLayout(false);
            this.tabDiskSelect.ResumeLayout(false);
            this.tabAdvanced.ResumeLayout(false);
            this.tabAdvanced.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

		}
#endregion


		System.Windows.Forms.TabPage tabDiskSelect;
		System.Windows.Forms.TabPage tabAdvanced;
		ListViewDblBuf lstDrives;
		System.Windows.Forms.Label label1;
		private System.Windows.Forms.Button btnRefresh;
		System.Windows.Forms.Label label2;
		private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.Label lblBytesPerSector;
		private System.Windows.Forms.TextBox txtBytesPerSector;
		private System.Windows.Forms.Label lblSelectImageFile;
		private Button btnBrowse;
		private System.Windows.Forms.ImageList imageList1;
		public System.Windows.Forms.CheckBox chkGetAllFiles;
		private System.Windows.Forms.ComboBox cbLanguage;
		private System.Windows.Forms.Label lblLanguage;
		private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.Timer timerFirstRun;
		private System.Windows.Forms.Panel panel1;
		private FixedLinkLabel lblTypesSupported;
		private System.Windows.Forms.ToolTip toolTip1;

		/// <summary>
		/// Host form, used for its cursor, its position when relaunching, closing on licence
		/// refusal and moving to the next step.
		/// </summary>
		Form1 parentForm;
		public SelectDriveForm(Form1 parent) {
			InitializeComponent();
			// The form is hosted inside the parent window instead of being a separate top-level
			// window.
			this.TopLevel = false;
			parentForm = parent;
			
			this.Visible = false;

		    //set RTL if needed...
		    if (System.Threading.Thread.CurrentThread.CurrentUICulture.TextInfo.IsRightToLeft)
		        Functions.FixDialogRTL(this, true);

			Functions.AddDebugString("Building language selection...");
			//build the languages list box
			try
			{
				// A non-null Tag tells cbLanguage_SelectedIndexChanged to ignore these
				// programmatic selections.
				cbLanguage.Tag = 1;
				for (int i = 0; i < Localizer.SupportedCultures.Count; i++)
				{
					cbLanguage.Items.Add(Localizer.GetLocalizedUIString("msg_LangStr", Localizer.SupportedCultures[i]));
				}
				lblLanguage.Text = "Language / Idioma / Lingua / Sprache / Taal / Язык / Јазик / Gjuhë / Dil / Språk / Nyelv / Γλώσσα / 言語 / زبان / हिन्दी";
				// Matches the current culture by its display string, falling back to the first
				// entry when no item matches.
				int langIndex = cbLanguage.Items.IndexOf(Localizer.GetLocalizedUIString("msg_LangStr", Localizer.CultureName));
				if (langIndex >= 0)
				    cbLanguage.SelectedIndex = langIndex;
                else
				    cbLanguage.SelectedIndex = 0;
			}
			catch (Exception ex)
			{
				Functions.AddDebugString("SelectDriveFormCtor: " + ex.Message);
			}
			finally
			{
				// Cleared in finally so later user choices are handled even if filling the list
				// failed.
				cbLanguage.Tag = null;
			}

		    if (Localizer.UseLocalCulture)
		    {
		        btnRefresh.Text = Localizer.GetLocalizedUIString("SelectDrive_refresh");
		        label1.Text = Localizer.GetLocalizedUIString("SelectDrive_explainText");
		        label2.Text = Localizer.GetLocalizedUIString("SelectDrive_selectText");
		        tabDiskSelect.Text = Localizer.GetLocalizedUIString("SelectDrive_selectDisk");
		        tabAdvanced.Text = Localizer.GetLocalizedUIString("SelectDrive_advanced");
		        lstDrives.Columns[0].Text = Localizer.GetLocalizedUIString("SelectDrive_diskInfo");
		        lblSelectImageFile.Text = Localizer.GetLocalizedUIString("SelectDrive_selectImageFile");
		        lblBytesPerSector.Text = Localizer.GetLocalizedUIString("SelectDrive_bytesPerSector");
		        btnBrowse.Text = Localizer.GetLocalizedUIString("SelectDrive_browse");
		        lblTypesSupported.Text = Localizer.GetLocalizedUIString("SelectDrive_TypesSupported");
		    }

		    Functions.FixWindowTheme(lstDrives);

		    lstDrives.Groups.Add("lvgroup1", Localizer.GetLocalizedUIString("SelectDrive_physicalDisks"));
		    lstDrives.Groups.Add("lvgroup2", Localizer.GetLocalizedUIString("SelectDrive_logicalDrives"));

            // Groups are collapsible; items are assigned to them by index in FillDrives, so this
            // order matters.
            lstDrives.SetGroupState(ListViewGroupState.Collapsible);

            Functions.FixDialogFont(this);

		    // Holding Shift while the form is built shows the otherwise hidden checkbox.
		    if ((ModifierKeys & Keys.Shift) == Keys.Shift)
		    {
		        chkGetAllFiles.Visible = true;
		    }
                
		}

		private void timerFirstRun_Tick(object sender, EventArgs e)
		{
			// Disabled first so the one-shot setup runs only once.
			timerFirstRun.Enabled = false;

			// Refusing the agreement closes the parent window and skips the drive scan; accepting
			// records it before scanning.
			if (!EnterSerial.LicenseAgreementAccepted(false))
			{
				frmLicenseAgree f = new frmLicenseAgree();
				if (f.ShowDialog() != DialogResult.OK)
				{
					parentForm.Close();
					return;
				}
				else
					EnterSerial.LicenseAgreementAccepted(true);
			}

			FillDrives();
		}

		private void btnRefresh_Click(object sender, EventArgs e)
		{
			FillDrives();
		}


		/// <summary>
		/// Rebuilds the drive list from scratch inside BeginUpdate, with a wait cursor that the
		/// finally block always restores.
		/// </summary>
		private void FillDrives()
		{
			lstDrives.BeginUpdate();
			parentForm.Cursor = Cursors.WaitCursor;
			try
			{
				lstDrives.Items.Clear();

				List<string> arrDrives = new List<string>();


				// Paths are probed blindly: 64 physical drives and 16 optical drives on Windows.
				if (Functions.IsWindows)
				{
					for (int x = 0; x < 64; x++)
						arrDrives.Add(@"\\.\PhysicalDrive" + x);

					for (int x = 0; x < 16; x++)
						arrDrives.Add(@"\\.\CdRom" + x);
				}
				else
				{
					// Elsewhere, 13 letters a to m for each of the sd and hd device name families.
					for (char x = 'a'; x < 'n'; x++)
						arrDrives.Add("/dev/sd" + x);

					for (char x = 'a'; x < 'n'; x++)
						arrDrives.Add("/dev/hd" + x);
				}

				foreach (string sDrive in arrDrives)
				{
					try
					{
						ListViewItem lvi = new ListViewItem();

						// A path that cannot be opened throws here and is skipped silently by the
						// empty catch.
						DiskReader disk = new DiskReader(null, sDrive, 512);

						lvi.Tag = disk;

						string desc = Localizer.GetLocalizedUIString(disk.MediaType);

						// The icon key comes from a case-insensitive substring of the media type,
						// with the hard disk icon as the default.
						if (disk.MediaType.ToLower().Contains("removable"))
							lvi.ImageKey = @"memorycard";
						else if (disk.MediaType.ToLower().Contains("cdrom"))
							lvi.ImageKey = "cdrom";
						else if (disk.MediaType.ToLower().Contains("floppy"))
							lvi.ImageKey = "floppy";
						else if (disk.MediaType.ToLower().Contains("tape"))
							lvi.ImageKey = "tape";
						else
							lvi.ImageKey = @"harddisk";

						// Below 1 GiB the size is shown in MB, and below 1 TiB in GB; for example
						// 500107862016 bytes / 1024³ gives "465.76 GB". The second bound uses long
						// because 1024⁴ overflows int.
						if (disk.totalBytes < (1024 * 1024) * 1024)
							desc += " (" + (disk.totalBytes / 1024.0 / 1024).ToString("0.##") + " MB)";
						else if (disk.totalBytes < (1024L * (1024L * 1024L * 1024L)))
							desc += " (" + (disk.totalBytes / 1024.0 / 1024 / 1024).ToString("0.##") + " GB)";
						else
							desc += " (" + (disk.totalBytes / 1024.0 / 1024 / 1024 / 1024).ToString("0.##") + " TB)";

						if (disk.Model != "")
							desc += " - " + disk.Model;
				
						// Device paths are only added to the description outside Windows, where
						// they are the only identifier.
						if (!Functions.IsWindows)
							desc += " - " + sDrive;

						lvi.Text = desc;

						lstDrives.Items.Add(lvi);
						// Group 0 is the physical-disks group added in the constructor.
						lvi.Group = lstDrives.Groups[0];
					}
					catch (Exception)
					{
					}
				}
			    
					
				if (Functions.IsWindows)
				{

					DriveInfo[] allDrives = System.IO.DriveInfo.GetDrives();

					for (int x = 0; x < allDrives.Length; x++)
					{
						try
						{
							// Network drives are never listed.
							if (allDrives[x].DriveType == DriveType.Network)
								continue;

							ListViewItem lvi = new ListViewItem();

							DiskReader disk = new DiskDigger.DiskReader(allDrives[x], "", 512);

							// Drives reporting zero total bytes are left out of the list.
							if (disk.totalBytes == 0)
								continue;

							lvi.Tag = disk;

							string desc = allDrives[x].Name;

							if (disk.MediaType.ToLower().Contains("removable"))
								lvi.ImageKey = @"memorycard";
							else if (disk.MediaType.ToLower().Contains("cdrom"))
								lvi.ImageKey = "cdrom";
							else if (disk.MediaType.ToLower().Contains("floppy"))
								lvi.ImageKey = "floppy";
							else if (disk.MediaType.ToLower().Contains("tape"))
								lvi.ImageKey = "tape";
							else
								lvi.ImageKey = @"harddisk";

							if (disk.totalBytes < (1024 * 1024) * 1024)
								desc += " (" + (disk.totalBytes / 1024.0 / 1024).ToString("0.##") + " MB)";
							else if (disk.totalBytes < (1024L * (1024L * 1024L * 1024L)))
								desc += " (" + (disk.totalBytes / 1024.0 / 1024 / 1024).ToString("0.##") + " GB)";
							else
								desc += " (" + (disk.totalBytes / 1024.0 / 1024 / 1024 / 1024).ToString("0.##") + " TB)";

							if (disk.Model != "")
								desc += " - " + disk.Model;

							lvi.Text = desc;

							lstDrives.Items.Add(lvi);
							// Group 1 is the logical-drives group.
							lvi.Group = lstDrives.Groups[1];
						}

						catch (Exception ex)
						{
							Functions.AddDebugString("FillDrives: " + ex.Message);
						}
					}
				}
            }
			catch (Exception ex)
			{
				Functions.AddDebugString("FillDrives: " + ex.Message);
			}
			finally
			{
				lstDrives.EndUpdate();
				parentForm.Cursor = Cursors.Default;
			}
		}

		/// <summary>
		/// Returns an opened reader for the active tab's selection, or null after showing a warning
		/// when nothing is chosen or opening fails.
		/// </summary>
		public DiskReader GetDiskReader()
		{
			DiskReader disk = null;
			try
			{
				if (tabControl1.SelectedTab == tabDiskSelect)
				{
					if (lstDrives.SelectedItems.Count == 0)
					{
						MessageBox.Show(this, Localizer.GetLocalizedUIString("msg_SelectDrive"), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
						return disk;
					}

					// Reuses the reader built by FillDrives instead of creating a new one.
					disk = (DiskReader)lstDrives.SelectedItems[0].Tag;
					disk.OpenDisk();
				}
				else if (tabControl1.SelectedTab == tabAdvanced)
				{
					if (txtDiskImageFile.Text == "")
					{
						MessageBox.Show(this, Localizer.GetLocalizedUIString("msg_SelectDiskImageFile"), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
						return disk;
					}

					// A non-numeric sector size makes Convert throw, which ends in the warning and
					// a null result.
					disk = new DiskReader(null, txtDiskImageFile.Text, Convert.ToInt32(txtBytesPerSector.Text));
					disk.OpenDisk();
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, ex.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
				disk = null;
			}


			return disk;
		}

		private void btnBrowse_Click(object sender, EventArgs e)
		{
			OpenFileDialog ofd = new OpenFileDialog();
			ofd.CheckFileExists = true;
			ofd.Title = Localizer.GetLocalizedUIString("SelectDrive_selectImageFile");
			ofd.Filter = "Supported disk images|*.vhd;*.vdi;*.img;*.ima;*.iso;*.dd;*.bin|All Files (*.*)|*.*";

			ofd.Multiselect = false;
			ofd.FilterIndex = 1;
			if (ofd.ShowDialog() == DialogResult.Cancel)
				return;

			txtDiskImageFile.Text = ofd.FileName;
		}

		private void txtDiskImageFile_DragEnter(object sender, DragEventArgs e)
		{
			if (e.Data.GetDataPresent(DataFormats.FileDrop, false))
				e.Effect = DragDropEffects.All;
		}

		private void txtDiskImageFile_DragDrop(object sender, DragEventArgs e)
		{
			string[] files = e.Data.GetData(DataFormats.FileDrop) as string[];
			// Only the first dropped file is used.
			if (files.Length == 0)
				return;
			else
				txtDiskImageFile.Text = files[0];
		}

		private void cbLanguage_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Ignores changes made while the constructor fills the list.
			if (cbLanguage.Tag != null)
				return;

			try
			{
				// Starts a new instance with the chosen culture and the parent's screen position,
				// then exits this instance.
				System.Diagnostics.Process.Start(System.IO.Path.GetDirectoryName(Application.ExecutablePath)
				                                 + (Functions.IsWindows ? "\\" : "/") + "DiskDigger.exe",
													"-l " + Localizer.SupportedCultures[cbLanguage.SelectedIndex]
				                                    + " -formLeft " + parentForm.Left.ToString() + " -formTop " + parentForm.Top.ToString());
				Application.Exit();
			}
			catch (Exception ex)
			{
				Functions.AddDebugString("Error launching process: " + ex.Message);
			}
		}

		private void lblTypesSupported_Click(object sender, EventArgs e)
		{
			// Shows the help text 4 pixels below and right of the cursor for up to 60 seconds.
			Point toolTipLoc = lblTypesSupported.PointToClient(Cursor.Position);
			toolTipLoc.X += 4;
			toolTipLoc.Y += 4;
			toolTip1.Show(Localizer.GetLocalizedUIString("help_TypesSupported"), lblTypesSupported, toolTipLoc, 60000);
		}

		private void lblTypesSupported_MouseLeave(object sender, EventArgs e)
		{
			toolTip1.Hide(lblTypesSupported);
			// Hides and clears the tooltip as soon as the pointer leaves the label.
			toolTip1.RemoveAll();
		}

		private void lstDrives_DoubleClick(object sender, EventArgs e)
		{
			// Double-clicking a drive advances the wizard the same way as the parent's own
			// next-step action.
			parentForm.SetNextStep();
		}

	}

}
