/*
 * Combines several bound booleans into one Visibility. The starting result is Collapsed, or
 * Visible when the parameter contains "VISIBLE" in any case. When the condition holds, the result
 * flips: Visible becomes Hidden and Collapsed becomes Visible. In "PAIRS" mode the condition is
 * that some pair is entirely true; otherwise every value must be true.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Linq;

namespace ElbeLix.EvalKit.Common.Utils.Converters
{
    public class MultiBooleanToVisibilityConverter : BaseConverter, IMultiValueConverter
    {
        public object Convert(object?[]? values, Type targetType, object? parameter, CultureInfo culture)
        {
            var result = (parameter as string ?? "").ToUpper().Contains("VISIBLE")
                ? Visibility.Visible
                : Visibility.Collapsed;

            if (parameter as string != null && (parameter as string).ToUpper().Contains("PAIRS"))
            {
                bool flag = false;
                // Pairs are taken as (0,1), (2,3) and so on, and an odd trailing value is ignored.
                // Example: [true, false, true, true] matches on the second pair.
                for (int i = 0; i < values.Count() / 2; i++)
                {
                    if (values[i * 2] is bool && (bool)values[i * 2] && values[i * 2 + 1] is bool && (bool)values[i * 2 + 1])
                        flag = true;
                }
                if (flag)
                    result = result == Visibility.Visible ? Visibility.Hidden : Visibility.Visible;
            }
            else if (values.All(x => x is bool && (bool)x))
            {
                // All returns true for an empty array, so binding no values also flips the result.
                result = result == Visibility.Visible ? Visibility.Hidden : Visibility.Visible;
            }

            return result;
        }

        public object?[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
