/*
 * Previews one recovered item inside a borderless child form that another form hosts.
 * UpdatePreview takes either a raw-sector search result or a file-system entry and reads its first
 * sector. It asks the matching format to build an image, plain-text, RTF or sound preview and to
 * fill the information list. It also turns that sector into a hex dump for the header tab. The
 * chosen results are kept in fields so the play button can later reread up to 1 MB of the same
 * item. The fitImageToWindow flag is shared by the resize and context-menu handlers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using System.Globalization;
using DiskDigger.Formats;

namespace DiskDigger
{
	public class PreviewContainerForm : Form
	{
		#region Designer code

		private IContainer components;
		private TabControl tabControl1;
		private TabPage tabPreview;
		private Panel panel2;
		private DiskDigger.SafePictureBox imgPreview;
		private Panel panelImgPreview;
		private Splitter splitter2;
		private ListViewDblBuf lstFileInfo;
		private ColumnHeader columnHeader6;
		private ColumnHeader columnHeader7;
		private ContextMenuStrip contextMenuStrip1;
		private ToolStripMenuItem mnuFitImage;
		private TabPage tabHeaderData;
		private TextBox txtRawData;
		private TextBox txtPreview;
		private Panel panelSoundPreview;
		private Button btnPlaySound;
		private RichTextBox rtfPreview;
		private ToolTip toolTip1;
		private Button btnStopSound;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PreviewContainerForm));
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabPreview = new System.Windows.Forms.TabPage();
            this.panel2 = new System.Windows.Forms.Panel();
            this.rtfPreview = new System.Windows.Forms.RichTextBox();
            this.panelImgPreview = new System.Windows.Forms.Panel();
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.mnuFitImage = new System.Windows.Forms.ToolStripMenuItem();
            this.imgPreview = new DiskDigger.SafePictureBox();
            this.panelSoundPreview = new System.Windows.Forms.Panel();
            this.btnStopSound = new System.Windows.Forms.Button();
            this.btnPlaySound = new System.Windows.Forms.Button();
            this.txtPreview = new System.Windows.Forms.TextBox();
            this.splitter2 = new System.Windows.Forms.Splitter();
            this.lstFileInfo = new DiskDigger.ListViewDblBuf();
            this.columnHeader6 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader7 = new System.Windows.Forms.ColumnHeader();
            this.tabHeaderData = new System.Windows.Forms.TabPage();
            this.txtRawData = new System.Windows.Forms.TextBox();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.tabControl1.SuspendLayout();
            this.tabPreview.SuspendLayout();
            this.panel2.SuspendLayout();
            this.panelImgPreview.SuspendLayout();
            this.contextMenuStrip1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.imgPreview)).BeginInit();
            this.panelSoundPreview.SuspendLayout();
            this.tabHeaderData.SuspendLayout();
            this.SuspendLayout();
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.tabPreview);
            this.tabControl1.Controls.Add(this.tabHeaderData);
            this.tabControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControl1.Location = new System.Drawing.Point(0, 0);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(628, 489);
            this.tabControl1.TabIndex = 10;
            // 
            // tabPreview
            // 
            this.tabPreview.Controls.Add(this.panel2);
            this.tabPreview.Location = new System.Drawing.Point(4, 22);
            this.tabPreview.Name = "tabPreview";
            this.tabPreview.Padding = new System.Windows.Forms.Padding(3);
            this.tabPreview.Size = new System.Drawing.Size(620, 463);
            this.tabPreview.TabIndex = 0;
            this.tabPreview.Text = "Preview";
            this.tabPreview.UseVisualStyleBackColor = true;
            // 
            // panel2
            // 
            this.panel2.AutoScroll = true;
            this.panel2.BackColor = System.Drawing.Color.Transparent;
            this.panel2.Controls.Add(this.rtfPreview);
            this.panel2.Controls.Add(this.panelImgPreview);
            this.panel2.Controls.Add(this.panelSoundPreview);
            this.panel2.Controls.Add(this.txtPreview);
            this.panel2.Controls.Add(this.splitter2);
            this.panel2.Controls.Add(this.lstFileInfo);
            this.panel2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel2.Location = new System.Drawing.Point(3, 3);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(614, 457);
            this.panel2.TabIndex = 5;
            // 
            // rtfPreview
            // 
            this.rtfPreview.BackColor = System.Drawing.SystemColors.Control;
            this.rtfPreview.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.rtfPreview.Location = new System.Drawing.Point(371, 30);
            this.rtfPreview.Name = "rtfPreview";
            this.rtfPreview.ReadOnly = true;
            this.rtfPreview.Size = new System.Drawing.Size(92, 161);
            this.rtfPreview.TabIndex = 11;
            this.rtfPreview.Text = "";
            this.rtfPreview.Visible = false;
            // 
            // panelImgPreview
            // 
            this.panelImgPreview.AutoScroll = true;
            this.panelImgPreview.ContextMenuStrip = this.contextMenuStrip1;
            this.panelImgPreview.Controls.Add(this.imgPreview);
            this.panelImgPreview.Location = new System.Drawing.Point(132, 30);
            this.panelImgPreview.Name = "panelImgPreview";
            this.panelImgPreview.Size = new System.Drawing.Size(79, 161);
            this.panelImgPreview.TabIndex = 7;
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuFitImage});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new System.Drawing.Size(183, 26);
            this.contextMenuStrip1.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenuStrip1_Opening);
            // 
            // mnuFitImage
            // 
            this.mnuFitImage.Name = "mnuFitImage";
            this.mnuFitImage.Size = new System.Drawing.Size(182, 22);
            this.mnuFitImage.Text = "Fit image to window";
            this.mnuFitImage.Click += new System.EventHandler(this.mnuFitImage_Click);
            // 
            // imgPreview
            // 
            this.imgPreview.Dock = System.Windows.Forms.DockStyle.Fill;
            this.imgPreview.ErrorImage = null;
            this.imgPreview.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.imgPreview.InitialImage = null;
            this.imgPreview.Location = new System.Drawing.Point(0, 0);
            this.imgPreview.Name = "imgPreview";
            this.imgPreview.Size = new System.Drawing.Size(79, 161);
            this.imgPreview.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.imgPreview.TabIndex = 0;
            this.imgPreview.TabStop = false;
            this.imgPreview.WaitOnLoad = true;
            this.imgPreview.Resize += new System.EventHandler(this.imgPreview_Resize);
            // 
            // panelSoundPreview
            // 
            this.panelSoundPreview.Controls.Add(this.btnStopSound);
            this.panelSoundPreview.Controls.Add(this.btnPlaySound);
            this.panelSoundPreview.Location = new System.Drawing.Point(233, 30);
            this.panelSoundPreview.Name = "panelSoundPreview";
            this.panelSoundPreview.Size = new System.Drawing.Size(118, 161);
            this.panelSoundPreview.TabIndex = 10;
            this.panelSoundPreview.Visible = false;
            // 
            // btnStopSound
            // 
            this.btnStopSound.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.btnStopSound.Image = ((System.Drawing.Image)(resources.GetObject("btnStopSound.Image")));
            this.btnStopSound.Location = new System.Drawing.Point(62, 56);
            this.btnStopSound.Name = "btnStopSound";
            this.btnStopSound.Size = new System.Drawing.Size(48, 48);
            this.btnStopSound.TabIndex = 1;
            this.toolTip1.SetToolTip(this.btnStopSound, "Stop playback of the sound.");
            this.btnStopSound.UseVisualStyleBackColor = true;
            this.btnStopSound.Click += new System.EventHandler(this.btnStopSound_Click);
            // 
            // btnPlaySound
            // 
            this.btnPlaySound.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.btnPlaySound.Image = ((System.Drawing.Image)(resources.GetObject("btnPlaySound.Image")));
            this.btnPlaySound.Location = new System.Drawing.Point(8, 56);
            this.btnPlaySound.Name = "btnPlaySound";
            this.btnPlaySound.Size = new System.Drawing.Size(48, 48);
            this.btnPlaySound.TabIndex = 0;
            this.toolTip1.SetToolTip(this.btnPlaySound, "Preview this sound file.");
            this.btnPlaySound.UseVisualStyleBackColor = true;
            this.btnPlaySound.Click += new System.EventHandler(this.btnPlaySound_Click);
            // 
            // txtPreview
            // 
            this.txtPreview.BackColor = System.Drawing.SystemColors.Control;
            this.txtPreview.Location = new System.Drawing.Point(19, 30);
            this.txtPreview.Multiline = true;
            this.txtPreview.Name = "txtPreview";
            this.txtPreview.ReadOnly = true;
            this.txtPreview.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.txtPreview.Size = new System.Drawing.Size(86, 161);
            this.txtPreview.TabIndex = 9;
            this.txtPreview.Visible = false;
            this.txtPreview.WordWrap = false;
            // 
            // splitter2
            // 
            this.splitter2.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.splitter2.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.splitter2.Location = new System.Drawing.Point(0, 333);
            this.splitter2.Name = "splitter2";
            this.splitter2.Size = new System.Drawing.Size(614, 4);
            this.splitter2.TabIndex = 6;
            this.splitter2.TabStop = false;
            // 
            // lstFileInfo
            // 
            this.lstFileInfo.AllowColumnReorder = true;
            this.lstFileInfo.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader6,
            this.columnHeader7});
            this.lstFileInfo.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.lstFileInfo.HideSelection = false;
            this.lstFileInfo.Location = new System.Drawing.Point(0, 337);
            this.lstFileInfo.Name = "lstFileInfo";
            this.lstFileInfo.Size = new System.Drawing.Size(614, 120);
            this.lstFileInfo.TabIndex = 5;
            this.lstFileInfo.UseCompatibleStateImageBehavior = false;
            this.lstFileInfo.View = System.Windows.Forms.View.Details;
            // 
            // columnHeader6
            // 
            this.columnHeader6.Text = "Information";
            this.columnHeader6.Width = 200;
            // 
            // columnHeader7
            // 
            this.columnHeader7.Text = "Value";
            this.columnHeader7.Width = 200;
            // 
            // tabHeaderData
            // 
            this.tabHeaderData.Controls.Add(this.txtRawData);
            this.tabHeaderData.Location = new System.Drawing.Point(4, 22);
            this.tabHeaderData.Name = "tabHeaderData";
            this.tabHeaderData.Padding = new System.Windows.Forms.Padding(3);
            this.tabHeaderData.Size = new System.Drawing.Size(620, 463);
            this.tabHeaderData.TabIndex = 3;
            this.tabHeaderData.Text = "Header data";
            this.tabHeaderData.UseVisualStyleBackColor = true;
            // 
            // txtRawData
            // 
            this.txtRawData.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtRawData.Location = new System.Drawing.Point(3, 3);
            this.txtRawData.Multiline = true;
            this.txtRawData.Name = "txtRawData";
            this.txtRawData.ReadOnly = true;
            this.txtRawData.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.txtRawData.Size = new System.Drawing.Size(614, 457);
            this.txtRawData.TabIndex = 1;
            this.txtRawData.WordWrap = false;
            // 
            // toolTip1
            // 
            this.toolTip1.IsBalloon = true;
            // 
            // PreviewContainerForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(628, 489);
            this.Controls.Add(this.tabControl1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "PreviewContainerForm";
            this.Text = "PreviewContainerForm";
            this.tabControl1.ResumeLayout(false);
            this.tabPreview.ResumeLayout(false);
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            this.panelImgPreview.ResumeLayout(false);
            this.contextMenuStrip1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.imgPreview)).EndInit();
            this.panelSoundPreview.ResumeLayout(false);
            this.tabHeaderData.ResumeLayout(false);
            this.tabHeaderData.PerformLayout();
            this.ResumeLayout(false);

		}

		#endregion

		/// <summary>
		/// Copied from the main form once, in the constructor, so a later change of disk or
		/// partition there is not seen here.
		/// </summary>
		public DiskReader disk = null;
		public PartitionBase partition = null;
		private Form1 mainForm = null;
		/// <summary>
		/// Set by UpdatePreview and read by btnPlaySound_Click, so playback always uses the item
		/// most recently previewed.
		/// </summary>
		private DigDeeperSearchResult currentDeeperResult = null;
		private RecoverableEntry currentDeepResult = null;
		private bool fitImageToWindow = true;

		public PreviewContainerForm(Form1 mainForm)
		{
			InitializeComponent();

			// The designer lays these four views side by side at fixed spots; docking them all to
			// Fill stacks them on one area, and UpdatePreview picks the one shown through Visible.
			txtPreview.Dock = DockStyle.Fill;
			panelImgPreview.Dock = DockStyle.Fill;
			panelSoundPreview.Dock = DockStyle.Fill;
			rtfPreview.Dock = DockStyle.Fill;

			// A non-top-level form can be added to another control's Controls collection like an
			// ordinary child control.
			this.TopLevel = false;

			this.mainForm = mainForm;
			disk = mainForm.currentDisk;
			partition = mainForm.currentPartition;
			if (System.Threading.Thread.CurrentThread.CurrentUICulture.TextInfo.IsRightToLeft)
				Functions.FixDialogRTL(this, true);

			Functions.FixDialogFont(this);
			Functions.FixWindowTheme(lstFileInfo);

			if (Localizer.UseLocalCulture)
			{
				this.tabPreview.Text = Localizer.GetLocalizedUIString("msg_Preview");
				this.tabHeaderData.Text = Localizer.GetLocalizedUIString("msg_HeaderData");

				this.lstFileInfo.Columns[0].Text = Localizer.GetLocalizedUIString("msg_Information");
				this.lstFileInfo.Columns[1].Text = Localizer.GetLocalizedUIString("msg_Value");

				this.mnuFitImage.Text = Localizer.GetLocalizedUIString("msg_FitToWindow");

				this.toolTip1.SetToolTip(this.btnPlaySound, Localizer.GetLocalizedUIString("msg_PlaySound"));
				this.toolTip1.SetToolTip(this.btnStopSound, Localizer.GetLocalizedUIString("msg_StopSound"));
			}

			lstFileInfo.SmallImageList = mainForm.imageListFormats;

			txtRawData.Font = new Font("Courier New", 8);
		}

		/// <summary>
		/// srDeeper wins when both are given; if both are null, secBytes stays all zero and
		/// previewType stays Image, so the placeholder image and a dump of zeros are shown.
		/// </summary>
		public void UpdatePreview(DigDeeperSearchResult srDeeper, RecoverableEntry srDeep)
		{
			Image img = null;
			string strDescription = "";
			DiskDigger.Formats.PreviewType previewType = DiskDigger.Formats.PreviewType.Image;

			StringBuilder sbRawData = new StringBuilder("");

			lstFileInfo.Items.Clear();

			currentDeeperResult = srDeeper;
			currentDeepResult = srDeep;

			try
			{
				this.Cursor = Cursors.AppStarting;

				// The dump always covers exactly one sector's worth of bytes, whichever path fills
				// the buffer.
				byte[] secBytes = new byte[disk.bytesPerSector];
				if (srDeeper != null)
				{
					// The seek, the read and GetPreview all depend on the disk's current position,
					// so they run under the same lock that btnPlaySound_Click takes.
					lock (disk)
					{
						disk.SeekSector(srDeeper.sector);
						disk.ReadBytes(secBytes, 0, disk.bytesPerSector);
						srDeeper.x.myFormat.GetPreview(srDeeper.sector, this.disk, ref img, ref strDescription, ref previewType, lstFileInfo);
					}
				}
				else if (srDeep != null)
				{
					using (MemoryStream ms = new MemoryStream())
					{
						partition.GetEntryContents(srDeep, ms, (ulong)partition.disk.bytesPerSector, false, null);
						// A file shorter than a sector copies only FileSize bytes, e.g. 100 of
						// 512, leaving the other 412 bytes zero for detection and the dump.
						int numBytesToGet = (srDeep.FileSize < partition.disk.bytesPerSector) ? (int)srDeep.FileSize : partition.disk.bytesPerSector;
						ms.Seek(0, SeekOrigin.Begin);
						ms.Read(secBytes, 0, numBytesToGet);

						FormatBase fmtBase = null;

						// The first format whose DetectFormat returns non-null is used, so the
						// order of digDeeperFormats decides ties.
						foreach (FormatBase f in mainForm.digDeeperFormats)
						{
							FormatExtension fmtExt = f.DetectFormat(secBytes);
							if (fmtExt != null)
							{
								fmtBase = f;
								break;
							}
						}

						if (fmtBase != null)
						{
							// show a preview - limit to 20MB unless we're actually saving
							if (srDeep.FileSize > ms.Length)
							{
								ms.Seek(0, SeekOrigin.Begin);
								partition.GetEntryContents(srDeep, ms, 20000000, false, null);
							}

							ms.Seek(0, SeekOrigin.Begin);
							fmtBase.GetPreview(ms, ref img, ref strDescription, ref previewType, lstFileInfo);
						}
					}
				}


				sbRawData.EnsureCapacity(32768);

				String row = "";
				String rowAscii = "";
				int cnt = 0;
				int i = 0;
				// Builds 16-byte rows: a four-digit hex offset, the bytes as hex pairs, then an
				// ASCII column; the row starting at byte 16 begins "0010    ".
				for (int len = secBytes.Length; i < len; i++)
				{
					if (cnt == 0)
					{
						row = (i).ToString("X4") + "    ";
						rowAscii = "";
					}

					row = row + secBytes[i].ToString("X2") + " ";
					// Control bytes below 32 print as '.', and every other byte is cast straight
					// to a char.
					if (secBytes[i] >= 32)
						rowAscii += ((char)secBytes[i]);
					else
						rowAscii += ".";

					if (++cnt > 15)
					{
						sbRawData.Append(row);
						sbRawData.Append("   ");
						sbRawData.Append(rowAscii);
						sbRawData.Append("\r\n");

						cnt = 0;
					}
				}

				sbRawData.Append(row);
				sbRawData.Append("   ");
				sbRawData.Append(rowAscii);
				sbRawData.Append("\r\n");
			}
			catch (Exception ex)
			{
				Functions.AddDebugString("UpdatePreview: " + ex.Message);
			}
			finally
			{
				this.Cursor = Cursors.Default;
			}

			// Exactly one of the four stacked views is made visible, matching the type the format
			// reported.
			if (previewType == DiskDigger.Formats.PreviewType.None)
			{
				panelImgPreview.Visible = false;
				panelSoundPreview.Visible = false;
				rtfPreview.Visible = false;
				txtPreview.Visible = true;
			}
			else if (previewType == DiskDigger.Formats.PreviewType.Rtf)
			{
				panelImgPreview.Visible = false;
				txtPreview.Visible = false;
				panelSoundPreview.Visible = false;
				rtfPreview.Visible = true;

				try
				{
					rtfPreview.Rtf = strDescription;
				}
				catch (Exception e)
				{
					Functions.AddDebugString("Error displaying preview: " + e.Message);
				}
			}
			else if (previewType == DiskDigger.Formats.PreviewType.Sound)
			{
				panelImgPreview.Visible = false;
				txtPreview.Visible = false;
				rtfPreview.Visible = false;
				panelSoundPreview.Visible = true;
			}
			else
			{
				txtPreview.Visible = false;
				panelSoundPreview.Visible = false;
				rtfPreview.Visible = false;
				panelImgPreview.Visible = true;
			}

			// The first image of imageListSpecial stands in whenever no image was produced or
			// assigning it throws, so imgPreview.Image is set before its size is read below.
			if (img != null)
			{
				try
				{
					imgPreview.Image = img;
				}
				catch (Exception e)
				{
					Functions.AddDebugString("Error displaying image: " + e.Message);
					imgPreview.Image = mainForm.imageListSpecial.Images[0];
				}
			}
			else
			{
				imgPreview.Image = mainForm.imageListSpecial.Images[0];
			}

			// Sizing the box to the image and then rerunning the resize logic recomputes the size
			// mode for the new picture.
			imgPreview.Width = imgPreview.Image.Width;
			imgPreview.Height = imgPreview.Image.Height;

			imgPreview_Resize(null, null);

			txtPreview.Text = strDescription;
			txtRawData.Text = sbRawData.ToString();

			GC.Collect();
		}

		/// <summary>
		/// In fit mode an image larger than the box in either dimension is zoomed to fit; a smaller
		/// one is centred at its own size, e.g. 800x600 in a 400x300 box gets Zoom.
		/// </summary>
		private void imgPreview_Resize(object sender, EventArgs e)
		{
			if (imgPreview.Image == null)
				return;

			if (fitImageToWindow)
			{
				if (imgPreview.Image.Width > imgPreview.Width || imgPreview.Image.Height > imgPreview.Height)
					imgPreview.SizeMode = PictureBoxSizeMode.Zoom;
				else
					imgPreview.SizeMode = PictureBoxSizeMode.CenterImage;
			}
		}

		/// <summary>
		/// Turning fit mode off undocks the box and uses AutoSize, so it grows to the image and the
		/// panel's AutoScroll supplies scroll bars; with no image a 10x10 box is used.
		/// </summary>
		private void mnuFitImage_Click(object sender, EventArgs e)
		{
			fitImageToWindow = !fitImageToWindow;
			if (fitImageToWindow)
			{
				imgPreview.Dock = DockStyle.Fill;
				imgPreview.SizeMode = PictureBoxSizeMode.CenterImage;
				imgPreview.Width = panelImgPreview.Width;
				imgPreview.Height = panelImgPreview.Height;
			}
			else
			{
				imgPreview.Dock = DockStyle.None;
				imgPreview.SizeMode = PictureBoxSizeMode.AutoSize;
				if (imgPreview.Image == null)
				{
					imgPreview.Width = 10;
					imgPreview.Height = 10;
				}
			}

			imgPreview_Resize(null, null);
		}

		/// <summary>
		/// Keeps the menu check mark in step with the flag each time the menu opens.
		/// </summary>
		private void contextMenuStrip1_Opening(object sender, CancelEventArgs e)
		{
			mnuFitImage.Checked = fitImageToWindow;
		}

		/// <summary>
		/// Created on the first play and reused afterwards, so the stop button acts on the same
		/// player.
		/// </summary>
		System.Media.SoundPlayer SoundPlayer;

		private void btnPlaySound_Click(object sender, EventArgs e)
		{
			try
			{
				using (MemoryStream ms = new MemoryStream())
				{
					if (currentDeeperResult != null)
					{
						lock (disk)
						{
							string originalExtension = "";
							// The raw-sector path has the format write up to 1048576 bytes of the
							// item into the stream.
							currentDeeperResult.x.myFormat.Save(currentDeeperResult.sector, disk, ms, 1048576, ref originalExtension);
						}
					}
					else if (currentDeepResult != null)
					{
						byte[] secBytes = new byte[disk.bytesPerSector];
						// Repeats UpdatePreview's detection; if no format matches, the stream
						// holds only the first sector, otherwise a larger file is reread up to 1
						// MB.
						partition.GetEntryContents(currentDeepResult, ms, (ulong)partition.disk.bytesPerSector, false, null);
						int numBytesToGet = (currentDeepResult.FileSize < partition.disk.bytesPerSector) ? (int)currentDeepResult.FileSize : partition.disk.bytesPerSector;
						ms.Seek(0, SeekOrigin.Begin);
						ms.Read(secBytes, 0, numBytesToGet);

						FormatBase fmtBase = null;

						foreach (FormatBase f in mainForm.digDeeperFormats)
						{
							FormatExtension fmtExt = f.DetectFormat(secBytes);
							if (fmtExt != null)
							{
								fmtBase = f;
								break;
							}
						}

						if (fmtBase != null)
						{
							if (currentDeepResult.FileSize > ms.Length)
							{
								ms.Seek(0, SeekOrigin.Begin);
								partition.GetEntryContents(currentDeepResult, ms, 1048576, false, null);
							}
						}

					}

					ms.Seek(0, SeekOrigin.Begin);

					if (SoundPlayer == null)
					{
						SoundPlayer = new System.Media.SoundPlayer();
					}

					SoundPlayer.Stream = ms;
					// Load reads the whole stream before Play starts playback in the background,
					// so the sound data is already loaded when the using block ends.
					SoundPlayer.Load();
					SoundPlayer.Play();
				}
			}
			catch (Exception ex)
			{
				Functions.AddDebugString("Error playing sound: " + ex.Message);
			}
		}

		private void btnStopSound_Click(object sender, EventArgs e)
		{
			try
			{
				// Pressing stop before any sound has played does nothing, and errors from Stop are
				// ignored.
				if (SoundPlayer != null)
					SoundPlayer.Stop();
			}
			catch { }

		}
	}
}
