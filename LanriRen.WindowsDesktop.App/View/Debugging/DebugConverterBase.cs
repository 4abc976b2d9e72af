/*
 * Shares break-flag storage and cleanup among debug converters. Flags live in two static
 * DebugBreackCondition tables keyed by Group. Because of the self-referencing TThis parameter,
 * each closed type, such as DebugConverterBase<DebugConverter>, has its own statics, so
 * single-value and multi-value converters never share flags. ProvideValue subscribes to the
 * Unloaded event of the element found from the markup target, and that event clears the flags of a
 * named group.
 */
#nullable enable

using System;
using System.Windows;
using System.Windows.Markup;

namespace LanriRen.WindowsDesktop.App.View.Debugging;

public abstract class DebugConverterBase<TThis> :
    MarkupExtension
    where TThis : DebugConverterBase<TThis>
{
    private static string GlobalGroup { get; } = Guid.NewGuid().ToString();
    /// <summary>
    /// Both directions break by default for any group with no explicit setting.
    /// </summary>
    private static readonly DebugBreackCondition _convertBreakCondition = new(true);
    private static readonly DebugBreackCondition _convertBackBreakCondition = new(true);

    public bool Break
    {
        get => BreakConvert || BreakConvertBack;
        // Assigning Break sets both flags to one value; reading it returns true if either flag is
        // on.
        set => BreakConvert = BreakConvertBack = value;
    }
    public bool BreakConvert
    {
        get => _convertBreakCondition.ShouldBreak(Group ?? GlobalGroup);
        // A null Group uses the random GUID of this closed type, which every unnamed instance of
        // that type shares.
        set => _convertBreakCondition.SetShouldBreak(Group ?? GlobalGroup, value);
    }
    public bool BreakConvertBack
    {
        get => _convertBackBreakCondition.ShouldBreak(Group ?? GlobalGroup);
        set => _convertBackBreakCondition.SetShouldBreak(Group ?? GlobalGroup, value);
    }

    public string? Group { get; set; }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        DependencyObject? target = MarkupServiceProviderExtensions.GetProvideValueTarget(serviceProvider).TargetObject as DependencyObject;

        var element = VisualTreeUtils.FindParent<FrameworkElement?>(target);
        if (element is not null)
        {
            element.Unloaded += OnElementUnloaded;
        }

        return this;

        void OnElementUnloaded(object sender, RoutedEventArgs e)
        {
            // The handler detaches first, so one subscription triggers one reset.
            element!.Unloaded -= OnElementUnloaded;
            Reset();
        }
    }
    /// <summary>
    /// Removing the entries returns a named group to the defaults. The GlobalGroup entry is never
    /// removed.
    /// </summary>
    private void Reset()
    {
        if (Group is not null)
        {
            _convertBreakCondition.Reset(Group);
            _convertBackBreakCondition.Reset(Group);
        }
    }
}
