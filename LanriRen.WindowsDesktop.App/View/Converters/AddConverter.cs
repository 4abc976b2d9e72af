/*
 * Adds the bound value and the converter's Value inside the CalculateConverterBase pipeline. The
 * one-argument constructor lets markup pass the operand by position, for example {AddConverter
 * 10}.
 */
#nullable enable

using System.Windows.Markup;
using LanriRen.WindowsDesktop.App.View.Converters.Base;

namespace LanriRen.WindowsDesktop.App.View.Converters;

[MarkupExtensionReturnType(typeof(AddConverter))]
public sealed class AddConverter :
    CalculateConverterBase
{
    public AddConverter()
    {
    }
    public AddConverter(double value)
    {
        Value = value;
    }

    protected override double Calculate(
        double value1,
        double value2)
        => checked(value1 + value2);
}
