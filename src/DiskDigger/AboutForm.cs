using System;
using System.Windows.Forms;
using System.Reflection;
using Microsoft.Win32;
using System.Net;
using System.Threading;
using System.IO;
using System.Collections.Generic;

namespace DiskDigger
{
	public class AboutForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.Label lblAppName;
		private System.Windows.Forms.Label lblVersion;
		private System.Windows.Forms.Label lblCopyright;
		private System.Windows.Forms.Label lblVisit;
		private System.Windows.Forms.Button btnDeleteLicense;
		private System.Windows.Forms.Label lblWrittenBy;
		private System.Windows.Forms.Button btnCheckUpdates;
		private System.Windows.Forms.TextBox textTransCredits;
		private System.Windows.Forms.Label lblTranslations;
		private System.Windows.Forms.Button btnLicenseAgree;
		/// <summary>
		/// Clickable text labels whose Click events are wired in InitializeComponent; the picture
		/// box shares lblURL's handler.
		/// </summary>
		private FixedLinkLabel lblURL;
		private FixedLinkLabel lblDonate;
		private FixedLinkLabel lblURL2;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		public AboutForm()
		{
			// Must run first, because the control fields stay null until InitializeComponent
			// creates them.
			InitializeComponent();

			if (Thread.CurrentThread.CurrentUICulture.TextInfo.IsRightToLeft)
			{
				Functions.FixDialogRTL(this, true);
			}
			Functions.FixDialogFont(this);


			// Provisional title; every branch of the registration block below overwrites it.
			this.Text = "About " + Application.ProductName;
			
			lblAppName.Text = Application.ProductName;
			lblVersion.Text = Application.ProductVersion;

			List<string> translationCredits = new List<string>();
			translationCredits.Add("Pablo Ejemplo (Spanish)"); // first translator!
			translationCredits.Add("Jan Voorbeeld (Dutch)");
			translationCredits.Add("Marco Esempio (Italian)");
			translationCredits.Add("Petar Primer (Macedonian)");
			translationCredits.Add("Arben Shembull (Albanian)");
			translationCredits.Add("Erik Exempel (Swedish)");
			translationCredits.Add("Lars Provsson (Swedish)");
			translationCredits.Add("Klaus Beispiel (German)");
			translationCredits.Add("Janez Zgled (Slovenian)");
			translationCredits.Add("Pierre Exemple (French)");
			translationCredits.Add("Mehmet Örnek (Turkish)");
			translationCredits.Add("João Exemplo (Portuguese)");
			translationCredits.Add("Tomasz Przykład (Polish)");
			translationCredits.Add("Minta Péter (Hungarian)");
			translationCredits.Add("Karel Příklad (Czech)");
			translationCredits.Add("Ali Nemouneh (Farsi)");
			translationCredits.Add("Ola Eksempel (Norwegian)");
			translationCredits.Add("Søren Eksempel (Danish)");
			translationCredits.Add("Johan Proef (Afrikaans)");
			translationCredits.Add("Nikos Paradeigma (Greek)");
			translationCredits.Add("Ravi Udaharan [translator-site.example] (Hindi)");
			translationCredits.Add("Ahmet Deneme (Turkish)");
			translationCredits.Add("Li Lizi (Chinese)");
			translationCredits.Add("Jonas Pavyzdys (Lithuanian)");

			// Builds the credits in random order: each pass picks a random remaining index,
			// appends that entry with a CRLF and removes it, so every entry appears exactly once.
			// For example, with entries A, B and C, picking index 1, then 0, then 0 yields B, A,
			// C.
			string transCred = "";
			while (translationCredits.Count > 0)
			{
				Random rand = new Random();
				int r = rand.Next(translationCredits.Count);
				transCred += translationCredits[r] + "\r\n";
				translationCredits.RemoveAt(r);
			}
			textTransCredits.Text = transCred;

			try
			{
				Object[] objArray = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
				lblCopyright.Text = ((AssemblyCopyrightAttribute)objArray[0]).Copyright;
			}
			catch { }

			// Localized strings are applied only when UseLocalCulture is set, whereas lblVisit is
			// always looked up through Localizer.
			if (Localizer.UseLocalCulture)
			{
				this.Text = Localizer.GetLocalizedUIString("Form1_btnAbout");
				btnOK.Text = Localizer.GetLocalizedUIString("msg_OK");
				lblDonate.Text = Localizer.GetLocalizedUIString("msg_Donate");
				btnDeleteLicense.Text = Localizer.GetLocalizedUIString("msg_DeleteLicense");
				lblWrittenBy.Text = Localizer.GetLocalizedUIString("msg_Writtenby");
				btnCheckUpdates.Text = Localizer.GetLocalizedUIString("msg_CheckUpdates");
				lblTranslations.Text = Localizer.GetLocalizedUIString("msg_Translatedby");
				btnLicenseAgree.Text = Localizer.GetLocalizedUIString("msg_LicenseAgr");
			}

			lblVisit.Text = Localizer.GetLocalizedUIString("msg_visitSite");

			// Runs after localization so its lblDonate text and title take precedence. Registered
			// on Windows, it shows the delete button and the name and email; registered elsewhere,
			// it shows donate text; unregistered, it shows red purchase text and an unregistered
			// title suffix.
			if (EnterSerial.IsRegistered())
			{
				lblDonate.ForeColor = System.Drawing.SystemColors.Highlight;
				if (Functions.IsWindows)
				{
					btnDeleteLicense.Visible = true;
					lblDonate.Text = String.Format(Localizer.GetLocalizedUIString("msg_RegisteredTo"), EnterSerial.RegName, EnterSerial.RegEmail);
					this.Text = Application.ProductName + " - " + String.Format(Localizer.GetLocalizedUIString("msg_RegisteredTo"), EnterSerial.RegName, EnterSerial.RegEmail);
				}
				else
				{
					lblDonate.Text = Localizer.GetLocalizedUIString("Form1_donateLink");
					this.Text = Application.ProductName;
				}
			}
			else
			{
				lblDonate.ForeColor = System.Drawing.Color.Red;
				lblDonate.Text = Localizer.GetLocalizedUIString("msg_UnregisteredBuy");
				this.Text = Application.ProductName + " - " + Localizer.GetLocalizedUIString("msg_Unregistered");
			}
		}

