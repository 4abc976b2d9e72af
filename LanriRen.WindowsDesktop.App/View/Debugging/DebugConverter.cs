/*
 * Wraps an optional IValueConverter so that, with a debugger attached, execution stops before
 * Convert or ConvertBack is forwarded. Break flags, Group handling and cleanup on unload come from
 * DebugConverterBase<DebugConverter>. Without a RealConverter, or when it returns null, the input
 * value itself is returned.
 */
#nullable enable

using System;
using System.Diagnostics;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;

namespace LanriRen.WindowsDesktop.App.View.Debugging;

[MarkupExtensionReturnType(typeof(DebugConverter))]
[ValueConversion(typeof(object), typeof(object))]
public sealed class DebugConverter :
    DebugConverterBase<DebugConverter>,
    IValueConverter
{
    /// <summary>
    /// Each redeclared property only forwards to the base property of the same name.
    /// </summary>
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
    public IValueConverter? RealConverter { get; set; }

    public object Convert(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo culture)
    {
        // With no explicit setting for a group, both directions break, because the base tables
        // default to true.
        if (Debugger.IsAttached && BreakConvert)
            Debugger.Break();
        // A null from RealConverter also falls back to the input value.
        return RealConverter?.Convert(value, targetType, parameter, culture) ?? value!;
    }

    public object ConvertBack(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo culture)
    {
        if (Debugger.IsAttached && BreakConvertBack)
            Debugger.Break();
        return RealConverter?.ConvertBack(value, targetType, parameter, culture) ?? value!;
    }
}
