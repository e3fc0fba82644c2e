namespace DiskDigger
{
    partial class DigDeeperSetupForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.lblConfig = new System.Windows.Forms.Label();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.btnSelectAll = new System.Windows.Forms.Button();
            this.btnSelectNone = new System.Windows.Forms.Button();
            this.btnInvert = new System.Windows.Forms.Button();
            this.lstFormats = new DiskDigger.ListViewDblBuf();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.lblWhichTypes = new System.Windows.Forms.Label();
            this.lblWhyLimited = new DiskDigger.FixedLinkLabel();
            this.tabPage2 = new System.Windows.Forms.TabPage();
            this.chkAutoSkipBadSector = new System.Windows.Forms.CheckBox();
            this.lblStartPercent = new System.Windows.Forms.Label();
            this.scrollStartSector = new System.Windows.Forms.HScrollBar();
            this.lblStartPos = new System.Windows.Forms.Label();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.tabControl1.SuspendLayout();
            this.tabPage1.SuspendLayout();
            this.tabPage2.SuspendLayout();
            this.SuspendLayout();
            // 
            // lblConfig
            // 
            this.lblConfig.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.lblConfig.AutoEllipsis = true;
            this.lblConfig.Location = new System.Drawing.Point(12, 9);
            this.lblConfig.Name = "lblConfig";
            this.lblConfig.Size = new System.Drawing.Size(688, 35);
            this.lblConfig.TabIndex = 0;
            this.lblConfig.Text = "Choose from the following configuration options before we begin, then click Next to continue:";
            // 
            // tabControl1
            // 
            this.tabControl1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.tabControl1.Controls.Add(this.tabPage1);
            this.tabControl1.Controls.Add(this.tabPage2);
            this.tabControl1.Location = new System.Drawing.Point(15, 47);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(685, 471);
            this.tabControl1.TabIndex = 1;
            // 
            // tabPage1
            // 
            this.tabPage1.Controls.Add(this.btnSelectAll);
            this.tabPage1.Controls.Add(this.btnSelectNone);
            this.tabPage1.Controls.Add(this.btnInvert);
            this.tabPage1.Controls.Add(this.lstFormats);
            this.tabPage1.Controls.Add(this.lblWhichTypes);
            this.tabPage1.Controls.Add(this.lblWhyLimited);
            this.tabPage1.Location = new System.Drawing.Point(4, 22);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage1.Size = new System.Drawing.Size(677, 445);
            this.tabPage1.TabIndex = 0;
            this.tabPage1.Text = "File types to search";
            this.tabPage1.UseVisualStyleBackColor = true;
            // 
            // btnSelectAll
            // 
            this.btnSelectAll.Location = new System.Drawing.Point(6, 32);
            this.btnSelectAll.Name = "btnSelectAll";
            this.btnSelectAll.Size = new System.Drawing.Size(110, 23);
            this.btnSelectAll.TabIndex = 6;
            this.btnSelectAll.Text = "Select all";
            this.btnSelectAll.UseVisualStyleBackColor = true;
            this.btnSelectAll.Click += new System.EventHandler(this.btnSelectAll_Click);
            // 
            // btnSelectNone
            // 
            this.btnSelectNone.Location = new System.Drawing.Point(122, 32);
            this.btnSelectNone.Name = "btnSelectNone";
            this.btnSelectNone.Size = new System.Drawing.Size(110, 23);
            this.btnSelectNone.TabIndex = 5;
            this.btnSelectNone.Text = "Select none";
            this.btnSelectNone.UseVisualStyleBackColor = true;
            this.btnSelectNone.Click += new System.EventHandler(this.btnSelectNone_Click);
            // 
            // btnInvert
            // 
            this.btnInvert.Location = new System.Drawing.Point(238, 32);
            this.btnInvert.Name = "btnInvert";
            this.btnInvert.Size = new System.Drawing.Size(110, 23);
            this.btnInvert.TabIndex = 3;
            this.btnInvert.Text = "Invert";
            this.btnInvert.UseVisualStyleBackColor = true;
            this.btnInvert.Click += new System.EventHandler(this.btnInvert_Click);
            // 
            // lstFormats
            // 
            this.lstFormats.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.lstFormats.CheckBoxes = true;
            this.lstFormats.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1});
            this.lstFormats.FullRowSelect = true;
            this.lstFormats.HideSelection = false;
            this.lstFormats.Location = new System.Drawing.Point(2, 59);
            this.lstFormats.MultiSelect = false;
            this.lstFormats.Name = "lstFormats";
            this.lstFormats.Size = new System.Drawing.Size(673, 384);
            this.lstFormats.Sorting = System.Windows.Forms.SortOrder.Ascending;
            this.lstFormats.TabIndex = 2;
            this.lstFormats.UseCompatibleStateImageBehavior = false;
            this.lstFormats.View = System.Windows.Forms.View.Details;
            this.lstFormats.ItemChecked += new System.Windows.Forms.ItemCheckedEventHandler(this.lstFormats_ItemChecked);
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "File type";
            this.columnHeader1.Width = 500;
            // 
            // lblWhichTypes
            // 
            this.lblWhichTypes.AutoSize = true;
            this.lblWhichTypes.Location = new System.Drawing.Point(6, 12);
            this.lblWhichTypes.Name = "lblWhichTypes";
            this.lblWhichTypes.Size = new System.Drawing.Size(220, 13);
            this.lblWhichTypes.TabIndex = 0;
            this.lblWhichTypes.Text = "Which file types would you like to search for?";
            // 
            // lblWhyLimited
            // 
            this.lblWhyLimited.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.lblWhyLimited.Cursor = System.Windows.Forms.Cursors.Hand;
            this.lblWhyLimited.ForeColor = System.Drawing.SystemColors.HotTrack;
            this.lblWhyLimited.HoverColor = System.Drawing.Color.Empty;
            this.lblWhyLimited.Location = new System.Drawing.Point(289, 12);
            this.lblWhyLimited.Name = "lblWhyLimited";
            this.lblWhyLimited.RegularColor = System.Drawing.Color.Empty;
            this.lblWhyLimited.Size = new System.Drawing.Size(382, 25);
            this.lblWhyLimited.TabIndex = 4;
            this.lblWhyLimited.Text = "(Why is there a limited number of file types?)";
            this.lblWhyLimited.MouseLeave += new System.EventHandler(this.lblWhyLimited_MouseLeave);
            this.lblWhyLimited.Click += new System.EventHandler(this.lblWhyLimited_Click);
            // 
            // tabPage2
            // 
            this.tabPage2.Controls.Add(this.chkAutoSkipBadSector);
            this.tabPage2.Controls.Add(this.lblStartPercent);
            this.tabPage2.Controls.Add(this.scrollStartSector);
            this.tabPage2.Controls.Add(this.lblStartPos);
            this.tabPage2.Location = new System.Drawing.Point(4, 22);
            this.tabPage2.Name = "tabPage2";
            this.tabPage2.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage2.Size = new System.Drawing.Size(677, 445);
            this.tabPage2.TabIndex = 1;
            this.tabPage2.Text = "Advanced settings";
            this.tabPage2.UseVisualStyleBackColor = true;
            // 
            // chkAutoSkipBadSector
            // 
            this.chkAutoSkipBadSector.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.chkAutoSkipBadSector.Location = new System.Drawing.Point(31, 120);
            this.chkAutoSkipBadSector.Name = "chkAutoSkipBadSector";
            this.chkAutoSkipBadSector.Size = new System.Drawing.Size(600, 23);
            this.chkAutoSkipBadSector.TabIndex = 4;
            this.chkAutoSkipBadSector.Text = "Automatically skip bad sectors";
            this.chkAutoSkipBadSector.UseVisualStyleBackColor = true;
            this.chkAutoSkipBadSector.CheckedChanged += new System.EventHandler(this.chkAutoSkipBadSector_CheckedChanged);
            // 
            // lblStartPercent
            // 
            this.lblStartPercent.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.lblStartPercent.Location = new System.Drawing.Point(31, 86);
            this.lblStartPercent.Name = "lblStartPercent";
            this.lblStartPercent.Size = new System.Drawing.Size(600, 19);
            this.lblStartPercent.TabIndex = 3;
            this.lblStartPercent.Text = "0%";
            this.lblStartPercent.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // scrollStartSector
            // 
            this.scrollStartSector.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.scrollStartSector.LargeChange = 100;
            this.scrollStartSector.Location = new System.Drawing.Point(31, 57);
            this.scrollStartSector.Maximum = 1099;
            this.scrollStartSector.Name = "scrollStartSector";
            this.scrollStartSector.Size = new System.Drawing.Size(600, 28);
            this.scrollStartSector.TabIndex = 2;
            this.scrollStartSector.Scroll += new System.Windows.Forms.ScrollEventHandler(this.scrollStartSector_Scroll);
            // 
            // lblStartPos
            // 
            this.lblStartPos.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.lblStartPos.Location = new System.Drawing.Point(28, 35);
            this.lblStartPos.Name = "lblStartPos";
            this.lblStartPos.Size = new System.Drawing.Size(603, 19);
            this.lblStartPos.TabIndex = 0;
            this.lblStartPos.Text = "Starting position to search from:";
            this.lblStartPos.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // toolTip1
            // 
            this.toolTip1.AutomaticDelay = 100;
            this.toolTip1.AutoPopDelay = 20000;
            this.toolTip1.InitialDelay = 100;
            this.toolTip1.ReshowDelay = 20;
            this.toolTip1.ToolTipIcon = System.Windows.Forms.ToolTipIcon.Info;
            // 
            // DigDeeperSetupForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(712, 530);
            this.Controls.Add(this.tabControl1);
            this.Controls.Add(this.lblConfig);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "DigDeeperSetupForm";
            this.tabControl1.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            this.tabPage1.PerformLayout();
            this.tabPage2.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Label lblConfig;
        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.TabPage tabPage1;
        private System.Windows.Forms.TabPage tabPage2;
        private System.Windows.Forms.Label lblWhichTypes;
        private ListViewDblBuf lstFormats;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.Button btnInvert;
        private System.Windows.Forms.Label lblStartPos;
        private System.Windows.Forms.HScrollBar scrollStartSector;
        private System.Windows.Forms.Label lblStartPercent;
        private FixedLinkLabel lblWhyLimited;
        private System.Windows.Forms.CheckBox chkAutoSkipBadSector;
        private System.Windows.Forms.ToolTip toolTip1;
        private System.Windows.Forms.Button btnSelectAll;
        private System.Windows.Forms.Button btnSelectNone;
    }
}
