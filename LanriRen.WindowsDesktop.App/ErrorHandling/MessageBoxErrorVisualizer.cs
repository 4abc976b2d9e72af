/*
 * Shows errors as modal message boxes, each containing one exception's full ToString text, with
 * one box per exception in a list.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

using LanriRen.WindowsDesktop.App.Services;

namespace LanriRen.WindowsDesktop.App.ErrorHandling;

public sealed class MessageBoxErrorVisualizer : ErrorVisualizerBase
{
    public MessageBoxErrorVisualizer(IViewSynchronizer viewSynchronizer)
        : base(viewSynchronizer)
    {
    }

    protected override Task CoreShowErrorAsync(Exception exception, CancellationToken cancellationToken)
    {
        ShowMessageBox(exception);
        return Task.CompletedTask;
    }

    protected override Task CoreShowErrorsAsync(IReadOnlyList<Exception> exceptions, CancellationToken cancellationToken)
    {
        foreach (var exception in exceptions)
            ShowMessageBox(exception);

        return Task.CompletedTask;
    }

    /// <summary>
    /// MessageBox.Show blocks until the box is dismissed, so the returned tasks are already
    /// complete once every box has been closed.
    /// </summary>
    private static void ShowMessageBox(Exception exception) => MessageBox.Show(exception.ToString(), "Exception occured", MessageBoxButton.OK, MessageBoxImage.Error);
}
