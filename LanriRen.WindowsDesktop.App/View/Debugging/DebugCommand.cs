/*
 * Wraps an optional ICommand so that, with a debugger attached, execution stops before CanExecute
 * or Execute is forwarded. Break flags live in two static DebugBreackCondition tables keyed by
 * Group. Every instance with the same Group therefore shares its flags, and every instance with a
 * null Group shares one random key for the process. ProvideValue hooks Unloaded on the element
 * found from the markup target, and that event clears the flags of a named group. The flags can be
 * set in markup, for example with BreakExecute or Group.
 */
#nullable enable

using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;

namespace LanriRen.WindowsDesktop.App.View.Debugging;

[MarkupExtensionReturnType(typeof(DebugCommand))]
public sealed class DebugCommand :
    MarkupExtension,
    ICommand
{
    private static string GlobalGroup { get; } = Guid.NewGuid().ToString();
    /// <summary>
    /// With no explicit setting for a group, Execute breaks and CanExecute does not.
    /// </summary>
    private static readonly DebugBreackCondition _executeBreakCondition = new(true);
    private static readonly DebugBreackCondition _canExecuteBreakCondition = new(false);

    public event EventHandler? CanExecuteChanged
    {
        // The source is chosen from RealCommand at the time of subscription. Without a wrapped
        // command, handlers go to CommandManager.RequerySuggested, and removal must see the same
        // RealCommand to detach from the same source.
        add
        {
            if (RealCommand is null)
                CommandManager.RequerySuggested += value;
            else
                RealCommand.CanExecuteChanged += value;
        }
        remove
        {
            if (RealCommand is null)
                CommandManager.RequerySuggested -= value;
            else
                RealCommand.CanExecuteChanged -= value;
        }
    }

    public bool Break
    {
        get => BreakExecute || BreakCanExecute;
        // Setting Break writes both flags, and reading it is true if either flag is on.
        set => BreakExecute = BreakCanExecute = value;
    }

    public bool BreakExecute
    {
        // A null Group falls back to a GUID made once per process, so unnamed instances never
        // share flags with a named group.
        get => _executeBreakCondition.ShouldBreak(Group ?? GlobalGroup);
        set => _executeBreakCondition.SetShouldBreak(Group ?? GlobalGroup, value);
    }

    public bool BreakCanExecute
    {
        get => _canExecuteBreakCondition.ShouldBreak(Group ?? GlobalGroup);
        set => _canExecuteBreakCondition.SetShouldBreak(Group ?? GlobalGroup, value);
    }

    public string? Group { get; set; }
    public ICommand? RealCommand { get; set; }


    public bool CanExecute(object? parameter)
    {
        if (Debugger.IsAttached && BreakCanExecute)
            Debugger.Break();

        // With no wrapped command, the command always counts as executable.
        return RealCommand?.CanExecute(parameter) ?? true;
    }

    public void Execute(object? parameter)
    {
        if (Debugger.IsAttached && BreakExecute)
            Debugger.Break();

        RealCommand?.Execute(parameter);
    }

    /// <summary>
    /// Only named groups are cleared; the GlobalGroup entry is never removed.
    /// </summary>
    private void Reset()
    {
        if (Group is not null)
        {
            _executeBreakCondition.Reset(Group);
            _canExecuteBreakCondition.Reset(Group);
        }
    }


    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // The target comes from the XAML provide-value service. The element whose Unloaded event
        // resets the group is the one VisualTreeUtils.FindParent returns.
        DependencyObject? target = MarkupServiceProviderExtensions.GetProvideValueTarget(serviceProvider).TargetObject as DependencyObject;

        var element = VisualTreeUtils.FindParent<FrameworkElement?>(target);
        if (element is not null)
        {
            element.Unloaded += OnElementUnloaded;
        }

        return this;

        void OnElementUnloaded(object sender, RoutedEventArgs e)
        {
            // The handler detaches itself, so each subscription resets the group only once.
            element!.Unloaded -= OnElementUnloaded;
            Reset();
        }
    }
}
