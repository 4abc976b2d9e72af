/*
 * Gives converters number and bool parsing that always uses the invariant culture, so a string
 * such as "1.5" reads with a dot whatever the UI culture is.
 */
using System;
using System.Globalization;

namespace ElbeLix.EvalKit.Common.Utils.Converters
{
  /// <summary>
  /// Basic functionality for all the converters.
  /// </summary>
  public class BaseConverter
  {
      public double ConvertToDouble(object value)
      { 
          return System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
      }

      public int ConvertToInt(object value)
      {
          return System.Convert.ToInt32(value, CultureInfo.InvariantCulture);
      }

      public bool ConvertToBool(object value)
      {
          return System.Convert.ToBoolean(value, CultureInfo.InvariantCulture);
      }

  }
}
