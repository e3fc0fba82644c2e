/*
 * Handles license registration. A dialog collects a key, and static helpers store it under the
 * current user's registry key and decide whether a stored key unlocks the program. VerifyKey and
 * VerifyRegistered loop between IsRegistered and the dialog until a stored key decodes or the user
 * leaves. IsRegistered reverses a Rot13, Base64 and Rot13 encoding, splits out name, email and
 * timestamp, and sets the shared static AreWeRegistered flag. MakeKey, CheckKey and their helpers
 * build and check a separate hex key format made of a seed, four derived bytes and a checksum.
 */
using System;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DiskDigger
{
    public partial class EnterSerial : Form
    {
		/// <summary>
		/// Registry path under HKEY_CURRENT_USER that holds both the stored "key" value and the
		/// "licenseaccepted" flag.
		/// </summary>
		public static string RegKey = @"Software\SolnoRio\DiskDigger";
        /// <summary>
        /// Set to 1 when IsRegistered succeeds or the platform is not Windows, and reset to 0 at
        /// the start of every Windows check.
        /// </summary>
        public static int AreWeRegistered = 0;
        /// <summary>
        /// IsRegistered calls UpdateRegistration on this form after decoding a key, so it must be
        /// assigned first. If it is null, the exception is swallowed and the check returns false.
        /// </summary>
        public static Form1 mainForm = null;

        /// <summary>
        /// Result codes of CheckKey. KEY_INVALID means the checksum failed. KEY_PHONY means the
        /// checksum passed but a derived byte did not match or the seed could not be parsed.
        /// </summary>
        private const int KEY_GOOD = 0;
        private const int KEY_INVALID = 1;
        private const int KEY_BLACKLISTED = 2;
        private const int KEY_PHONY = 3;

        /// <summary>
        /// Filled by IsRegistered from decoded fields 0, 1 and 3. A failed check leaves the values
        /// from any earlier successful call in place.
        /// </summary>
        public static string RegName;
        public static string RegEmail;
        public static DateTime RegDateTime;

        /// <summary>
        /// Countdown consumed by timer1_Tick before btnContinue is enabled.
        /// </summary>
        private int timerSeconds = 5;

        //--------------------------------------------------------------------------------
        public EnterSerial()
        //--------------------------------------------------------------------------------
        {
            InitializeComponent();
            Functions.FixDialogFont(this);
            if (System.Threading.Thread.CurrentThread.CurrentUICulture.TextInfo.IsRightToLeft)
            {
                Functions.FixDialogRTL(this, true);
            }
            // Localized text is applied after InitializeComponent, because the controls only exist
            // once it has run.
            btnEnter.Text = Localizer.GetLocalizedUIString("msg_EnterLicense");
            btnCancel.Text = Localizer.GetLocalizedUIString("msg_Cancel");
            btnContinue.Text = Localizer.GetLocalizedUIString("msg_ContinueUnregd");
            lblInfo.Text = Localizer.GetLocalizedUIString("register_Info");
            lblInfo2.Text = Localizer.GetLocalizedUIString("register_Info2");
            this.Text = Localizer.GetLocalizedUIString("register_Title");
            Random rand = new Random();
            // Half the time the Enter and Continue buttons trade positions, so neither button sits
            // in a fixed spot.
            if (rand.Next(2) == 1)
            {
                int tmpX = btnEnter.Left;
                int tmpY = btnEnter.Top;
                btnEnter.Left = btnContinue.Left;
                btnEnter.Top = btnContinue.Top;
                btnContinue.Left = tmpX;
                btnContinue.Top = tmpY;
            }
        }

        //--------------------------------------------------------------------------------
        public static bool VerifyKey()
        //--------------------------------------------------------------------------------
        /* Just a wrapper for the other registration methods */
        {
            // Becomes false after the first pass, so the "incorrect" warning appears only on
            // retries, never before the first dialog.
            bool ShowInfo = true;

            for (; ; )
            {
                // Did the user already register?
                if (IsRegistered())
                {
                    // yes, it's a valid key
                    return true;
                }

                // Show an error if a previously entered key was not accepted.
                if (!ShowInfo)
                {
                    // show error message
                    MessageBox.Show(Localizer.GetLocalizedUIString("register_Incorrect"), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

                // open registration window
                EnterSerial frmKey = new EnterSerial();

                // OK (btnEnter) loops back to re-check the registry. Cancel (btnContinue) and
                // Ignore (btnCancel) both end in false. This loop does not store the typed text,
                // so each re-check sees only what is already in the registry.
                if (frmKey.ShowDialog() == DialogResult.OK)
                {
                    // user clicked OK

                    // keep on doing our thing
                }
                else
                {
                    // user clicked CANCEL
                    break;
                }

                ShowInfo = false;
            }

            // nonexistent or invalid key
            return false;
        }

        //--------------------------------------------------------------------------------
        public static bool VerifyRegistered(Form parentForm)
        //--------------------------------------------------------------------------------
        {
            bool ShowInfo = true;
            for (; ; )
            {
                // Did the user already register?
                if (IsRegistered())
                {
                    return true; // yes, it's a valid key
                }

                // Show an error if a previously entered key was not accepted.
                if (!ShowInfo)
                {
                    MessageBox.Show(parentForm, Localizer.GetLocalizedUIString("register_Incorrect"), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

                // open registration window
                EnterSerial frmKey = new EnterSerial();

                // btnContinue returns Cancel, which lets the caller proceed unregistered with
                // true. btnCancel returns Ignore, which yields false. btnEnter returns OK and
                // falls through to store the typed key.
                DialogResult result = frmKey.ShowDialog();
                if (result == DialogResult.Cancel)
                    return true; // continue on unregistered
                else if (result == DialogResult.Ignore)
                    return false; // cancelled


                // write the key to the registry
                try
                {
                    string RegDir = RegKey;
                    // CreateSubKey creates the key if it is absent. A write failure is only
                    // reported, and the loop still re-checks and reopens the dialog.
                    RegistryKey rk = Registry.CurrentUser.CreateSubKey(RegDir);
                    rk.SetValue("key", frmKey.txtKey.Text);
                    rk.Close();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(parentForm, ex.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }


                ShowInfo = false;
            }
        }

        //--------------------------------------------------------------------------------
        // Returns true if registered, false if not
        public static bool IsRegistered()
        //--------------------------------------------------------------------------------
        {
            // disable registration for non-Windows users
            if (!Functions.IsWindows)
            {
                // On non-Windows platforms registration is skipped entirely and the program counts
                // as registered.
                AreWeRegistered = 1;
                return true;
            }

            string keyString = "";
            AreWeRegistered = 0;
            // Get the serial from the registry
            try
            {
                string RegDir = RegKey;
                // OpenSubKey returns null when the key does not exist. The following GetValue then
                // throws, the outer catch absorbs it, and the method returns false.
                RegistryKey repKey = Registry.CurrentUser.OpenSubKey(RegDir);
                keyString = (string)repKey.GetValue("key");
                repKey.Close();
                if (keyString == null)
                    return false;

                // Parse it into name/email
                keyString = Rot13(keyString);
                // Decoding runs Rot13, then Base64 decoding read as UTF-8, then Rot13 again.
                // Malformed Base64 throws FormatException, which leads to false.
                keyString = Encoding.UTF8.GetString(Convert.FromBase64String(keyString));
                keyString = Rot13(keyString);
                // RemoveEmptyEntries drops empty fields, so an empty field shifts later ones down.
                // At least four fields are required; field 2 is not read here.
                string[] split = keyString.Split(new char[] { '^' }, StringSplitOptions.RemoveEmptyEntries);

                if (split.Length < 4)
                    return false;

                RegName = split[0];
                RegEmail = split[1];
                try
                {
                    DateTime start = new DateTime(1970, 1, 1, 0, 0, 0);
                    // Field 3 is whole seconds since 1970-01-01, converted to 100-nanosecond ticks
                    // (×10,000,000). For example, "86400" gives 1970-01-02. A bad number leaves
                    // RegDateTime unchanged without failing registration.
                    RegDateTime = start.Add(new TimeSpan(Convert.ToInt64(split[3]) * 10000000));
                }
                catch { };


                // verified, it's a valid key
                AreWeRegistered = 1;
                mainForm.UpdateRegistration();
                return true;
            }
            catch { }

            return false;
        }


        //--------------------------------------------------------------------------------
        public static string Rot13(string value)
        //--------------------------------------------------------------------------------
        {
            // Rotates ASCII letters by 13 within their case and leaves every other character
            // alone, so applying it twice restores the input. For example, 'a' becomes 'n', and
            // 'n' (above 'm') becomes 'a'.
            char[] array = value.ToCharArray();
            for (int i = 0; i < array.Length; i++)
            {
                int number = (int)array[i];

                if (number >= 'a' && number <= 'z')
                {
                    if (number > 'm')
                        number -= 13;
                    else
                        number += 13;
                }
                else if (number >= 'A' && number <= 'Z')
                {
                    if (number > 'M')
                        number -= 13;
                    else
                        number += 13;
                }
                array[i] = (char)number;
            }
            return new string(array);
        }

        //--------------------------------------------------------------------------------
        public static byte GetKeyByte(long seed, byte a, byte b, byte c)
        //--------------------------------------------------------------------------------
        {
            // The shift a is reduced to 0..24 and b to 0..2. An even reduced a combines c with OR,
            // an odd one with AND. Only the low 8 bits of the XOR survive the byte cast. For
            // example, a=24 takes the OR branch and a=7 the AND branch.
            a %= 25;
            b %= 3;
            byte x = 0;
            if (a % 2 == 0)
            {
                x = (byte)((seed >> a & 0xff) ^ ((seed >> b) | c));
            }
            else
            {
                x = (byte)((seed >> a & 0xff) ^ ((seed >> b) & c));
            }
            return x;
        }

        //--------------------------------------------------------------------------------
        public static string GetChecksum(string s)
        //--------------------------------------------------------------------------------
        {
            // Two running sums, seeded 0x56 and 0xAF, each reduced by 255 when it passes 0xFF.
            // Characters are cast to byte, so only their low 8 bits count. For example, "A" gives
            // CRCb=0xF0 and CRCa=0x146-0xFF=0x47, so the result is "47F0". An empty string gives
            // "56AF".
            ushort CRCa = 0x56;
            ushort CRCb = 0xAF;
            ushort CRC = 0;
            if (s.Length > 0)
            {
                for (int i = 0; i < s.Length; i++)
                {
                    CRCb += (byte)s[i];
                    if (CRCb > 0xFF)
                    {
                        CRCb -= 0xFF;
                    }
                    CRCa += CRCb;
                    if (CRCa > 0xFF)
                    {
                        CRCa -= 255;
                    }
                }
            }
            // The high byte is CRCa and the low byte is CRCb, printed as four uppercase hex
            // digits.
            CRC = (ushort)((CRCa << 8) + CRCb);
            return CRC.ToString("X4");
        }

        //--------------------------------------------------------------------------------
        public static string MakeKey(long Seed)
        //--------------------------------------------------------------------------------
        {
            byte[] sub = new byte[4];
            sub[0] = GetKeyByte(Seed, 24, 3, 0xC8);
            sub[1] = GetKeyByte(Seed, 10, 0, 56);
            sub[2] = GetKeyByte(Seed, 1, 2, 91);
            sub[3] = GetKeyByte(Seed, 7, 1, 100);
            // "X8" pads to at least eight digits. Only a non-negative seed below 2^32 yields the
            // 20-character layout (8 seed, 8 derived, 4 checksum) that CheckKey reads at fixed
            // offsets.
            string Output = Seed.ToString("X8");
            for (int i = 0; i < 4; i++)
                Output += sub[i].ToString("X2");

            Output += GetChecksum(Output);

            return Output;
        }

        //--------------------------------------------------------------------------------
        public static bool CheckKeyChecksum(string Key)
        //--------------------------------------------------------------------------------
        {
            // The key must be at least 20 characters, otherwise Substring throws. This call sits
            // outside CheckKey's try, so the exception reaches CheckKey's caller. The comparison
            // is case-sensitive against uppercase hex.
            string crc = Key.Substring(16, 4);
            string key = Key.Substring(0, 16);
            string crc2 = GetChecksum(key);
            return (crc == crc2);
        }

        //--------------------------------------------------------------------------------
        public static int CheckKey(string Key)
        //--------------------------------------------------------------------------------
        {
            string check;
            long Seed;
            byte c;

            int Result = KEY_INVALID;
            if (!CheckKeyChecksum(Key)) return Result;

            Result = KEY_PHONY;
            try
            {
                // Non-hex seed text throws here, is caught, and leaves KEY_PHONY as the result.
                Seed = Convert.ToInt64(Key.Substring(0, 8), 16);
                check = Key.Substring(8, 2);
                c = GetKeyByte(Seed, 24, 3, 0xC8);
                // Each pair of characters must equal the derived byte in uppercase hex, using the
                // same parameters as MakeKey in the same order.
                if (check != c.ToString("X2")) return Result;

                check = Key.Substring(10, 2);
                c = GetKeyByte(Seed, 10, 0, 56);
                if (check != c.ToString("X2")) return Result;

                check = Key.Substring(12, 2);
                c = GetKeyByte(Seed, 1, 2, 91);
                if (check != c.ToString("X2")) return Result;

                check = Key.Substring(14, 2);
                c = GetKeyByte(Seed, 7, 1, 100);
                if (check != c.ToString("X2")) return Result;

                Result = KEY_GOOD;
            }
            catch { }


            return Result;
        }



        //--------------------------------------------------------------------------------
        private void lblRegisterLink_Click(object sender, EventArgs e)
        //--------------------------------------------------------------------------------
        {
            try
            {
                // Opens the purchase link with the system's default handler. Any failure is
                // ignored.
                System.Diagnostics.Process.Start("http://software-store.example/purchase");
            }
            catch { }
        }

        //--------------------------------------------------------------------------------
        private void timer1_Tick(object sender, EventArgs e)
        //--------------------------------------------------------------------------------
        {
            // The designer sets a 1 ms interval so the first tick fires almost at once; the
            // interval then switches to one second. The labels run "5..." down to "0...", and the
            // tick that shows "0..." also drops the count below zero, so that text is replaced at
            // once and the button is enabled.
            timer1.Interval = 1000;
            btnContinue.Text = timerSeconds.ToString() + "...";
            timerSeconds--;
            if (timerSeconds < 0)
            {
                btnContinue.Text = Localizer.GetLocalizedUIString("msg_ContinueUnregd");
                timer1.Enabled = false;
                btnContinue.Enabled = true;
            }
        }

        //--------------------------------------------------------------------------------
        public static bool LicenseAgreementAccepted(bool accept)
        //--------------------------------------------------------------------------------
        {
            // Reads the stored flag and returns false when it is missing, because GetValue returns
            // null and Convert.ToBoolean(null) is false. Passing true also stores the flag, so the
            // call both records and reports acceptance. Passing false only reads, though
            // CreateSubKey may still create the key.
            bool retval = false;
            // Get the license agreement acceptance state from the registry
            try
            {
                string RegDir = RegKey;
                RegistryKey rk = Registry.CurrentUser.CreateSubKey(RegDir);
                try
                {
                    retval = Convert.ToBoolean(rk.GetValue("licenseaccepted"));
                }
                catch { }
                if (accept)
                {
                    rk.SetValue("licenseaccepted", accept);
                    retval = accept;
                }
                rk.Close();
            }
            catch { }

            return retval;

        }
    }
}
