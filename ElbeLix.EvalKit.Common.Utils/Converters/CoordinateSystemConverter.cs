using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using ElbeLix.EvalKit.Common.Utils.Enums;

namespace ElbeLix.EvalKit.Common.Utils.Converters
{
  /// <summary>
  /// Multi Bindings
  /// 0: Object width or height
  /// 1: Value mapped to corresponding dimension
  /// (2: Value corresponding to zero position in screen space, optional, default: 0)
  /// (3: shift, optional, default 0)
  /// </summary>
  public class CoordinateSystemConverter : BaseConverter, IMultiValueConverter
  {
    public object?[]? ConvertBack(object? value, Type[] targetType, object? parameter, CultureInfo culture)
    {
      throw new NotImplementedException();
    }

    /// <summary>
    /// Positive values map into [zero, dim/2], with larger values nearer zero. Negative values map
    /// into [dim/2, dim - zero]. Example: dim 200, zero 0, scale 10, value 5 gives 0.5, then 1 -
    /// 0.5, so 50. Value -5 gives 100 + 100 * 0.5 = 150.
    /// </summary>
    public object Convert(object?[] value, Type targetType, object? parameter, CultureInfo culture)
    {
        // The first two bindings are required; fewer values throws.
        double dim = ConvertToDouble(value[0]);
        double val = ConvertToDouble(value[1]);
        //null args can occur when bindg to a hidden UI element
        double zero = value.Length > 2 ? ConvertToDouble(value[2]) : 0;
        double shift = value.Length > 3 ? ConvertToDouble(value[3]) : 0;
        // Optional bindings 4 and 5 scale positive and negative values. 0 leaves the value
        // unscaled, so it must already be a fraction within -1 to 1.
        double scaleMaxX = value.Length > 4 ? ConvertToDouble(value[4]) : 0;
        double scaleMaxY = value.Length > 5 ? ConvertToDouble(value[5]) : 0;

        //Average dim
        double avgDim = dim / 2;
        // Zero goes to the centre plus shift, whatever the scale.
        if (val == 0)
        {
            return avgDim + shift;
        }

        double lowerDim;
        double upperDim;
        if (val > 0)
        {
            if (scaleMaxX != 0)
            {
                val /= scaleMaxX;
            }
            lowerDim = zero;
            upperDim = avgDim;
            val = 1 - val;
        }
        else
        {
            if (scaleMaxY != 0)
            {
                val /= scaleMaxY;
            }
            lowerDim = avgDim;
            upperDim = dim - zero;
            val = Math.Abs(val);
        }

        return lowerDim + (upperDim - lowerDim) * val + shift;
    }
  }
}
