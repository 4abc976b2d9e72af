using System.Threading;
using System.Threading.Tasks;

namespace LanriRen.WindowsDesktop.App;

/// <summary>
/// Used by <see cref="LanriRenApplication"/> to notify of application lifecycle events.
/// </summary>
public interface IAppObserver
{
    /// <summary>
    /// Called when the application is started.
    /// </summary>
    /// <returns>A task representing the operation.</returns>
    Task OnStartedAsync() => Task.CompletedTask;

    /// <summary>
    /// Called when the application is activated.
    /// </summary>
    /// <returns>A task representing the operation.</returns>
    Task OnActivatedAsync() => Task.CompletedTask;

    /// <summary>
    /// Called when the application is deactivated.
    /// </summary>
    /// <returns>A task representing the operation.</returns>
    Task OnDeactivatedAsync() => Task.CompletedTask;

    /// <summary>
    /// Called when the application is being closed.
    /// </summary>
    /// <param name="reason">The reason why the application is being closed.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>
    ///     <see langword="true"/> if the application can close; otherwise the shutdown request is cancelled.
    /// </returns>
    Task<bool> OnClosingAsync(AppClosingReason reason, CancellationToken cancellationToken = default) => Task.FromResult(true);

    /// <summary>
    /// Called when the application is closed.
    /// </summary>
    /// <returns>A task representing the operation.</returns>
    Task OnClosedAsync() => Task.CompletedTask;

    /// <summary>
    /// Called when the application is exiting.
    /// </summary>
    /// <param name="existCode">The exit code.</param>
    void OnExit(int existCode) { }
}
