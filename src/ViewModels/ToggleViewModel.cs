using App.Errors;
using FileFormats;
using Messages = Framework.Messages;

namespace ViewModels
{
    public class ToggleViewModel : ViewModelBase
    {
        private readonly string label;

        public ToggleViewModel(string label)
        {
            this.label = label;
        }

        public string GetLabel()
        {
            return label;
        }

        public bool GetEnabled()
        {
            return AppSettings.UseCache;
        }

        /// <summary>
        /// The value lives in the static AppSettings.UseCache, so every instance shares it. Only
        /// this instance's bindings are notified.
        /// </summary>
        public void SetEnabled(bool value)
        {
            AppSettings.UseCache = value;
            OnPropertyChanged(Messages.agD());
        }
    }
}
