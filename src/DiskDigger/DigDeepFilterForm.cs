/*
 * Shows the fields of a DigDeepFilter in a fixed dialog and writes them back into that same object
 * when OK succeeds. The constructor copies the filter into the controls, one shared CheckedChanged
 * handler keeps each text box enabled only while its checkbox is ticked, and the OK handler writes
 * every control back and closes the dialog. The Enter key reaches that same OK path through
 * KeyPreview.
 */
namespace DiskDigger
{
	using System;
	using System.Drawing;
	using System.Windows.Forms;

	/// <summary>
	///   Implements a form for allowing a user to enter search filter
	///   parameters.
	/// </summary>
	public class DigDeepFilterForm : Form {
		/// <summary>
		///   Required design var.
		/// </summary>
		private System.ComponentModel.IContainer components;
		

		private System.Windows.Forms.Button btnCancel;
		private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.CheckBox chkNameContains;
		private System.Windows.Forms.TextBox txtNameContains;
		private System.Windows.Forms.CheckBox chkMinSize;
		private System.Windows.Forms.TextBox txtMinSize;
		private System.Windows.Forms.CheckBox chkMaxSize;
		private System.Windows.Forms.TextBox txtMaxSize;
		private System.Windows.Forms.CheckBox chkCaseSens;
		private System.Windows.Forms.Label lblBytes1;
		private System.Windows.Forms.Label lblBytes2;
		private System.Windows.Forms.CheckBox chkPathCaseSens;
		private System.Windows.Forms.TextBox txtPathNameContains;
		private System.Windows.Forms.CheckBox chkPathNameContains;
		/// <summary>
		/// The caller's filter, kept by reference; btnOK_Click changes its fields in place rather
		/// than building a copy.
		/// </summary>
		private DigDeepFilter theFilter;

