/*
 * Starts the process. After code-page encodings are registered, it either runs command-line mode
 * and exits with that mode's return code, or sets the daemon socket and helper names, applies
 * version, debug, culture and locale arguments, and starts the Avalonia desktop app. Any exception
 * escaping startup is logged, passed to the crash reporter and rethrown.
 */
using System;
using System.Reflection;
using Avalonia;
using System.Globalization;
using System.Threading;
using System.Text;
using App.Errors;
using FileFormats;
using Framework;
using Imaging;

namespace DiskDigger;

class Program
{
    // Initialization code. Don't use any Avalonia, third-party APIs or any
    // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
    // yet and stuff might break.
    [STAThread]
    public static void Main(string[] e)
    {
        try
        {
            // This runs before both branches, so command-line mode and the GUI can both use
            // code-page encodings.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            // Command-line mode is recognised only as the very first argument.
            if (e.Length >= 1 && e[0] == Messages.CommandLineModeArgument())
            {
                Environment.Exit(CommandLine.Run(e));
                return;
            }
            
            // These names are set before the UI starts so that the daemon client and helper
            // installer already have them when they are first used.
            DaemonClient.SocketName = Messages.DaemonSocketName();
            DaemonClient.PrimarySocketPath = Messages.DaemonPrimarySocketPath();
            DaemonClient.FallbackSocketPath = Messages.DaemonFallbackSocketPath();
            HelperInstaller.PlistName = Messages.HelperPlistName();
            HelperInstaller.InstallerExecutableName = Messages.HelperInstallerExecutableName();
            EndianConverter.Log($"{Messages.OsVersionLogPrefix()}{Environment.OSVersion.VersionString}");

            // The value after a culture or locale option is not skipped, so on the next pass it is
            // also compared against the option names. An option given as the last argument has no
            // value and is ignored.
            for (int f = 0; f < e.Length; f++)
            {
                if (e[f] == Messages.VersionArgument())
                {
                    // Printing the version returns straight away, so the UI is never started in
                    // that case.
                    Console.WriteLine(((object)Assembly.GetExecutingAssembly().GetName().Version).ToString());
                    return;
                }
                else if (e[f] == Messages.DebugArgument())
                {
                    EndianConverter.DebugMode = true;
                }
                else if (e.Length > f + 1)
                {
                    if (e[f] == Messages.CultureArgument())
                    {
                        EndianConverter.Log($"{Messages.CultureLogPrefix()}{e[f + 1]}");
                        // An unknown culture name makes GetCultureInfo throw, and the outer catch
                        // then logs, reports and rethrows the exception.
                        var culture3 = CultureInfo.GetCultureInfo(e[f + 1]);
                        Thread.CurrentThread.CurrentCulture = culture3;
                        Thread.CurrentThread.CurrentUICulture = culture3;
                    }
                    else if (e[f] == Messages.LocaleArgument())
                    {
                        AppSettings.Locale = e[f + 1];
                    }
                }
            }

            // The bitmap loader is set before the app starts, so view-models can load images as
            // soon as they are shown.
            DiskViewModel.BitmapLoader = App.LoadBitmap;

            BuildAvaloniaApp().StartWithClassicDesktopLifetime(e);
        }
        catch (Exception ex)
        {
            EndianConverter.Log($"{Messages.UnhandledExceptionLogPrefix()}{ex}");
            CrashReporter.Report();
            // A bare throw keeps the original stack trace after logging and reporting.
            throw;
        }
    }

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
