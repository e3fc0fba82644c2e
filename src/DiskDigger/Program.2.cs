/*
 * Program entry point that picks command-line or desktop mode from the first argument. In
 * command-line mode, the process exits with the runner's return code. Otherwise it sets shared
 * string and option values, reads switches, assigns the bitmap loader and starts the Avalonia
 * desktop app. Any exception is logged and passed to the crash handler before being rethrown.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Threading;

using Avalonia;

using App.Text;
using App.Views;
using Core;

namespace DiskDigger
{
    class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {

            try
            {
                // This registration makes legacy code-page encodings available through Encoding on
                // .NET, and it must run before any of them is requested.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);



                // Only the first argument selects command-line mode; the same token in a later
                // position goes through the GUI switch loop instead.
                if (args.Length >= 1 && args[0] == StringTable.GetString63())
                {
                    //command line logic
                    Environment.Exit(CommandRunner.Run(args));

                }
                else
                {
                    ResourceStrings.String1 = StringTable.GetString64();
                    ResourceStrings.String2 = StringTable.GetString65();
                    ResourceStrings.String3 = StringTable.GetString66();

                    RuntimeOptions.ValueB = StringTable.GetString67();
                    RuntimeOptions.ValueA = StringTable.GetString68();

                    Log.Write(StringTable.GetString69() + Environment.OSVersion.VersionString);

                    //gui logic
                    for (int i = 0; i < args.Length; i++)
                    {
                        // The version switch prints the assembly version and returns before the
                        // GUI starts, even if other switches follow it.
                        if (args[i] == StringTable.GetString70())
                        {
                            Console.WriteLine(Assembly.GetExecutingAssembly().GetName().Version.ToString());
                            return;
                        }
                        if (args[i] == StringTable.GetString71())
                        {
                            Log.DebugMode = true;
                        }
                        else if (args.Length > i + 1)
                        {
                            // Switches that take a value match only when another argument follows;
                            // the value is not skipped, so the next pass checks it as a switch
                            // too.
                            if (args[i] == StringTable.GetString72())
                            {
                                Log.Write(StringTable.GetString73() + args[i + 1]);
                                // GetCultureInfo throws for an unknown culture name, and the catch
                                // below handles it. Setting both cultures affects formatting and
                                // resource lookup on this thread.
                                CultureInfo myCI = CultureInfo.GetCultureInfo(args[i + 1]);
                                Thread.CurrentThread.CurrentCulture = myCI;
                                Thread.CurrentThread.CurrentUICulture = myCI;
                            }
                            else if (args[i] == StringTable.GetString74())
                            {
                                ScanOptions.CommandLineValue = args[i + 1];
                            }
                        }
                    }

                    // DiskEntry's bitmap loader is set before the app starts.
                    DiskEntry.LoadBitmap = App.LoadBitmap;

                    Program.BuildAvaloniaApp()
                        .StartWithClassicDesktopLifetime(args);
                }

            }
            catch (Exception e)
            {

                Log.Write(StringTable.GetString75() + e.ToString());

                CrashHandler.Handle();

                // A bare throw rethrows the exception with its original stack trace after logging
                // and crash handling.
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
}
