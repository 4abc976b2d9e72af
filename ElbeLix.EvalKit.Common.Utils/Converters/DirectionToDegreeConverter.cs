using System;
using System.Globalization;
using System.Windows.Data;
using ElbeLix.EvalKit.Common.Utils.Enums;

namespace ElbeLix.EvalKit.Common.Utils.Converters
{
  /// <summary>
  /// Converts a Direction to the corresponding rotation in degree for the Triangle symbols.
  /// By default the triangles point to the top.
  /// </summary>
  public class DirectionToDegreeConverter : BaseConverter, IValueConverter
  {
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
      throw new NotImplementedException();
    }

    /// <summary>
    /// Right is 0, Down is 90, Left is 180 and Up is 270. A non-Direction value or an undefined
    /// enum value yields 0, and the result is a boxed int.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      int returnValue = 0;
      if (value is Direction)
      {
        switch ((Direction)value)
        {
          case Direction.Up:
            returnValue = 270;
            break;
          case Direction.Down:
            returnValue = 90;
            break;
          case Direction.Left:
            returnValue = 180;
            break;
          case Direction.Right:
            returnValue = 0;
            break;
          default:
            returnValue = 0;
            break;
        }
      }
      return returnValue;
    }
  }
}
