/*
 * Headless Avalonia tests of the About window, its licence window, the update check and the stored
 * serial key. The update tests go through CheckForUpdates, which points
 * SECURITY_LATEST_VERSION_URL at a free loopback port and serves one answer there when a body is
 * given. It then clicks the About window's check button through its private field and polls the
 * dispatcher until a MessageDialog is owned. Close shuts that dialog and then its owner. The key
 * test calls private static LicenseViewModel methods by reflection and writes under the current
 * user's registry.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Compression;
using ViewModels;
using Xunit;

namespace Security.Tests
{
    public class AboutTests
    {
        [AvaloniaFact]
        public void AboutOpensFromTheWindowAndShowsTheVersion()
        {
            var window = new AppWindow();
            window.Show();
            window.ShowAbout();
            // RunJobs drains the dispatcher queue, so anything ShowAbout posted has run before
            // OwnedWindows is read.
            Dispatcher.UIThread.RunJobs();

            var about = window.OwnedWindows.OfType<MainWindow>().Single();
            // The expected text comes from the same view model the window uses, so the check holds
            // for any string GetVersion returns.
            string version = new AboutViewModel().GetVersion();
            Assert.Contains(about.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == version);
            about.Close();
            window.Close();
        }

        [AvaloniaFact]
        public void LicenceWindowShowsNoTextWhenItsAssetIsMissing()
        {
            var about = new MainWindow();
            about.Show();
            Click(about, "aboutButton");
            Dispatcher.UIThread.RunJobs();

            // The asset's address is a placeholder, so no licence text is found.
            var license = about.OwnedWindows.OfType<LicenseWindow>().Single();
            // A null DataContext means no view model was attached; the text box is also checked,
            // since its text may be null or empty.
            Assert.Null(license.DataContext);
            Assert.True(string.IsNullOrEmpty(license.FindControl<TextBox>("licenseText").Text));
            license.Close();
            about.Close();
        }

        [AvaloniaFact]
        public async Task ANewerVersionIsOffered()
        {
            MessageDialog dialog = await CheckForUpdates("99.0.0.0");
            Assert.Same(dialog.Resources["Question"], ((TemplateItem)dialog.DataContext).Template);
            Assert.Equal(Framework.Messages.NewVersionMessage(), ((TemplateItem)dialog.DataContext).Title);
            Assert.Equal(new object[] { "Yes", "No" }, dialog.FindControl<StackPanel>("buttonPanel").Children.OfType<Button>().Select(b => b.Content));
            Close(dialog, MessageDialog.DialogResult.No);
        }

        [AvaloniaFact]
        public async Task TheSameVersionIsCurrent()
        {
            // Serving exactly the running version must count as current, which gives the
            // Information template, closed with Ok.
            MessageDialog dialog = await CheckForUpdates(new AboutViewModel().GetVersion());
            Assert.Same(dialog.Resources["Information"], ((TemplateItem)dialog.DataContext).Template);
            Assert.Equal(Framework.Messages.UpToDateMessage(), ((TemplateItem)dialog.DataContext).Title);
            Close(dialog, MessageDialog.DialogResult.Ok);
        }

        [AvaloniaFact]
        public async Task AServerThatIsDownGivesTheError()
        {
            // A null body starts no server, so the request to the chosen port is refused.
            MessageDialog dialog = await CheckForUpdates(null);
            Assert.Same(dialog.Resources["Error"], ((TemplateItem)dialog.DataContext).Template);
            // The message is the failed request's own.
            var refused = await Assert.ThrowsAsync<HttpRequestException>(() => new HttpClient().GetAsync(Environment.GetEnvironmentVariable("SECURITY_LATEST_VERSION_URL")));
            Assert.Equal(refused.Message, ((TemplateItem)dialog.DataContext).Title);
            Close(dialog, MessageDialog.DialogResult.Ok);
        }

        [Fact]
        public void AMalformedStoredKeyStaysUnregistered()
        {
            var flags = BindingFlags.NonPublic | BindingFlags.Static;
            // LoadSerial is private and static, so it is invoked with no target and no arguments;
            // each call of the delegate runs it again.
            Func<bool> loadSerial = () => (bool)typeof(LicenseViewModel).GetMethod("LoadSerial", flags).Invoke(null, null);
            if (!OperatingSystem.IsWindows())
            {
                // The code's own rule for other systems: there is no key store to read.
                Assert.True(loadSerial());
                return;
            }
            // The key path comes from the code itself, so the test writes exactly where LoadSerial
            // reads.
            string keyName = (string)typeof(LicenseViewModel).GetMethod("GetRegistryKeyName", flags).Invoke(null, null);
            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(keyName))
            {
                key.SetValue(Framework.Messages.Ce(), "not a key");
            }
            try
            {
                Assert.False(loadSerial());
                Assert.False(LicenseViewModel.IsLicensed);
            }
            finally
            {
                // The key is removed even when an assertion fails, so the bad value can't reach
                // later runs; false lets a missing key pass silently.
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(keyName, false);
            }
        }

        /// <summary>
        /// Presses About's Check for updates with the address pointed at a loopback server that
        /// answers the given body (none listens when it is null), and returns the dialog shown.
        /// </summary>
        private static async Task<MessageDialog> CheckForUpdates(string body)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            // Port 0 lets the system choose a free port; the probe is stopped at once so the
            // HttpListener can bind that port.
            probe.Stop();
            string url = "http://127.0.0.1:" + port + "/";
            Environment.SetEnvironmentVariable("SECURITY_LATEST_VERSION_URL", url);

            HttpListener server = null;
            if (body != null)
            {
                server = new HttpListener();
                server.Prefixes.Add(url);
                server.Start();
                // The background task answers a single request and is not awaited.
                _ = Task.Run(async () =>
                {
                    HttpListenerContext context = await server.GetContextAsync();
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    await context.Response.OutputStream.WriteAsync(bytes);
                    context.Response.Close();
                });
            }

            var about = new MainWindow();
            about.Show();
            Click(about, "checkUpdateButton");
            MessageDialog dialog = null;
            // Up to 500 rounds of 20 ms, about 10 seconds, running UI jobs each round so the work
            // started by the click can open the dialog.
            for (int i = 0; i < 500 && dialog == null; i++)
            {
                await Task.Delay(20);
                Dispatcher.UIThread.RunJobs();
                dialog = about.OwnedWindows.OfType<MessageDialog>().FirstOrDefault();
            }
            // There is no server to close when the body was null.
            server?.Close();
            Assert.NotNull(dialog);
            return dialog;
        }

        private static void Close(MessageDialog dialog, MessageDialog.DialogResult result)
        {
            // The owner is read first because it is closed after the dialog.
            var about = (Window)dialog.Owner;
            dialog.Close(result);
            about.Close();
        }

        private static void Click(MainWindow about, string button)
        {
            // The buttons are private fields, so a routed ClickEvent is raised on the Button
            // itself, which runs its Click handlers without input.
            var field = typeof(MainWindow).GetField(button, BindingFlags.NonPublic | BindingFlags.Instance);
            ((Button)field.GetValue(about)).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }
    }
}
