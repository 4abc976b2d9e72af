/*
 * Carries the view model active after a navigation and any exception it failed with; a true
 * WasException tells nullable analysis that Exception is non-null.
 */
using System.Diagnostics.CodeAnalysis;

namespace LanriRen.WindowsDesktop.App.Navigation;

public sealed class NavigatedEventArgs : EventArgs
{
    public object ActiveViewModel { get; }

    [MemberNotNullWhen(true, nameof(Exception))]
    public bool WasException => Exception is not null;

    public Exception? Exception { get; }

    public NavigatedEventArgs(object viewModel, Exception? exception)
    {
        ActiveViewModel = viewModel;
        Exception = exception;
    }
}