		/// <summary>
		/// Registered users are sent to a web page that differs between Windows and other
		/// platforms; unregistered users go through VerifyRegistered with this form as owner.
		/// </summary>
		private void lblDonate_Click(object sender, EventArgs e)
		{
			if (EnterSerial.IsRegistered())
			{
				if (Functions.IsWindows)
				{
					try
					{
						System.Diagnostics.Process.Start("http://product-site.example");
					}
					catch { }
				}
				else
				{
					try
					{
						System.Diagnostics.Process.Start("http://product-site.example/donate");
					}
					catch { }
				}
			}
			else
				EnterSerial.VerifyRegistered(this);
		}

		/// <summary>
		/// Also handles clicks on the picture box; a failure to launch the browser is ignored.
		/// </summary>
		private void lblURL_Click(object sender, EventArgs e)
		{
			try
			{
				System.Diagnostics.Process.Start("http://product-site.example");
			}
			catch { }
		}

		private void lblURL2_Click(object sender, EventArgs e)
		{
			try
			{
				System.Diagnostics.Process.Start("http://author-site.example");
			}
			catch { }
		}

		private void btnDeleteLicense_Click(object sender, EventArgs e)
		{
			if (MessageBox.Show(this, Localizer.GetLocalizedUIString("msg_DeleteLicenseConfirm"), Application.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
				return;

			try
			{
				string keyName = EnterSerial.RegKey;
				// CreateSubKey opens the key, creating it when absent. If the value is missing,
				// DeleteValue throws and the catch skips the remaining steps.
				RegistryKey key = Registry.CurrentUser.CreateSubKey(keyName);
				key.DeleteValue("key");
				Registry.CurrentUser.DeleteSubKey(keyName);
				key.Close();
			}
			catch { }

			EnterSerial.IsRegistered(); // resets variables
			// The main form is refreshed whether or not the registry deletion succeeded, and the
			// OK result then closes the dialog.
			EnterSerial.mainForm.UpdateRegistration();

			this.DialogResult = DialogResult.OK;
		}

		private void btnCheckUpdates_Click(object sender, EventArgs e)
		{
			try
			{
				Cursor = Cursors.WaitCursor;
				HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create("http://product-site.example/currentversion.txt");
				HttpWebResponse response = (HttpWebResponse)request.GetResponse();
				StreamReader reader = new StreamReader(response.GetResponseStream());
				string latestVersion = reader.ReadToEnd();
				// Compares the whole response body exactly, so any difference, including trailing
				// whitespace, takes the outdated branch.
				if (latestVersion == Application.ProductVersion)
				{
					MessageBox.Show(this, Localizer.GetLocalizedUIString("msg_versionIsCurrent"), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
				}
				else
				{
					if (MessageBox.Show(this, Localizer.GetLocalizedUIString("msg_versionIsOutdated"), Application.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
					{
						try
						{
							System.Diagnostics.Process.Start("http://product-site.example");
						}
						catch { }
					}
				}
			}
			catch (Exception ex)
			{
				// Network or read failures are shown to the user, and the finally block restores
				// the cursor in every case.
				MessageBox.Show(this, ex.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
			finally
			{
				Cursor = Cursors.Default;
			}
		}

		private void btnLicenseAgree_Click(object sender, EventArgs e)
		{
			frmLicenseAgree agree = new frmLicenseAgree();
			// Passes whether the agreement dialog closed with OK.
			EnterSerial.LicenseAgreementAccepted(agree.ShowDialog() == DialogResult.OK);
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

		/// <summary>
		/// Designer layout: btnOK returns OK and is also the CancelButton, so Escape closes the
		/// dialog.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AboutForm));
			this.btnOK = new System.Windows.Forms.Button();
			this.lblAppName = new System.Windows.Forms.Label();
			this.lblVersion = new System.Windows.Forms.Label();
			this.lblCopyright = new System.Windows.Forms.Label();
			this.lblVisit = new System.Windows.Forms.Label();
			this.btnDeleteLicense = new System.Windows.Forms.Button();
			this.lblWrittenBy = new System.Windows.Forms.Label();
			this.btnCheckUpdates = new System.Windows.Forms.Button();
			this.textTransCredits = new System.Windows.Forms.TextBox();
			this.lblTranslations = new System.Windows.Forms.Label();
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.lblURL2 = new FixedLinkLabel();
			this.lblDonate = new FixedLinkLabel();
			this.lblURL = new FixedLinkLabel();
			this.btnLicenseAgree = new System.Windows.Forms.Button();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
			this.SuspendLayout();
			// 
			// btnOK
			// 
			resources.ApplyResources(this.btnOK, "btnOK");
			this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btnOK.Name = "btnOK";
			this.btnOK.UseVisualStyleBackColor = true;
			// 
			// lblAppName
			// 
			resources.ApplyResources(this.lblAppName, "lblAppName");
			this.lblAppName.Name = "lblAppName";
			// 
			// lblVersion
			// 
			resources.ApplyResources(this.lblVersion, "lblVersion");
			this.lblVersion.Name = "lblVersion";
			// 
			// lblCopyright
			// 
			resources.ApplyResources(this.lblCopyright, "lblCopyright");
			this.lblCopyright.Name = "lblCopyright";
			// 
			// lblVisit
			// 
			resources.ApplyResources(this.lblVisit, "lblVisit");
			this.lblVisit.Name = "lblVisit";
			// 
			// btnDeleteLicense
			// 
			resources.ApplyResources(this.btnDeleteLicense, "btnDeleteLicense");
			this.btnDeleteLicense.Name = "btnDeleteLicense";
			this.btnDeleteLicense.UseVisualStyleBackColor = true;
			this.btnDeleteLicense.Click += new System.EventHandler(this.btnDeleteLicense_Click);
			// 
			// lblWrittenBy
			// 
			resources.ApplyResources(this.lblWrittenBy, "lblWrittenBy");
			this.lblWrittenBy.Name = "lblWrittenBy";
			// 
			// btnCheckUpdates
			// 
			resources.ApplyResources(this.btnCheckUpdates, "btnCheckUpdates");
			this.btnCheckUpdates.Name = "btnCheckUpdates";
			this.btnCheckUpdates.UseVisualStyleBackColor = true;
			this.btnCheckUpdates.Click += new System.EventHandler(this.btnCheckUpdates_Click);
			// 
			// textTransCredits
			// 
			resources.ApplyResources(this.textTransCredits, "textTransCredits");
			this.textTransCredits.Name = "textTransCredits";
			this.textTransCredits.ReadOnly = true;
			// 
			// lblTranslations
			// 
			resources.ApplyResources(this.lblTranslations, "lblTranslations");
			this.lblTranslations.Name = "lblTranslations";
			// 
			// pictureBox1
			// 
			this.pictureBox1.Cursor = System.Windows.Forms.Cursors.Hand;
			resources.ApplyResources(this.pictureBox1, "pictureBox1");
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.TabStop = false;
			this.pictureBox1.Click += new System.EventHandler(this.lblURL_Click);
			// 
			// lblURL2
			// 
			resources.ApplyResources(this.lblURL2, "lblURL2");
			this.lblURL2.Cursor = System.Windows.Forms.Cursors.Hand;
			this.lblURL2.ForeColor = System.Drawing.SystemColors.HotTrack;
			this.lblURL2.HoverColor = System.Drawing.Color.Empty;
			this.lblURL2.Name = "lblURL2";
			this.lblURL2.RegularColor = System.Drawing.Color.Empty;
			this.lblURL2.Click += new System.EventHandler(this.lblURL2_Click);
			// 
			// lblDonate
			// 
			resources.ApplyResources(this.lblDonate, "lblDonate");
			this.lblDonate.Cursor = System.Windows.Forms.Cursors.Hand;
			this.lblDonate.ForeColor = System.Drawing.SystemColors.HotTrack;
			this.lblDonate.HoverColor = System.Drawing.Color.Empty;
			this.lblDonate.Name = "lblDonate";
			this.lblDonate.RegularColor = System.Drawing.Color.Empty;
			this.lblDonate.Click += new System.EventHandler(this.lblDonate_Click);
			// 
			// lblURL
			// 
			resources.ApplyResources(this.lblURL, "lblURL");
			this.lblURL.Cursor = System.Windows.Forms.Cursors.Hand;
			this.lblURL.ForeColor = System.Drawing.SystemColors.HotTrack;
			this.lblURL.HoverColor = System.Drawing.Color.Empty;
			this.lblURL.Name = "lblURL";
			this.lblURL.RegularColor = System.Drawing.Color.Empty;
			this.lblURL.Click += new System.EventHandler(this.lblURL_Click);
			// 
			// btnLicenseAgree
			// 
			resources.ApplyResources(this.btnLicenseAgree, "btnLicenseAgree");
			this.btnLicenseAgree.Name = "btnLicenseAgree";
			this.btnLicenseAgree.UseVisualStyleBackColor = true;
			this.btnLicenseAgree.Click += new System.EventHandler(this.btnLicenseAgree_Click);
			// 
			// AboutForm
			// 
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.btnOK;
			this.Controls.Add(this.btnLicenseAgree);
			this.Controls.Add(this.lblWrittenBy);
			this.Controls.Add(this.lblVersion);
			this.Controls.Add(this.lblTranslations);
			this.Controls.Add(this.textTransCredits);
			this.Controls.Add(this.btnCheckUpdates);
			this.Controls.Add(this.lblURL2);
			this.Controls.Add(this.btnDeleteLicense);
			this.Controls.Add(this.lblVisit);
			this.Controls.Add(this.lblURL);
			this.Controls.Add(this.lblCopyright);
			this.Controls.Add(this.lblAppName);
			this.Controls.Add(this.pictureBox1);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.lblDonate);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "AboutForm";
			this.ShowInTaskbar = false;
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
