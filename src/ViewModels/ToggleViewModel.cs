/*
 * Pairs a fixed label with a checkbox value that is kept in AppSettings.UseCache instead of the
 * instance, so each instance reads and writes that same setting.
 */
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

        public string Message => label;

        public bool DontAskAgain
        {
            get => AppSettings.UseCache;
            set
            {
                AppSettings.UseCache = value;
                OnPropertyChanged(Messages.agD());
            }
        }
    }
}
