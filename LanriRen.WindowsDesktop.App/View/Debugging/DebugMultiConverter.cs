/*
 * Multi-binding counterpart of DebugConverter. With a debugger attached, it stops before
 * forwarding Convert or ConvertBack to the optional RealConverter. Its flags sit in a separate
 * static table from DebugConverter's, because the base class is closed over this type.
 */
#nullable enable

using System;
using System.Diagnostics;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;

namespace LanriRen.WindowsDesktop.App.View.Debugging;

[MarkupExtensionReturnType(typeof(DebugMultiConverter))]
public sealed class DebugMultiConverter :
    DebugConverterBase<DebugMultiConverter>,
    IMultiValueConverter
{
    public new bool Break
    {
        get => base.Break;
        set => base.Break = value;
    }
    public new bool BreakConvert
    {
        get => base.BreakConvert;
        set => base.BreakConvert = value;
    }
    public new bool BreakConvertBack
    {
        get => base.BreakConvertBack;
        set => base.BreakConvertBack = value;
    }

    public new string? Group
    {
        get => base.Group;
        set => base.Group = value;
    }
    public IMultiValueConverter? RealConverter { get; set; }

    public object? Convert(
        object?[]? values,
        Type targetType,
        object? parameter,
        CultureInfo culture)
    {
        if (Debugger.IsAttached && BreakConvert)
            Debugger.Break();
        // Unlike the single-value version, a missing RealConverter returns null, not the input
        // values.
        return RealConverter?.Convert(values!, targetType, parameter, culture);
    }

    public object?[]? ConvertBack(
        object? value,
        Type[] targetTypes,
        object? parameter,
        CultureInfo culture)
    {
        if (Debugger.IsAttached && BreakConvertBack)
            Debugger.Break();
        // Without a wrapped converter, ConvertBack returns an empty array rather than null.
        return RealConverter is null
            ? Array.Empty<object>()
            : RealConverter.ConvertBack(value, targetTypes, parameter, culture);
    }
}