		/// <summary>
		///   Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing) {
				if (components != null) {
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		/// <summary>
		///   Required method for Designer support - do not modify
		///   the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DigDeepFilterForm));
			this.btnCancel = new System.Windows.Forms.Button();
			this.btnOK = new System.Windows.Forms.Button();
			this.chkNameContains = new System.Windows.Forms.CheckBox();
			this.txtNameContains = new System.Windows.Forms.TextBox();
			this.chkMinSize = new System.Windows.Forms.CheckBox();
			this.txtMinSize = new System.Windows.Forms.TextBox();
			this.chkMaxSize = new System.Windows.Forms.CheckBox();
			this.txtMaxSize = new System.Windows.Forms.TextBox();
			this.chkCaseSens = new System.Windows.Forms.CheckBox();
			this.lblBytes1 = new System.Windows.Forms.Label();
			this.lblBytes2 = new System.Windows.Forms.Label();
			this.chkPathCaseSens = new System.Windows.Forms.CheckBox();
			this.txtPathNameContains = new System.Windows.Forms.TextBox();
			this.chkPathNameContains = new System.Windows.Forms.CheckBox();
			this.SuspendLayout();
			// 
			// btnCancel
			// 
			resources.ApplyResources(this.btnCancel, "btnCancel");
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.UseVisualStyleBackColor = true;
			// 
			// btnOK
			// 
			resources.ApplyResources(this.btnOK, "btnOK");
			this.btnOK.Name = "btnOK";
			this.btnOK.UseVisualStyleBackColor = true;
			this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
			// 
			// chkNameContains
			// 
			resources.ApplyResources(this.chkNameContains, "chkNameContains");
			this.chkNameContains.Name = "chkNameContains";
			this.chkNameContains.UseVisualStyleBackColor = true;
			this.chkNameContains.CheckedChanged += new System.EventHandler(this.chkNameContains_CheckedChanged);
			// 
			// txtNameContains
			// 
			resources.ApplyResources(this.txtNameContains, "txtNameContains");
			this.txtNameContains.Name = "txtNameContains";
			// 
			// chkMinSize
			// 
			resources.ApplyResources(this.chkMinSize, "chkMinSize");
			this.chkMinSize.Name = "chkMinSize";
			this.chkMinSize.UseVisualStyleBackColor = true;
			this.chkMinSize.CheckedChanged += new System.EventHandler(this.chkNameContains_CheckedChanged);
			// 
			// txtMinSize
			// 
			resources.ApplyResources(this.txtMinSize, "txtMinSize");
			this.txtMinSize.Name = "txtMinSize";
			// 
			// chkMaxSize
			// 
			resources.ApplyResources(this.chkMaxSize, "chkMaxSize");
			this.chkMaxSize.Name = "chkMaxSize";
			this.chkMaxSize.UseVisualStyleBackColor = true;
			this.chkMaxSize.CheckedChanged += new System.EventHandler(this.chkNameContains_CheckedChanged);
			// 
			// txtMaxSize
			// 
			resources.ApplyResources(this.txtMaxSize, "txtMaxSize");
			this.txtMaxSize.Name = "txtMaxSize";
			// 
			// chkCaseSens
			// 
			resources.ApplyResources(this.chkCaseSens, "chkCaseSens");
			this.chkCaseSens.Name = "chkCaseSens";
			this.chkCaseSens.UseVisualStyleBackColor = true;
			// 
			// lblBytes1
			// 
			resources.ApplyResources(this.lblBytes1, "lblBytes1");
			this.lblBytes1.Name = "lblBytes1";
			// 
			// lblBytes2
			// 
			resources.ApplyResources(this.lblBytes2, "lblBytes2");
			this.lblBytes2.Name = "lblBytes2";
			// 
			// chkPathCaseSens
			// 
			resources.ApplyResources(this.chkPathCaseSens, "chkPathCaseSens");
			this.chkPathCaseSens.Name = "chkPathCaseSens";
			this.chkPathCaseSens.UseVisualStyleBackColor = true;
			// 
			// txtPathNameContains
			// 
			resources.ApplyResources(this.txtPathNameContains, "txtPathNameContains");
			this.txtPathNameContains.Name = "txtPathNameContains";
			// 
			// chkPathNameContains
			// 
			resources.ApplyResources(this.chkPathNameContains, "chkPathNameContains");
			this.chkPathNameContains.Name = "chkPathNameContains";
			this.chkPathNameContains.UseVisualStyleBackColor = true;
			this.chkPathNameContains.CheckedChanged += new System.EventHandler(this.chkNameContains_CheckedChanged);
			// 
			// DigDeepFilterForm
			// 
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.btnCancel;
			this.Controls.Add(this.chkPathCaseSens);
			this.Controls.Add(this.txtPathNameContains);
			this.Controls.Add(this.chkPathNameContains);
			this.Controls.Add(this.lblBytes2);
			this.Controls.Add(this.lblBytes1);
			this.Controls.Add(this.chkCaseSens);
			this.Controls.Add(this.txtMaxSize);
			this.Controls.Add(this.chkMaxSize);
			this.Controls.Add(this.txtMinSize);
			this.Controls.Add(this.chkMinSize);
			this.Controls.Add(this.txtNameContains);
			this.Controls.Add(this.chkNameContains);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.btnCancel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.KeyPreview = true;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "DigDeepFilterForm";
			this.ShowInTaskbar = false;
			this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.DigDeepFilterForm_KeyDown);
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		/// <summary>
		///   Construct a new instance of the
		///   <see cref="DigDeepFilterForm" /> class.
		/// </summary>
		///
		/// <param name="filter">The filter.</param>
		public DigDeepFilterForm(DigDeepFilter filter)
		{
			InitializeComponent();
			Functions.FixDialogFont(this);
			if (System.Threading.Thread.CurrentThread.CurrentUICulture.TextInfo.IsRightToLeft) {
				Functions.FixDialogRTL(this, true);
			}

			// Replaces texts only when the localizer asks for it; otherwise the texts from the
			// form resources stay.
			if (Localizer.UseLocalCulture) {
				this.Text = Localizer.GetLocalizedUIString("msg_FilterFiles");
				btnOK.Text = Localizer.GetLocalizedUIString("msg_OK");
				btnCancel.Text = Localizer.GetLocalizedUIString("msg_Cancel");
				chkNameContains.Text = Localizer.GetLocalizedUIString("filter_NameContains");
				chkCaseSens.Text = Localizer.GetLocalizedUIString("filter_CaseSens");
				chkMinSize.Text = Localizer.GetLocalizedUIString("filter_MinSize");
				chkMaxSize.Text = Localizer.GetLocalizedUIString("filter_MaxSize");
				lblBytes1.Text = lblBytes2.Text = Localizer.GetLocalizedUIString("msg_Bytes");
			}

			theFilter = filter;

			// display the stored properties in the dialog
			txtNameContains.Text = theFilter.nameContains;
			// Chained assignment: the enable flag sets both the checkbox and whether its text box
			// is editable.
			chkNameContains.Checked = txtNameContains.Enabled = theFilter.nameContainsEnable;
			chkCaseSens.Checked = theFilter.nameContainsCase;

			txtPathNameContains.Text = theFilter.pathContains;
			chkPathNameContains.Checked = txtPathNameContains.Enabled = theFilter.pathContainsEnable;
			chkPathCaseSens.Checked = theFilter.pathContainsCase;

			// Stored as long text so btnOK_Click can parse it back with Convert.ToInt64.
			txtMinSize.Text = theFilter.minFileSize.ToString();
			chkMinSize.Checked = txtMinSize.Enabled = theFilter.minSizeEnable;

			txtMaxSize.Text = theFilter.maxFileSize.ToString();
			chkMaxSize.Checked = txtMaxSize.Enabled = theFilter.maxSizeEnable;
		}

