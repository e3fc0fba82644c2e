/*
 * Builds the embedded setup page for a deep scan: a checkable list of every file extension the
 * parent form's format handlers expose, grouped by format type, plus a start-position slider and a
 * bad-sector option. The form keeps no settings of its own. Each control writes straight back into
 * objects the parent owns: a check flips that FormatExtension's include flag, the slider rewrites
 * the parent's DigDeeperSettings.StartSector, and the checkbox sets the parent's
 * AutoSkipBadSectors. The parent's format list, image list, current disk and settings must exist
 * before the constructor runs, since it reads all of them.
 */
using System;
using System.Windows.Forms;
using System.Resources;
using DiskDigger.Formats;
using System.Drawing;

namespace DiskDigger
{
    public partial class DigDeeperSetupForm : Form
    {
        static string[] trademarks = new string[] { "Adobe", "Microsoft", "RED", "Photoshop", "AutoCAD", "Autodesk", "Kodak", "Sony", "Nikon", "Google", "Pentax", "CorelDRAW", "Canon" };
        Form1 parentForm;

        public DigDeeperSetupForm(Form1 parent)
        {
            InitializeComponent();

            // Not top-level, so the parent can host it as a child control; it starts hidden and
            // the parent decides when to show it.
            this.TopLevel = false;
            this.parentForm = parent;
            this.Visible = false;

            if (System.Threading.Thread.CurrentThread.CurrentUICulture.TextInfo.IsRightToLeft)
                Functions.FixDialogRTL(this, true);
            Functions.FixDialogFont(this);
            Functions.FixWindowTheme(lstFormats);

            if (Localizer.UseLocalCulture)
            {
                this.lblConfig.Text = Localizer.GetLocalizedUIString("SelectTypes_config");
                this.lblStartPos.Text = Localizer.GetLocalizedUIString("SelectTypes_startPosition");
                this.lblWhichTypes.Text = Localizer.GetLocalizedUIString("SelectTypes_whichToLook");
                this.lblWhyLimited.Text = Localizer.GetLocalizedUIString("SelectTypes_whyLimited");
                this.btnInvert.Text = Localizer.GetLocalizedUIString("SelectTypes_invert");
                this.btnSelectAll.Text = Localizer.GetLocalizedUIString("SelectTypes_selectAll");
                this.btnSelectNone.Text = Localizer.GetLocalizedUIString("SelectTypes_selectNone");
                this.tabPage1.Text = Localizer.GetLocalizedUIString("SelectTypes_whatTypes");
                this.tabPage2.Text = Localizer.GetLocalizedUIString("SelectDrive_advanced");
                this.lstFormats.Columns[0].Text = Localizer.GetLocalizedUIString("SelectTypes_type");
                this.chkAutoSkipBadSector.Text = Localizer.GetLocalizedUIString("SelectTypes_skipBadSectors");
            }

            // Adds one group per FormatType value 0–4 in enum order, so a group's index equals the
            // enum's integer value; the lookup by (int)ext.type below depends on that.
            for (int i = 0; i < 5; i++)
            {
                lstFormats.Groups.Add(((FormatType)i).ToString(), Localizer.GetLocalizedEnumString("FormatType", (FormatType)i));
            }


            lstFormats.SmallImageList = parentForm.imageListFormats;
            // One row per extension, not per format: a handler with two extensions gives two rows,
            // each tagged with its own FormatExtension so the check handler can update it.
            foreach (FormatBase format in parentForm.digDeeperFormats)
            {
                foreach (FormatExtension ext in format.Extensions)
                {
                    ListViewItem lvi = new ListViewItem();
                    lvi.Group = lstFormats.Groups[(int)ext.type];
                    lvi.Text = ext.ext + " - " + AddTrademark(ext.description);
                    // The initial check state mirrors the current include flag, so reopening the
                    // page shows earlier choices.
                    lvi.Checked = ext.include;
                    lvi.Tag = ext;
                    lvi.ImageKey = ext.ImageKey;
                    lstFormats.Items.Add(lvi);
                }
            }
            lstFormats.SetGroupState(ListViewGroupState.Collapsible);
            
            // Maps the saved start sector onto a 0–1000 scale; Maximum 1099 minus LargeChange 100
            // plus 1 makes 1000 the highest value the user can reach.
            this.scrollStartSector.Value = (int)((parentForm.digDeeperSettings.StartSector * 1000) / parentForm.currentDisk.totalSectors);
            // Calling the handler directly refreshes the label and also snaps StartSector to the
            // slider's resolution: with 2,000,000 total sectors, a saved 12,345 gives value 6,
            // which is written back as 12,000.
            this.scrollStartSector_Scroll(null, null);

            this.chkAutoSkipBadSector.Checked = parentForm.AutoSkipBadSectors;

        }

