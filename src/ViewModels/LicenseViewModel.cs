/*
 * Tracks a licence whose serial is stored under a per-user registry key, and runs a one-second
 * countdown that updates a status string until it flags expiry. The static side does the licence
 * work. LoadSerial reads the stored value, decodes it and fills LicenseId, LicenseHolder and
 * ExpiresAt. After a successful load it starts a background thread running ReportKey.
 * ShowActivationAsync keeps prompting for a serial, writes it to the registry and retries
 * LoadSerial. ReportKey posts the stored serial to a web endpoint and, on one specific reply,
 * deletes it and updates the main window. On non-Windows, LoadSerial treats the program as
 * licensed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using App.Errors;
using Compression;
using FileFormats;
using Imaging;
using Microsoft.Win32;
using Messages = Framework.Messages;

namespace ViewModels;

public class LicenseViewModel : ViewModelBase
{
    #region LICENSE

    /// <summary>
    /// Bound countdown text, stored in m_version and updated through SetProperty.
    /// </summary>
    public string StatusText
    {
        get => m_version;
        set => SetProperty(ref m_version, value, Messages.agP());
    }

    /// <summary>
    /// Set true by Timer_Tick once the countdown reaches zero, and false when StartCountdown
    /// begins.
    /// </summary>
    public bool IsExpired
    {
        get => bUnregistered;
        set => SetProperty(ref bUnregistered, value, Messages.agp());
    }

    #endregion LICENSE

    private DispatcherTimer? m_timer;
    /// <summary>
    /// Seconds left, reset to 5 by StartCountdown.
    /// </summary>
    private int m_countdownValue = 5;
    private string m_version = Messages.aC();
    private bool bUnregistered;

    public LicenseViewModel()
    {
        // Skips the timer in the designer so previews do not tick.
        if (Design.IsDesignMode) return;

        // Start the 5 second countdown
        StartCountdown();
    }

    private void StartCountdown()
    {
        m_countdownValue = 5;
        // Shows the starting number at once, because the first Tick only comes after a full
        // one-second interval.
        StatusText = Localizer.Translate(Messages.agQ()) + Messages.q() + m_countdownValue + Messages.R();
        IsExpired = false;

        // DispatcherTimer raises Tick on the UI thread, so the property setters in Timer_Tick run
        // there.
        m_timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        m_timer.Tick += Timer_Tick;
        m_timer.Start();
    }

    private void Timer_Tick(object? sender, EventArgs e)
    {
        // Starting from 5, ticks one to four show 4, 3, 2 and 1; the fifth tick reaches 0, stops
        // the timer and flags expiry about five seconds after start.
        m_countdownValue--;

        if (m_countdownValue > 0)
        {
            StatusText = Localizer.Translate(Messages.agQ()) + Messages.q() + m_countdownValue + Messages.R();
        }
        else
        {
            m_timer?.Stop();
            // The final text drops the number and its surrounding pieces.
            StatusText = Localizer.Translate(Messages.agQ());
            IsExpired = true;
        }
    }

    public void StopCountdown()
    {
        m_timer?.Stop();
        // Clearing the reference lets a second call do nothing, through the null-conditional Stop.
        m_timer = null;
    }

    /// <summary>
    /// Set by LoadSerial from the fourth serial field as seconds since 1970; it keeps its old value
    /// if that field fails to parse.
    /// </summary>
    public static DateTime ExpiresAt;
    /// <summary>
    /// Lets LoadSerial start the ReportKey thread only once; ShowActivationAsync clears it after a
    /// failed load, so the next successful load starts it again.
    /// </summary>
    public static bool ThreadStarted;

    /// <summary>
    /// Returns true as soon as the stored serial loads, or on a None dialog result without checking
    /// the serial. It returns false on Cancel. Any other result writes the entered text and loops
    /// to try LoadSerial again.
    /// </summary>
    public static async Task<bool> ShowActivationAsync(Window e)
    {
        bool firstAttempt = true;
        while (true)
        {
            if (LoadSerial())
            {
                return true;
            }
            else
            {
                ThreadStarted = false;

                // The first pass skips this message because no serial has been tried yet.
                if (!firstAttempt)
                {
                    if (Dispatcher.UIThread.CheckAccess())
                    {
                        var w = new MessageDialog(Localizer.Translate(Messages.aND()), AppSettings.BasePath, MessageDialog.DialogIconKind.Information, MessageDialog.DialogButtons.Ok);
                        await w.ShowDialog(e);
                    }
                    else
                    {
                        // Off the UI thread, the dialog is sent to the dispatcher and the calling
                        // thread blocks on Wait until it closes.
                        Dispatcher.UIThread.Invoke<Task>(async () =>
                        {
                            var w = new MessageDialog(Localizer.Translate(Messages.aND()), AppSettings.BasePath, MessageDialog.DialogIconKind.Information, MessageDialog.DialogButtons.Ok);
                            await w.ShowDialog(e);
                        }).Wait();
                    }
                }

                MessageDialog.DialogResult dr;

                if (Dispatcher.UIThread.CheckAccess())
                {
                    dr = await new DialogWindow().ShowDialog<MessageDialog.DialogResult>(e);
                }
                else
                {
                    dr = Dispatcher.UIThread.Invoke<Task<MessageDialog.DialogResult>>(async () => await new DialogWindow().ShowDialog<MessageDialog.DialogResult>(e)).Result;
                }

                // EnteredText is a static on DialogWindow, read only after the dialog has closed.
                string serialNumber = DialogWindow.EnteredText ?? Messages.aC();
                if (dr == MessageDialog.DialogResult.None)
                {
                    return true;
                }
                else if (dr == MessageDialog.DialogResult.Cancel)
                {
                    return false;
                }
                else
                {
                    try
                    {
                        string sKeyName = GetRegistryKeyName();
                        // CreateSubKey opens the key or creates it, so the first activation needs
                        // no existing key.
                        RegistryKey R = Registry.CurrentUser.CreateSubKey(sKeyName);
                        R.SetValue(Messages.Ce(), serialNumber);
                        R.Close();
                    }
                    catch (Exception ex)
                    {
                        // A write error is shown to the user, and the loop then retries LoadSerial
                        // with whatever is already stored.
                        if (Dispatcher.UIThread.CheckAccess())
                        {
                            await new MessageDialog(ex.Message, AppSettings.BasePath, MessageDialog.DialogIconKind.Error, MessageDialog.DialogButtons.Ok).ShowDialog(e);
                        }
                        else
                        {
                            Dispatcher.UIThread.Invoke<Task>(async () => await new MessageDialog(ex.Message, AppSettings.BasePath, MessageDialog.DialogIconKind.Error, MessageDialog.DialogButtons.Ok).ShowDialog(e)).Wait();
                        }
                    }
                }

                firstAttempt = false;
            }
        }
    }

    /// <summary>
    /// Deletes the stored value and its key, ignoring any exception, then recomputes IsLicensed
    /// from whatever remains.
    /// </summary>
    public static void ResetRegistration()
    {
        if (!EndianConverter.IsWindows) return;

        try
        {
            string sKeyName = GetRegistryKeyName();
            RegistryKey R = Registry.CurrentUser.CreateSubKey(sKeyName);
            R.DeleteValue(Messages.Ce());
            Registry.CurrentUser.DeleteSubKey(sKeyName);
            R.Close();
        }
        catch
        {
        }

        IsLicensed = LoadSerial();
    }

    /// <summary>
    /// Runs on its own thread, so the blocking .Result and Wait calls do not hold up the UI; any
    /// exception ends the method silently.
    /// </summary>
    private static void ReportKey()
    {
        try
        {
            string sKeyName = GetRegistryKeyName();
            RegistryKey R = Registry.CurrentUser.OpenSubKey(sKeyName);
            string? a = (string?)R.GetValue(Messages.Ce());
            R.Close();
            if (a == null) return;
            HttpClient client = new HttpClient();
            FormUrlEncodedContent content = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>(Messages.aL(), Assembly.GetExecutingAssembly().GetName().Version.ToString().Split('.')[3]),
                new KeyValuePair<string, string>(Messages.Ce(), a)
            });
            HttpResponseMessage response = client.PostAsync(Messages.agq(), content).Result;
            // A non-200 status throws into the catch below, leaving the stored serial in place.
            if ((int)response.StatusCode != 200)
                throw new Exception(Messages.agR() + response.ReasonPhrase);
            // Only an exact match of the reply body removes the serial and shows the dialog; any
            // other body changes nothing.
            if (response.Content.ReadAsStringAsync().Result.Equals(Messages.agr()))
            {
                sKeyName = GetRegistryKeyName();
                R = Registry.CurrentUser.CreateSubKey(sKeyName);
                R.DeleteValue(Messages.Ce());
                Registry.CurrentUser.DeleteSubKey(sKeyName);
                R.Close();
                IsLicensed = LoadSerial();
                Dispatcher.UIThread.Invoke<Task>(async () =>
                {
                    if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop
                        && desktop.MainWindow is AppWindow mainWindow)
                    {
                        mainWindow.UpdateLicenseState();
                        var result = await new MessageDialog(Localizer.Translate(Messages.anl()), AppSettings.BasePath, MessageDialog.DialogIconKind.Error, MessageDialog.DialogButtons.OkCancel).ShowDialog<MessageDialog.DialogResult>(mainWindow);
                        // Any result other than None opens the link.
                        if (result != MessageDialog.DialogResult.None)
                            EndianConverter.OpenUrl(Messages.lV());
                    }
                }).Wait();
            }
        }
        catch
        {
        }
    }

    private static string GetRegistryKeyName()
    {
        // Joins a fixed prefix with AppSettings.BasePath, so each base path gets its own registry
        // entry.
        return Messages.agS() + AppSettings.BasePath;
    }

    private static bool LoadSerial()
    {
        if (!EndianConverter.IsWindows)
        {
            IsLicensed = true;
            return true;
        }

        // Cleared first so that every failure path below leaves IsLicensed false.
        IsLicensed = false;
        try
        {
            string sKeyName = GetRegistryKeyName();
            RegistryKey? R = Registry.CurrentUser.OpenSubKey(sKeyName);
            if (R == null) return false;
            string? a = (string?)R.GetValue(Messages.Ce());
            R.Close();
            if (a == null) return false;

            // Decoding undoes the stored form step by step: Rot13, then Base64 to UTF-8 text, then
            // Rot13 again.
            a = EndianConverter.Rot13(a);
            a = Encoding.UTF8.GetString(Convert.FromBase64String(a));
            a = EndianConverter.Rot13(a);
            // RemoveEmptyEntries drops empty fields, so "a^^b^c^d" gives four fields rather than
            // five; at least four non-empty fields are required, and the third is not read here.
            var s = a.Split('^', StringSplitOptions.RemoveEmptyEntries);
            if (s.Length < 4)
                return false;
            LicenseId = s[0];
            LicenseHolder = s[1];
            try
            {
                // Seconds are multiplied by 10,000,000 to get ticks, so "86400" gives 2 January
                // 1970; a bad value still lets the load succeed.
                ExpiresAt = new DateTime(1970, 1, 1, 0, 0, 0).Add(new TimeSpan(Convert.ToInt64(s[3]) * 10000000));
            }
            catch
            {
            }

            if (!ThreadStarted)
            {
                ThreadStarted = true;
                new System.Threading.Thread(ReportKey).Start();
            }

            IsLicensed = true;
            return true;
        }
        catch
        {
        }

        return false;
    }

    #region LICENSE

    public static string LicenseId = Messages.aC();

    public static string LicenseHolder = Messages.aC();

    /// <summary>
    /// Static fields are initialised in declaration order, so every field LoadSerial writes
    /// (ExpiresAt, ThreadStarted, LicenseId, LicenseHolder) is already set before it runs and is
    /// not overwritten afterwards.
    /// </summary>
    public static bool IsLicensed = LoadSerial();

    #endregion LICENSE
}
