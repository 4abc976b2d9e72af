/*
 * Turns a bound boolean into a ScrollBarVisibility. By default true gives Visible and false gives
 * Disabled. The parameter string can swap that mapping with "inverse", and can use Hidden in place
 * of Disabled with "hide".
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;

namespace ElbeLix.EvalKit.Common.Utils.Converters
{
    public class BoolToScrollbarVisibilityConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            bool isInverse = false;
            bool hide = false;
            // The checks look for substrings and are case-sensitive, so "inverse,hide" sets both
            // flags and "Inverse" sets neither.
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
            // Convert.ToBoolean reads null as false and parses strings such as "True". Values it
            // cannot convert throw.
            if (ConvertToBool(value))
            {
                return isInverse
                    ? (hide ? ScrollBarVisibility.Hidden : ScrollBarVisibility.Disabled)
                    : ScrollBarVisibility.Visible;
            }
            // Example: false with "inverse" gives Visible, and false with "hide" alone gives
            // Hidden.
            return isInverse ? ScrollBarVisibility.Visible : hide ? ScrollBarVisibility.Hidden : ScrollBarVisibility.Disabled;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        public bool ConvertToBool(object? value)
        {
            return System.Convert.ToBoolean(value, CultureInfo.InvariantCulture);
        }
    }
}
