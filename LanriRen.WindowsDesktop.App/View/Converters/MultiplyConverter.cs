/*
 * Multiplies the bound value by the converter's Value inside the CalculateConverterBase pipeline.
 * The one-argument constructor lets markup give the factor by position, for example
 * {MultiplyConverter 2}.
 */
#nullable enable

using System.Windows.Markup;
using LanriRen.WindowsDesktop.App.View.Converters.Base;

namespace LanriRen.WindowsDesktop.App.View.Converters;

[MarkupExtensionReturnType(typeof(MultiplyConverter))]
public sealed class MultiplyConverter :
    CalculateConverterBase
{
    public MultiplyConverter()
    {
    }
    public MultiplyConverter(double value)
    {
        Value = value;
    }

    protected override double Calculate(
        double value1,
        double value2)
        => checked(value1 * value2);
}
