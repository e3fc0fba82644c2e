using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(Security.Tests.TestApp))]

namespace Security.Tests
{
    public static class TestApp
    {
        public static AppBuilder BuildAvaloniaApp() =>
            AppBuilder.Configure<DiskDigger.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }
}
