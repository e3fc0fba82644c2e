/*
 * Edits a private ScanFilter copy: size text is parsed into minimum and maximum limits, and four
 * boolean switches turn on or off the name, path, minimum-size and maximum-size checks. Callers
 * get the edited object back through GetOptions. Each switch setter writes to ScanFilter first and
 * then raises a change notification.
 */
using App.Errors;
using FileFormats;
using Imaging;
using Messages = Framework.Messages;

namespace ViewModels
{
    public class ScanOptionsViewModel : ViewModelBase
    {
        private ScanFilter options;

        /// <summary>
        /// Edits go to the object ScanFilter.Copy returns for source, and GetOptions hands back that
        /// same object.
        /// </summary>
        public ScanOptionsViewModel(ScanFilter source)
        {
            options = ScanFilter.Copy(source);
        }

        public ScanFilter GetOptions()
        {
            return options;
        }

        public string GetMinSizeText()
        {
            return options.MinimumSize().ToString();
        }

        public void SetMinSize(string value)
        {
            // Starts at 0, so if EndianConverter.ParseSize throws, the minimum is stored as 0 and
            // the earlier value is not kept.
            long size = 0;
            try
            {
                size = EndianConverter.ParseSize(value);
            }
            catch
            {
            }
            // This runs even after a failed parse, so every call overwrites the minimum.
            options.SetMinimumSize(size);
        }

        public string GetMaxSizeText()
        {
            return options.MaximumSize().ToString();
        }

        public void SetMaxSize(string value)
        {
            // Follows the same rule as SetMinSize: if the parse throws, the maximum becomes 0.
            long size = 0;
            try
            {
                size = EndianConverter.ParseSize(value);
            }
            catch
            {
            }
            // Neither size setter raises a change notification, unlike the four switch setters.
            options.SetMaximumSize(size);
        }

        /// <summary>
        /// Each option pairs a getter and a setter on ScanFilter: the name, path, minimum-size and
        /// maximum-size switches.
        /// </summary>
        public bool GetOptionOne()
        {
            return options.IsNameFilterEnabled();
        }

        public void SetOptionOne(bool value)
        {
            options.SetNameFilterEnabled(value);
            OnPropertyChanged(Messages.agd());
        }

        public bool GetOptionTwo()
        {
            return options.IsPathFilterEnabled();
        }

        public void SetOptionTwo(bool value)
        {
            options.SetPathFilterEnabled(value);
            OnPropertyChanged(Messages.agE());
        }

        public bool GetOptionThree()
        {
            return options.IsMinimumSizeEnabled();
        }

        public void SetOptionThree(bool value)
        {
            options.SetMinimumSizeEnabled(value);
            OnPropertyChanged(Messages.age());
        }

        public bool GetOptionFour()
        {
            return options.IsMaximumSizeEnabled();
        }

        public void SetOptionFour(bool value)
        {
            options.SetMaximumSizeEnabled(value);
            OnPropertyChanged(Messages.agF());
        }
    }
}
