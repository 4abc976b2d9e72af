/*
 * Supplies logical AND as the Combine step of CombineBoolConverterBase; the & operator evaluates
 * both operands.
 */
#nullable enable

using System.Windows.Markup;
using LanriRen.WindowsDesktop.App.View.Converters.Base;

namespace LanriRen.WindowsDesktop.App.View.Converters;

[MarkupExtensionReturnType(typeof(AndConverter))]
public sealed class AndConverter :
    CombineBoolConverterBase
{
    protected override bool Combine(bool value1, bool value2)
        => value1 & value2;
}
