/*
 * Saves the user's selected scan results into a chosen directory on a worker thread while this
 * small dialog shows progress. A one-millisecond timer fires once and starts one of two save
 * loops, chosen by whether a deep result list was supplied. Each loop copies the selected items on
 * the UI thread, then for each item runs a registration check, updates the label and bar through
 * Invoke, and writes a new file. When the loop ends, breaks or fails, the worker sets DialogResult
 * to OK, which closes the dialog; closing it by any route aborts the thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using System.IO;

namespace DiskDigger
{
    public class SaveProgressForm : Form
    {
        Form1 parentForm;
        Thread saveThread;
        string directoryStr;

        /// <summary>
        /// Only one of these two lists is expected to be set; the timer tick picks the save loop by
        /// testing deepResultList for null, and row i of listView must match item i of whichever
        /// list is set.
        /// </summary>
        List<DigDeeperSearchResult> deeperResultList;
        List<RecoverableEntry> deepResultList;
        PartitionBase partition;

        /// <summary>
        /// SaveDigDeeper locks this reader around each Save, so other code that locks the same
        /// object never reads from it at the same time.
        /// </summary>
        DiskReader disk;
        ListView listView;

        private IContainer components;
        private ProgressBar pbProgress;
        private Button btnCancel;
        private Label lblProgress;
        private System.Windows.Forms.Timer timerFirstRun;

        /// <summary>
        /// Only stores references; nothing is saved until the timer tick starts the worker thread.
        /// </summary>
        public SaveProgressForm(Form1 parentForm, string dirStr, List<RecoverableEntry> deepList, PartitionBase myPart, List<DigDeeperSearchResult> deeperList, DiskReader myDisk, ListView lView)
        {
            InitializeComponent();
            Functions.FixDialogFont(this);
            if (Thread.CurrentThread.CurrentUICulture.TextInfo.IsRightToLeft)
                Functions.FixDialogRTL(this, true);

            this.parentForm = parentForm;
            directoryStr = dirStr;
            deepResultList = deepList;
            deeperResultList = deeperList;
            listView = lView;
            partition = myPart;
            disk = myDisk;

            if (Localizer.UseLocalCulture)
            {
                Text = Localizer.GetLocalizedUIString("msg_SaveProgress");
                btnCancel.Text = Localizer.GetLocalizedUIString("msg_Cancel");
            }
        }

        /// <summary>
        /// Files are named from the directory string by plain concatenation, so directoryStr must
        /// already end with a path separator.
        /// </summary>
        public void SaveDigDeeper()
        {
            Functions.AddDebugString("Saving (deeper)...");
            try
            {
                List<DigDeeperSearchResult> saveList = new List<DigDeeperSearchResult>();
                // The selection is read on the UI thread, and this assumes listView has at least
                // as many rows as deeperResultList.
                Invoke((MethodInvoker)delegate()
                {
                    for (int i = 0; i < deeperResultList.Count; i++)
                        if (listView.Items[i].Selected)
                            saveList.Add(deeperResultList[i]);
                });

                DigDeeperSearchResult sr = null;
                // Byte count written for formats that do not know their file size; the user can
                // change it, and ticking the do-not-ask box makes later unknown-size items reuse
                // the last value.
                long saveByteAmount = 5000000;
                bool askSaveAmount = true;

                // Set to 1 after a passed check and decremented at the end of the iteration, so it
                // is 0 again and the check runs before every item; a failed check breaks out,
                // skipping the remaining items.
                int regOffset = 0;

                MethodInvoker updateDialogAction = null, updateSector = null;
                for (int i = 0; i < saveList.Count; i++)
                {
                    if (regOffset == 0)
                    {
                        bool registerResult = true;
                        Invoke((MethodInvoker)delegate()
                        {
                            if (EnterSerial.AreWeRegistered == 0)
                                registerResult = EnterSerial.VerifyRegistered(parentForm);
                        });
                        if (!registerResult)
                            break;
                        else
                            regOffset = 1;
                    }

                    sr = saveList[i];
                    //ask for file size if we don't know it
                    if (sr.x.KnowFileSize == false && askSaveAmount)
                    {
                        // Built once and reused; because Invoke blocks until the dialog closes,
                        // the worker sees the updated saveByteAmount and askSaveAmount before
                        // calling Save, and a cancelled dialog leaves both unchanged.
                        if (updateDialogAction == null)
                            updateDialogAction = delegate()
                            {
                                DigDeeperFileSizeForm dlg = new DigDeeperFileSizeForm();
                                dlg.txtBytes.Text = saveByteAmount.ToString();

                                if (dlg.ShowDialog() == DialogResult.OK)
                                {
                                    saveByteAmount = dlg.ByteAmount;
                                    askSaveAmount = !dlg.chkDoNotAsk.Checked;
                                }
                            };
                        Invoke(updateDialogAction);
                    }
                    // Built once, but it captures the variables sr and i themselves, so every call
                    // shows the current item; with 8 items, i = 3 gives 3 * 100 / 8 = 37, and the
                    // last item shows 87.
                    if (updateSector == null)
                        updateSector = delegate()
                        {
                            lblProgress.Text = String.Format(Localizer.GetLocalizedUIString("msg_SaveDeeperProgress"),
                                sr.x.ext, sr.sector.ToString());
                            pbProgress.Value = i * 100 / saveList.Count;
                            Application.DoEvents();
                        };
                    Invoke(updateSector);

                    string knownNameResult = "";
                    // For example sector 2048 with extension "JPG" gives "sector2048.jpg";
                    // FileMode.Create below overwrites a file already bearing that name.
                    string filename = directoryStr + "sector" + sr.sector.ToString() + "." + sr.x.ext.ToLower();
                    
                    Functions.AddDebugString("Saving " + filename);

                    using (FileStream stream = new FileStream(filename, FileMode.Create))
                    {
                        Functions.AddDebugString("Writing data...");
                        lock (disk)
                        {
                            // Save may fill knownNameResult with a name, which triggers the rename
                            // below.
                            sr.x.myFormat.Save(sr.sector, disk, stream, saveByteAmount, ref knownNameResult);
                        }
                    }

                    //rename if possible
                    if (knownNameResult != "")
                    {
                        try
                        {
                            // Only the file-name part is kept; if "name.ext" is taken, "name
                            // (2).ext", then "name (3).ext" and so on are tried, and any failure
                            // leaves the sector-named file in place.
                            string knownName = Path.GetFileName(knownNameResult);
                            string renameTo = directoryStr + knownName + "." + sr.x.ext.ToLower();

                            int addIndex = 1;
                            while (System.IO.File.Exists(renameTo))
                            {
                                addIndex++;
                                renameTo = directoryStr + knownName + " (" + addIndex.ToString() + ")." + sr.x.ext.ToLower();
                            }

                            File.Move(filename, renameTo);
                        }
                        catch { }
                    }

                    regOffset--;
                }
            }
            catch (ThreadAbortException)
            {
                return;
            }
            catch (Exception ex)
            {
                // Any other error ends the whole loop after one message; files written before it
                // stay on disk.
                Functions.AddDebugString("Error while saving file: " + ex.Message);
                Invoke((MethodInvoker)(() => { MessageBox.Show(this, ex.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning); } ));
            }

            // Setting DialogResult on the modal form closes it, after success, a failed
            // registration check or an error alike.
            Invoke((MethodInvoker)(() => { DialogResult = DialogResult.OK; } ));
        }

        /// <summary>
        /// Same flow as SaveDigDeeper, but each entry's contents come from the partition and are
        /// written under the entry's own file name, with no lock on the disk reader.
        /// </summary>
        public void SaveDigDeep()
        {
            Functions.AddDebugString("Saving (deep)...");

            try
            {
                List<RecoverableEntry> saveList = new List<RecoverableEntry>();
                Invoke((MethodInvoker)delegate()
                {
                    for (int i = 0; i < deepResultList.Count; i++)
                        if (listView.Items[i].Selected)
                            saveList.Add(deepResultList[i]);
                });

                int regOffset = 0;

                for (int i = 0; i < saveList.Count; i++)
                {
                    RecoverableEntry entry = saveList[i];

                    if (regOffset == 0)
                    {
                        bool registerResult = true;
                        Invoke((MethodInvoker)delegate()
                        {
                            if (EnterSerial.AreWeRegistered == 0)
                                registerResult = EnterSerial.VerifyRegistered(parentForm);
                        });
                        if (!registerResult)
                            break;
                        else
                            regOffset = 1;
                    }

                    Invoke((MethodInvoker)(delegate()
                    {
                        lblProgress.Text = String.Format(Localizer.GetLocalizedUIString("msg_SaveDeepProgress"), entry.FileName);
                        pbProgress.Value = i * 100 / saveList.Count;
                        Application.DoEvents();
                    }));

                    Functions.AddDebugString("Creating file " + entry.FileName);

                    string filename = directoryStr + entry.FileName;
                    try
                    {
                        // Rebuilds the name from stem and extension and adds a counter on clashes,
                        // so an existing "a.txt" leads to "a (2).txt"; if a Path call throws, the
                        // name stays directoryStr plus entry.FileName.
                        filename = directoryStr + Path.GetFileNameWithoutExtension(entry.FileName) +
                            Path.GetExtension(entry.FileName);

                        int addIndex = 1;
                        while (System.IO.File.Exists(filename))
                        {
                            addIndex++;
                            filename = directoryStr + Path.GetFileNameWithoutExtension(entry.FileName) +
                                " (" + addIndex.ToString() + ")" + Path.GetExtension(entry.FileName);
                        }
                    }
                    catch { }

                    using (FileStream stream = new FileStream(filename, FileMode.Create))
                    {
                        Functions.AddDebugString("Writing data...");
                        partition.GetEntryContents(entry, null, 0, true, stream);
                    }

                    regOffset--;
                }
            }
            catch (ThreadAbortException)
            {
                return;
            }
            catch (Exception ex)
            {
                Functions.AddDebugString("Error while saving file: " + ex.Message);
                Invoke((MethodInvoker)(() => { MessageBox.Show(this, ex.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning); }));
            }

            Invoke((MethodInvoker)(() => { DialogResult = DialogResult.OK; } ));
        }

        /// <summary>
        /// Reached from the Cancel button, whose DialogResult is Cancel, and from the worker's own
        /// DialogResult = OK; the thread may already have finished by then.
        /// </summary>
        private void SaveProgressForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (saveThread != null)
                saveThread.Abort();
        }

        private void timerFirstRun_Tick(object sender, EventArgs e)
        {
            // Disabled first so the tick runs only once; starting from the tick lets the form
            // finish showing, so its handle exists for the worker's Invoke calls.
            timerFirstRun.Enabled = false;

            if (deepResultList != null)
            {
                saveThread = new Thread(SaveDigDeep);
                saveThread.Start();
            }
            else
            {
                saveThread = new Thread(SaveDigDeeper);
                saveThread.Start();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: the timer is enabled here with a one-millisecond interval, which is
        /// what starts the save once the dialog is running.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            this.pbProgress = new ProgressBar();
            this.btnCancel = new Button();
            this.lblProgress = new Label();
            this.timerFirstRun = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // pbProgress
            // 
            this.pbProgress.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.pbProgress.Location = new Point(25, 63);
            this.pbProgress.Name = "pbProgress";
            this.pbProgress.Size = new Size(319, 25);
            this.pbProgress.TabIndex = 0;
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = AnchorStyles.Bottom;
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Location = new Point(133, 94);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(102, 25);
            this.btnCancel.TabIndex = 1;
            this.btnCancel.Text = "&Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // lblProgress
            // 
            this.lblProgress.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.lblProgress.Location = new Point(22, 24);
            this.lblProgress.Name = "lblProgress";
            this.lblProgress.Size = new Size(322, 25);
            this.lblProgress.TabIndex = 2;
            this.lblProgress.TextAlign = ContentAlignment.TopCenter;
            // 
            // timerFirstRun
            // 
            this.timerFirstRun.Enabled = true;
            this.timerFirstRun.Interval = 1;
            this.timerFirstRun.Tick += new EventHandler(this.timerFirstRun_Tick);
            // 
            // SaveProgressForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(369, 131);
            this.Controls.Add(this.lblProgress);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.pbProgress);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SaveProgressForm";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Save progress";
            this.FormClosing += new FormClosingEventHandler(this.SaveProgressForm_FormClosing);
            this.ResumeLayout(false);
        }
    }
}
