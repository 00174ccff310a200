/*
 * Negates a bool for WPF bindings in both directions, so the converter is its own inverse.
 */
using System.Globalization;
using System.Windows.Data;

namespace dradavio.Services
{
    /// <summary>Converter that inverts a System.Boolean value.</summary>
    public class InverseBoolConverter : IValueConverter
    {
        /// <inheritdoc />
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any non-bool value, null included, converts to true.
            return !(value is bool b) || !b;
        }

        /// <inheritdoc />
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(value is bool b) || !b;
        }
    }
}
