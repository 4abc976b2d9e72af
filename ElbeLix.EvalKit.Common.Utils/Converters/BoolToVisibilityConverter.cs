using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ElbeLix.EvalKit.Common.Utils.Converters
{
    /// <summary>
    /// Converts true to Visible and false to Collapsed. It is possible to pass a parameter, which defines how the two boolean values map to Visibility:
    /// - "inverse": switches the mapping of true and false
    /// - "hide": maps false to Hidden instead of Collapsed
    /// </summary>
    public class BoolToVisibilityConverter : BaseConverter, IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            bool isInverse = false;
            bool hide = false;
            // The parameter is searched by ordinal substring, so "inverse,hide" sets both flags
            // and "Inverse" sets neither. Non-string parameters are ignored.
            if ((parameter as string) != null)
            {
                if ((parameter as string).Contains("inverse"))
                {
                    isInverse = true;
                }
                if ((parameter as string).Contains("hide"))
                {
                    hide = true;
                }
            }
            // The value goes through Convert.ToBoolean, so "True" counts as true and null counts
            // as false.
            if (ConvertToBool(value))
            {
                return isInverse
                    ? (hide ? Visibility.Hidden : Visibility.Collapsed)
                    : Visibility.Visible;
            }
            // False with "hide" gives Hidden, false with "inverse" gives Visible, and false with
            // no parameter gives Collapsed.
            return isInverse ? Visibility.Visible : hide ? Visibility.Hidden : Visibility.Collapsed;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
