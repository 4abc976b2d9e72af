/*
 * Pushes one shared set of font values into the font properties of controls and text blocks.
 * FontTheme is an inheritable attached property, so an element and its descendants receive it. The
 * change callback then removes the bindings the previous theme made on each such element and binds
 * that element's five font properties to the new theme. Only properties given a local value on the
 * theme are bound, and elements that are neither Control nor TextBlock are left alone.
 */
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;

namespace LanriRen.WindowsDesktop.App.View;

public class FontTheme : Freezable
{
    /// <summary>
    /// One cached "(0)" path per theme property, shared by all instances; only UpdateBinding adds
    /// entries, and only for the five font properties.
    /// </summary>
    private static readonly ConcurrentDictionary<DependencyProperty, PropertyPath> _propertyPathCache = [];

    /// <summary>
    /// Inherits lets the value flow down the tree, so the change callback also runs for descendants
    /// that pick the theme up.
    /// </summary>
    public static readonly DependencyProperty FontThemeProperty = DependencyProperty.RegisterAttached(
            "FontTheme", typeof(FontTheme), typeof(FontTheme),
            new FrameworkPropertyMetadata(OnFontThemeChanged)
            {
                Inherits = true
            });

    /// <summary>
    /// These defaults mirror the system message font, but a default alone is never pushed to a
    /// target, since UpdateBinding requires a local value.
    /// </summary>
    public static readonly DependencyProperty FontWeightProperty = DependencyProperty.Register(
            nameof(FontWeight), typeof(FontWeight), typeof(FontTheme),
            new PropertyMetadata(SystemFonts.MessageFontWeight));

    public static readonly DependencyProperty FontStyleProperty = DependencyProperty.Register(
            nameof(FontStyle), typeof(FontStyle), typeof(FontTheme),
            new PropertyMetadata(SystemFonts.MessageFontStyle));

    public static readonly DependencyProperty FontStretchProperty = DependencyProperty.Register(
            nameof(FontStretch), typeof(FontStretch), typeof(FontTheme),
            new PropertyMetadata(TextElement.FontStretchProperty.DefaultMetadata.DefaultValue));

    public static readonly DependencyProperty FontSizeProperty = DependencyProperty.Register(
            nameof(FontSize), typeof(double), typeof(FontTheme),
            new PropertyMetadata(SystemFonts.MessageFontSize));

    public static readonly DependencyProperty FontFamilyProperty = DependencyProperty.Register(
            nameof(FontFamily), typeof(System.Windows.Media.FontFamily), typeof(FontTheme),
            new PropertyMetadata(SystemFonts.MessageFontFamily));

    /// <summary>
    /// The old theme removes only bindings whose Source is itself, so switching themes leaves no
    /// stale binding and bindings from elsewhere survive; a null old or new value skips that step.
    /// </summary>
    private static void OnFontThemeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        FontTheme settings;

        if ((settings = e.OldValue as FontTheme) != null)
        {
            settings.ClearBindings(d);
        }

        if ((settings = e.NewValue as FontTheme) != null)
        {
            settings.SetBindings(d);
        }
    }

    public static FontTheme GetFontTheme(DependencyObject owner) => owner.GetValue(FontThemeProperty) as FontTheme;

    public static void SetFontTheme(DependencyObject owner, FontTheme value) => owner.SetValue(FontThemeProperty, value);

    public FontWeight FontWeight
    {
        get => (FontWeight)GetValue(FontWeightProperty);
        set => SetValue(FontWeightProperty, value);
    }

    public FontStyle FontStyle
    {
        get => (FontStyle)GetValue(FontStyleProperty);
        set => SetValue(FontStyleProperty, value);
    }

    public FontStretch FontStretch
    {
        get => (FontStretch)GetValue(FontStretchProperty);
        set => SetValue(FontStretchProperty, value);
    }

    public double FontSize
    {
        get => (double)GetValue(FontSizeProperty);
        set => SetValue(FontSizeProperty, value);
    }

    public System.Windows.Media.FontFamily FontFamily
    {
        get => GetValue(FontFamilyProperty) as System.Windows.Media.FontFamily;
        set => SetValue(FontFamilyProperty, value);
    }

    private void ClearBindings(DependencyObject target)
    {
        if (target is Control)
        {
            ClearBinding(target, Control.FontWeightProperty);
            ClearBinding(target, Control.FontStyleProperty);
            ClearBinding(target, Control.FontStretchProperty);
            ClearBinding(target, Control.FontSizeProperty);
            ClearBinding(target, Control.FontFamilyProperty);
        }
        else if (target is TextBlock)
        {
            ClearBinding(target, TextBlock.FontWeightProperty);
            ClearBinding(target, TextBlock.FontStyleProperty);
            ClearBinding(target, TextBlock.FontStretchProperty);
            ClearBinding(target, TextBlock.FontSizeProperty);
            ClearBinding(target, TextBlock.FontFamilyProperty);
        }
    }

    /// <summary>
    /// What gets bound is fixed when the theme is attached. A theme property first set later stays
    /// unbound on this target until the theme is reattached, while later changes to an already
    /// bound property flow through the binding.
    /// </summary>
    private void SetBindings(DependencyObject target)
    {
        if (target is Control)
        {
            UpdateBinding(target, Control.FontWeightProperty, FontWeightProperty);
            UpdateBinding(target, Control.FontStyleProperty, FontStyleProperty);
            UpdateBinding(target, Control.FontStretchProperty, FontStretchProperty);
            UpdateBinding(target, Control.FontSizeProperty, FontSizeProperty);
            UpdateBinding(target, Control.FontFamilyProperty, FontFamilyProperty);
        }
        else if (target is TextBlock)
        {
            UpdateBinding(target, TextBlock.FontWeightProperty, FontWeightProperty);
            UpdateBinding(target, TextBlock.FontStyleProperty, FontStyleProperty);
            UpdateBinding(target, TextBlock.FontStretchProperty, FontStretchProperty);
            UpdateBinding(target, TextBlock.FontSizeProperty, FontSizeProperty);
            UpdateBinding(target, TextBlock.FontFamilyProperty, FontFamilyProperty);
        }
    }

    private void UpdateBinding(DependencyObject target, DependencyProperty targetProperty, DependencyProperty sourceProperty)
    {
        PropertyPath propertyPath = _propertyPathCache.GetOrAdd(sourceProperty, p => new PropertyPath("(0)", p));

        // ReadLocalValue sees a value set in XAML, in code or by a binding on the theme; a value
        // coming only from the registered default counts as unset.
        if (ReadLocalValue(sourceProperty) == DependencyProperty.UnsetValue)
        {
            // We should clear our binding if value of underlying property is not set.
            ClearBinding(target, targetProperty);
        }
        else
        {
            // Making the theme the Source is what lets ClearBinding recognize these bindings
            // later.
            Binding binding = new()
            {
                Source = this,
                Path = propertyPath
            };

            BindingOperations.SetBinding(target, targetProperty, binding);
        }
    }

    private void ClearBinding(DependencyObject target, DependencyProperty targetProperty)
    {
        // GetBinding gives null when no Binding is set, so nothing is cleared in that case.
        Binding existing = BindingOperations.GetBinding(target, targetProperty);

        if (existing != null && existing.Source == this)
        {
            BindingOperations.ClearBinding(target, targetProperty);
        }
    }

    /// <summary>
    /// Freezable calls this to create new instances, for example when cloning.
    /// </summary>
    protected override Freezable CreateInstanceCore() => new FontTheme();
}
