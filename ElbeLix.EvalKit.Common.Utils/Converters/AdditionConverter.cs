using System;
using System.Globalization;
using System.Windows.Data;
using ElbeLix.EvalKit.Common.Utils.Enums;

namespace ElbeLix.EvalKit.Common.Utils.Converters
{
  /// <summary>
  /// Simple addition converter. 
  /// The parameter passed on binding will be added to the object that derives the binding.
  /// </summary>
  public class AdditionConverter : BaseConverter, IValueConverter
  {
      /// <summary>
      /// Value and parameter are both converted with the invariant culture, so 10 with parameter
      /// "2.5" gives 12.5 as a boxed double.
      /// </summary>
      public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
      {

          double doubleVal = ConvertToDouble(value);
          double doubleParam = ConvertToDouble(parameter);
          return doubleVal + doubleParam;
      }
      public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
      {
          // Inverse of Convert: 12.5 with parameter "2.5" gives back 10.
          double doubleVal = ConvertToDouble(value);
          double doubleParam = ConvertToDouble(parameter);
          return doubleVal - doubleParam;
      }
  }
}
