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
        /// Edits go to the object ScanFilter.A returns for source, and GetOptions hands back that
        /// same object.
        /// </summary>
        public ScanOptionsViewModel(ScanFilter source)
        {
            options = ScanFilter.A(source);
        }

        public ScanFilter GetOptions()
        {
            return options;
        }

        public string GetMinSizeText()
        {
            return options.B().ToString();
        }

        /// <summary>
        /// Text that EndianConverter.C throws on is stored as size 0 rather than rejected, so a bad
        /// entry silently clears the minimum.
        /// </summary>
        public void SetMinSize(string value)
        {
            long size = 0;
            try
            {
                size = EndianConverter.C(value);
            }
            catch
            {
            }
            options.A(size);
        }

        public string GetMaxSizeText()
        {
            return options.C().ToString();
        }

        /// <summary>
        /// Parse failures store 0 here too, in the same way as the minimum.
        /// </summary>
        public void SetMaxSize(string value)
        {
            long size = 0;
            try
            {
                size = EndianConverter.C(value);
            }
            catch
            {
            }
            options.a(size);
        }

        /// <summary>
        /// Each option pairs a getter and a setter on different ScanFilter members (c/b, e/D, a/a,
        /// b/B). Change both halves of a pair together.
        /// </summary>
        public bool GetOptionOne()
        {
            return options.c();
        }

        public void SetOptionOne(bool value)
        {
            options.b(value);
            OnPropertyChanged(Messages.agd());
        }

        public bool GetOptionTwo()
        {
            return options.e();
        }

        public void SetOptionTwo(bool value)
        {
            options.D(value);
            OnPropertyChanged(Messages.agE());
        }

        public bool GetOptionThree()
        {
            return options.a();
        }

        public void SetOptionThree(bool value)
        {
            options.a(value);
            OnPropertyChanged(Messages.age());
        }

        public bool GetOptionFour()
        {
            return options.b();
        }

        public void SetOptionFour(bool value)
        {
            options.B(value);
            OnPropertyChanged(Messages.agF());
        }
    }
}
