using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace ElbeLix.EvalKit.Presentation.Areas.App.Views
{
    /// <summary>
    /// Turns the values of an oscilloscope channel into the points of a Polyline.
    /// Bindings: 0 values, 1 number of visible values, 2 value scale, 3 offset, 4 width, 5 height of the plot.
    /// The newest value lies on the right edge, the width holds the visible number of values; 0 lies on the
    /// bottom edge and 5 / scale (in the channel's unit) on the top edge, the value OscilloscopeViewModel.ValueScale1Max labels it with.
    /// </summary>
    public class ValuesToPointsConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            var points = new PointCollection();
            if (values.Length < 6 || values[0] is not IList<double> data || data.Count == 0)
            {
                return points;
            }

            // A missing count or a count below 2 falls back to plotting every value.
            double visible = values[1] is double count && count >= 2 ? count : data.Count;
            double scale = values[2] is double s ? s : 1;
            double offset = values[3] is double o ? o : 0;
            double width = values[4] is double w ? w : 0;
            double height = values[5] is double h ? h : 0;

            // Math.Max keeps the divisor at least 1 when only one value is plotted. With width 400
            // and 5 visible values, step is 100 and x runs 0, 100, …, 400.
            double step = width / Math.Max(1, visible - 1);
            // Only the newest "visible" values are drawn; older ones drop off the left edge.
            for (int i = Math.Max(0, data.Count - (int)visible); i < data.Count; i++)
            {
                // With scale 1, offset 0 and height 200, the value 2.5 gives y = 200 − 2.5·200/5 =
                // 100, which is mid-height. Values are not clamped, so anything beyond 0 or
                // 5/scale is drawn outside the plot.
                points.Add(new Point(width - (data.Count - 1 - i) * step, height - (data[i] + offset) * scale * height / 5.0));
            }

            return points;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            // The conversion only runs one way.
            throw new NotSupportedException();
        }
    }
}
