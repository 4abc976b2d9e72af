using System.Diagnostics;
using System.Windows;

namespace LanriRen.WindowsDesktop.App.View.Utils;

/// <summary>
/// Freezable, so it can sit in resources and still take part in binding, giving elements outside
/// the visual tree a way to reach Data.
/// </summary>
public sealed class BindingProxy : Freezable
{
    public static readonly DependencyProperty DataProperty;

    static BindingProxy()
    {
        void onDataChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((BindingProxy)d).DataChanged(e.OldValue, e.NewValue);
        }

        DataProperty = DependencyProperty.Register(nameof(Data), typeof(object), typeof(BindingProxy), new PropertyMetadata(onDataChanged));
    }

    public bool BreakOnChanged { get; set; }

    public object Data
    {
        get => GetValue(DataProperty);
        set => SetValue(DataProperty, value);
    }

    protected override Freezable CreateInstanceCore() => new BindingProxy();

    /// <summary>
    /// Breaks into the debugger only when BreakOnChanged is set and a debugger is attached;
    /// otherwise a change has no effect.
    /// </summary>
    private void DataChanged(object oldValue, object newValue)
    {
        if (BreakOnChanged && Debugger.IsAttached)
        {
            Debugger.Break();
        }
    }
}