        /// <summary>
        /// Stores the new state in the tagged FormatExtension shared with the parent's format list;
        /// the three bulk buttons also go through here, because each Checked assignment raises
        /// ItemChecked.
        /// </summary>
        private void lstFormats_ItemChecked(object sender, ItemCheckedEventArgs e)
        {
            ((FormatExtension)e.Item.Tag).include = e.Item.Checked;
        }

        private void btnInvert_Click(object sender, EventArgs e)
        {
            for(int i = 0; i < lstFormats.Items.Count; i++)
                lstFormats.Items[i].Checked = !lstFormats.Items[i].Checked;
        }

        private void btnSelectAll_Click(object sender, EventArgs e)
        {
            for (int i = 0; i < lstFormats.Items.Count; i++)
                lstFormats.Items[i].Checked = true;
        }

        private void btnSelectNone_Click(object sender, EventArgs e)
        {
            for (int i = 0; i < lstFormats.Items.Count; i++)
                lstFormats.Items[i].Checked = false;
        }

        private void scrollStartSector_Scroll(object sender, ScrollEventArgs e)
        {
            // Inverse of the constructor's mapping: value 500 on 2,000,000 sectors gives sector
            // 1,000,000, shown as 50%; the percentage is computed in floating point with up to two
            // decimals.
            parentForm.digDeeperSettings.StartSector = (scrollStartSector.Value * parentForm.currentDisk.totalSectors) / 1000;
            this.lblStartPercent.Text = String.Format(Localizer.GetLocalizedUIString("msg_sectorNum"), parentForm.digDeeperSettings.StartSector.ToString()) + " (" + ((parentForm.digDeeperSettings.StartSector*100.0) / parentForm.currentDisk.totalSectors).ToString("0.##") + "%)";
        }

        public static string AddTrademark(string str)
        {
            return str;
        }

        private void lblWhyLimited_Click(object sender, EventArgs e)
        {
            // Places the tip 4 pixels right of and below the cursor, in the label's coordinates,
            // and keeps it up for 60 seconds unless the mouse leaves.
            System.Drawing.Point p = this.lblWhyLimited.PointToClient(Cursor.Position);
            p.X += 4;
            p.Y += 4;
            toolTip1.Show(Localizer.GetLocalizedUIString("help_WhyLimited"), lblWhyLimited, p, 60000);

        }

        private void lblWhyLimited_MouseLeave(object sender, EventArgs e)
        {
            this.toolTip1.Hide(lblWhyLimited);
            this.toolTip1.RemoveAll();
        }

        private void chkAutoSkipBadSector_CheckedChanged(object sender, EventArgs e)
        {
            parentForm.AutoSkipBadSectors = chkAutoSkipBadSector.Checked;
        }
    }

    /// <summary>
    /// Holds the deep-scan start sector; the setup form rewrites it when it is built and whenever
    /// the slider moves.
    /// </summary>
    public class DigDeeperSettings
    {
        public long StartSector;

        public DigDeeperSettings()
        {
        }
    }
}
