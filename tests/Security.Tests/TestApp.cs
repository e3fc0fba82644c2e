using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(Security.Tests.TestApp))]
// Tests share static state (the licence gate ExportProgressWindow.ContinueCheck, the update-check
// address): they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// <summary>
    /// The program's own renderer, Skia, draws in the tests as it does in the window; the file
    /// pickers are the tests' (ResultsPageTests.Picker).
    /// </summary>
    public static class TestApp
    {
        public static AppBuilder BuildAvaloniaApp() =>
            AppBuilder.Configure<DiskDigger.App>().UseSkia()
                .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
                .With<Avalonia.Controls.Platform.IStorageProviderFactory>(new ResultsPageTests.Picker());
    }
}
