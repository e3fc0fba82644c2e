using System.Reflection;
using App.Errors;
using FileFormats;
using Messages = Framework.Messages;

namespace ViewModels
{
    public class AboutViewModel : ViewModelBase
    {
        public string GetProductName()
        {
            return AppSettings.BasePath;
        }

        public string GetVersion()
        {
            // Each null-conditional step turns a missing assembly, name or version into null, so
            // the Messages.aC() fallback is returned instead.
            string version = Assembly.GetExecutingAssembly()?.GetName()?.Version?.ToString();
            return version ?? Messages.aC();
        }

        public string GetCopyright()
        {
            var copyright = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyCopyrightAttribute>();
            return copyright?.Copyright ?? Messages.aC();
        }
    }
}
