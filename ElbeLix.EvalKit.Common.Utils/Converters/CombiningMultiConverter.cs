using System;
using System.Linq;
using System.Windows.Data;
using System.Globalization;

namespace ElbeLix.EvalKit.Common.Utils.Converters
{
    /// <summary>
    /// Multi bindings values returned by different other multi value converters
    /// The paramter determines the list of values to be passed to to the Converter "A".
    /// All remaining values will be provided to the Converter "B".
    /// </summary>
    public class CombiningMultiConverter : BaseConverter, IMultiValueConverter
    {
        /// <summary>
        /// Multi bindings values returned by different other multi value converters
        /// </summary>
        public IMultiValueConverter? A { get; set; }

        /// <summary>
        /// Multi bindings values returned by different other multi value converters
        /// </summary>
        public IMultiValueConverter? B { get; set; }

        public object Convert(object?[]? values, Type targetType, object? parameter, CultureInfo culture)
        {
            // If either converter is missing, the result is 0 and not a converted value.
            if (A == null || B == null)
            {
                return 0;
            }

            // The parameter is the count of leading values for A. With parameter 2 and values [v0,
            // v1, v2, v3], A gets [v0, v1] and B gets [resultA, v2, v3].
            int numValuesForConverterA = ConvertToInt(parameter);

            object?[] aParams = values.Take(numValuesForConverterA).ToArray();
            // The same parameter, that is the count, is also forwarded to A and B.
            object? aResult = A.Convert(aParams, targetType, parameter, culture);

            // If the count exceeds the number of values, B receives only A's result. A null values
            // array throws.
            object?[] bParams = values.Skip(numValuesForConverterA).Prepend(aResult).ToArray();
            return B.Convert(bParams, targetType, parameter, culture);
        }

        public object?[] ConvertBack(object? value, Type[] targetType, object? parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
