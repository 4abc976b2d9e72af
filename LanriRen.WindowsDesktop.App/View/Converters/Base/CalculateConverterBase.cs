/*
 * Base for XAML converters that combine a bound number with the Value set in markup, using the
 * Calculate a subclass provides. Because ProvideValue returns the instance itself, it can be
 * written inline in markup.
 */
#nullable enable

using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;
using LanriRen.WindowsDesktop.App.Utils;

namespace LanriRen.WindowsDesktop.App.View.Converters.Base;

/// <summary>
/// Converts a number by calculating it with <see cref="Value"/> (bound value first).
/// </summary>
public abstract class CalculateConverterBase :
    MarkupExtension,
    IValueConverter
{
    public double Value { get; set; }

    /// <summary>
    /// A null binding value leaves the target unchanged. Otherwise the value is converted with the
    /// binding's culture; for example, with Value 2 and a multiplying subclass, a bound 3 becomes
    /// 6.
    /// </summary>
    public object Convert(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo culture)
        => value is null
            ? Binding.DoNothing
            : Boxed.Get(Calculate(System.Convert.ToDouble(value, culture), Value));

    public object ConvertBack(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo culture)
        => throw new NotSupportedException();

    public override object ProvideValue(
        IServiceProvider serviceProvider)
        => this;

    protected abstract double Calculate(
        double value1,
        double value2);
}
