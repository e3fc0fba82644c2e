/*
 * Asks the user for a byte count when a recovered file's size cannot be determined. Pressing OK or
 * Enter parses the text box into ByteAmount and closes the dialog with DialogResult.OK. Bad input
 * shows the parse error and keeps the dialog open, while Cancel closes it through its preset
 * DialogResult. Callers read ByteAmount and chkDoNotAsk after the dialog returns.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;

namespace DiskDigger
{
    public class DigDeeperFileSizeForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Set only on a successful parse, so after Cancel or a failed parse it keeps its previous
        /// value, which is 0 for a new form.
        /// </summary>
        public long ByteAmount;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label lblDescription;
        private System.Windows.Forms.Label lblBytes;
        private System.Windows.Forms.Button btnOk;
        public System.Windows.Forms.TextBox txtBytes;
        public System.Windows.Forms.CheckBox chkDoNotAsk;
        private System.Windows.Forms.Button btnCancel;

        public DigDeeperFileSizeForm()
        {
            this.InitializeComponent();
            Functions.FixDialogFont(this);
            if (Thread.CurrentThread.CurrentUICulture.TextInfo.IsRightToLeft)
                Functions.FixDialogRTL(this, true);
            // The title, buttons, unit label and checkbox keep their designer texts unless the
            // local culture is in use, but the description below is always taken from the
            // localizer.
            if (Localizer.UseLocalCulture)
            {
                this.Text = Localizer.GetLocalizedUIString("msg_UnknownFileSize");
                btnOk.Text = Localizer.GetLocalizedUIString("msg_OK");
                btnCancel.Text = Localizer.GetLocalizedUIString("msg_Cancel");
                lblBytes.Text = Localizer.GetLocalizedUIString("msg_Bytes");
                chkDoNotAsk.Text = Localizer.GetLocalizedUIString("msg_NoAskAgain");
            }
            lblDescription.Text = Localizer.GetLocalizedUIString("msg_UnknownSizeDesc");
            txtBytes.Focus();
        }

        private void DigDeeperFileSizeForm_Paint(object sender, System.Windows.Forms.PaintEventArgs e)
        {
            // Draws the question icon at 16,16, in the left margin that the description label
            // leaves free by starting at x=63.
            e.Graphics.DrawIcon(SystemIcons.Question, 16, 16);
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            try
            {
                // Convert.ToInt64 throws for empty, non-numeric or out-of-range text: "4096" gives
                // 4096, while "4 KB" or "" lands in the catch.
                ByteAmount = Convert.ToInt64(txtBytes.Text);
                this.DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                // DialogResult stays unset here, so the modal dialog remains open for another try.
                return;
            }
        }

        private void DigDeeperFileSizeForm_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            // KeyPreview lets the form see Enter before the text box does, and the OK handler
            // ignores its arguments, so passing nulls works.
            if (e.KeyCode == Keys.Return)
                btnOk_Click(null, null);
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblDescription = new System.Windows.Forms.Label();
            this.txtBytes = new System.Windows.Forms.TextBox();
            this.lblBytes = new System.Windows.Forms.Label();
            this.btnOk = new System.Windows.Forms.Button();
            this.chkDoNotAsk = new System.Windows.Forms.CheckBox();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblDescription
            // 
            this.lblDescription.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Bottom)
                        | AnchorStyles.Left)
                        | AnchorStyles.Right)
                        );
            this.lblDescription.Location = new System.Drawing.Point(63, 19);
            this.lblDescription.Name = "lblDescription";
            this.lblDescription.Size = new System.Drawing.Size(303, 56);
            this.lblDescription.TabIndex = 0;
            // 
            // txtBytes
            // 
            this.txtBytes.Location = new System.Drawing.Point(66, 78);
            this.txtBytes.Name = "txtBytes";
            this.txtBytes.Size = new System.Drawing.Size(136, 20);
            this.txtBytes.TabIndex = 1;
            // 
            // lblBytes
            // 
            this.lblBytes.AutoSize = true;
            this.lblBytes.Location = new System.Drawing.Point(208, 81);
            this.lblBytes.Name = "lblBytes";
            this.lblBytes.Size = new System.Drawing.Size(32, 13);
            this.lblBytes.TabIndex = 2;
            this.lblBytes.Text = "bytes";
            // 
            // btnOk
            // 
            this.btnOk.Anchor = (AnchorStyles)(AnchorStyles.Bottom | AnchorStyles.Right);
            this.btnOk.Location = new System.Drawing.Point(160, 111);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(100, 25);
            this.btnOk.TabIndex = 3;
            this.btnOk.Text = "&OK";
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
            // 
            // chkDoNotAsk
            // 
            this.chkDoNotAsk.Anchor = (AnchorStyles)(AnchorStyles.Bottom | AnchorStyles.Left);
            this.chkDoNotAsk.AutoSize = true;
            this.chkDoNotAsk.Location = new System.Drawing.Point(12, 119);
            this.chkDoNotAsk.Name = "chkDoNotAsk";
            this.chkDoNotAsk.Size = new System.Drawing.Size(107, 17);
            this.chkDoNotAsk.TabIndex = 4;
            this.chkDoNotAsk.Text = "Do not ask again";
            this.chkDoNotAsk.UseVisualStyleBackColor = true;
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = (AnchorStyles)(AnchorStyles.Bottom | AnchorStyles.Right);
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(266, 111);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(100, 25);
            this.btnCancel.TabIndex = 5;
            this.btnCancel.Text = "&Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // DigDeeperFileSizeForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(378, 148);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.chkDoNotAsk);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.lblBytes);
            this.Controls.Add(this.txtBytes);
            this.Controls.Add(this.lblDescription);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.KeyPreview = true;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DigDeeperFileSizeForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Unknown file size";
            this.Paint += new System.Windows.Forms.PaintEventHandler(this.DigDeeperFileSizeForm_Paint);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.DigDeeperFileSizeForm_KeyDown);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
