using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(Security.Tests.TestApp))]
// Tests share static state (the licence gate ExportProgressWindow.ContinueCheck, the update-check
// address): they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    public static class TestApp
    {
        public static AppBuilder BuildAvaloniaApp() =>
            AppBuilder.Configure<DiskDigger.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }
}
