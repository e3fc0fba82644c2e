using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace Compression
{
    /// <summary>
    /// Binds to the result of a method without parameters, named by the converter parameter: the
    /// view models and items expose their values as Get methods, which a binding path can't call.
    /// </summary>
    public class MethodConverter : IValueConverter
    {
        public static readonly MethodConverter Instance = new MethodConverter();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value?.GetType().GetMethod((string)parameter, Type.EmptyTypes)?.Invoke(value, null);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
