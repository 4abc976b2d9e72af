using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace LanriRen.WindowsDesktop.App.ErrorHandling;

/// <summary>
/// Shows errors to the user.
/// </summary>
public interface IErrorVisualizer
{
    /// <summary>
    /// Shows the error of <paramref name="task"/> when it fails; a later task of the same <paramref name="ownerKey"/> replaces it.
    /// </summary>
    void ObserveTask(object? ownerKey, Task task, bool ignoreCancellation);

    /// <summary>
    /// Shows a single exception. The application's unhandled-exception handlers await this without
    /// a cancellation token.
    /// </summary>
    Task ShowErrorAsync(Exception exception, CancellationToken cancellationToken = default);

    /// <summary>
    /// Shows several exceptions as one request rather than one call per exception.
    /// </summary>
    Task ShowErrorsAsync(IEnumerable<Exception> exceptions, CancellationToken cancellationToken = default);
}