		/// <summary>
		/// Wired to all four checkboxes; it recomputes every pair regardless of sender, so one
		/// handler stays correct for any box.
		/// </summary>
		private void chkNameContains_CheckedChanged(object sender, System.EventArgs e)
		{
			txtNameContains.Enabled = chkCaseSens.Enabled = chkNameContains.Checked;
			txtPathNameContains.Enabled = chkPathCaseSens.Enabled = chkPathNameContains.Checked;

			txtMinSize.Enabled = lblBytes1.Enabled = chkMinSize.Checked;
			txtMaxSize.Enabled = lblBytes2.Enabled = chkMaxSize.Checked;
		}

		private void btnOK_Click(object sender, System.EventArgs e)
		{
			try {
				// filter string
				this.theFilter.nameContainsEnable = (this.chkNameContains.Checked);
				this.theFilter.nameContains = this.txtNameContains.Text;
				this.theFilter.nameContainsCase = this.chkCaseSens.Checked;

				// path string
				this.theFilter.pathContainsEnable = (this.chkPathNameContains.Checked);
				this.theFilter.pathContains = this.txtPathNameContains.Text;
				this.theFilter.pathContainsCase = (this.chkPathCaseSens.Checked);

				// min size
				this.theFilter.minSizeEnable = (this.chkMinSize.Checked);
				// Parsing runs even when the checkbox is unticked. So text such as "abc" or "" in
				// a disabled size box throws, and OK is refused. Fields assigned before the throw
				// keep their new values.
				this.theFilter.minFileSize = Convert.ToInt64(this.txtMinSize.Text);

				// max size
				this.theFilter.maxSizeEnable = (this.chkMaxSize.Checked);
				this.theFilter.maxFileSize = Convert.ToInt64(this.txtMaxSize.Text);

				// btnOK has no DialogResult of its own, so the modal dialog closes only here,
				// after every conversion succeeded.
				DialogResult = DialogResult.OK;
			} catch (Exception ex) {
				// Reports the parse error and leaves the dialog open for correction.
				MessageBox.Show(this, ex.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
		}

		private void DigDeepFilterForm_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Return) {
				// The handler never reads its arguments, so passing nulls is harmless.
				btnOK_Click(null, null);
			}
		}

	}
}
