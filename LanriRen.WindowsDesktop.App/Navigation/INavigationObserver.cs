namespace LanriRen.WindowsDesktop.App.Navigation;

/// <summary>
/// Every member has a default body, so an implementer overrides only the hooks it needs. The
/// defaults let navigation go on (true) and otherwise do nothing. Default interface members are not
/// inherited by the implementing class, so they can only be called through an INavigationObserver
/// reference. The Activat* hooks receive the view model being replaced, and the Deactivat* hooks
/// receive the one replacing it. A false from either *ing hook cancels the navigation, and each
/// *Canceled hook also receives the exception that ended it.
/// </summary>
public interface INavigationObserver
{
    /// <summary>
    /// Called before the <paramref name="previousViewModel"/> is replaced by the current view model.<br/>
    /// The implementation can return <see langword="true"/> if the navigation process should continue
    /// or <see langword="false"/> if the navigation should be canceled.
    /// </summary>
    /// <param name="previousViewModel">The current view model which may be replaced.</param>
    /// <param name="cancellationToken">Optional <see cref="CancellationToken"/>.</param>
    Task<bool> OnActivatingAsync(object previousViewModel, CancellationToken cancellationToken = default) =>
        Task.FromResult(true);

    /// <summary>
    /// Called when the <paramref name="previousViewModel"/> has been replaced by the current view model.
    /// </summary>
    /// <param name="previousViewModel">The replaced view model.</param>
    /// <param name="cancellationToken">Optional <see cref="CancellationToken"/>.</param>
    Task OnActivatedAsync(object previousViewModel, CancellationToken cancellationToken = default) =>
        Task.CompletedTask;

    /// <summary>
    /// Called when the navigation to the current view model was canceled with the exception
    /// given by the parameter <paramref name="exception"/>.
    /// </summary>
    /// <param name="previousViewModel">The current view model which may be replaced.</param>
    /// <param name="cancellationToken">Optional <see cref="CancellationToken"/>.</param>
    Task OnActivationCanceledAsync(
        object previousViewModel,
        Exception exception,
        CancellationToken cancellationToken = default) =>
        Task.CompletedTask;
    
    /// <summary>
    /// Called before the active view model is replaced by the <paramref name="followingViewModel"/>.<br/>
    /// The implementation can return <see langword="true"/> if the navigation process should continue
    /// or <see langword="false"/> if the navigation should be canceled.
    /// </summary>
    /// <param name="followingViewModel">The follow-up view model which will replaced the active view model.</param>
    /// <param name="cancellationToken">Optional <see cref="CancellationToken"/>.</param>
    Task<bool> OnDeactivatingAsync(object followingViewModel, CancellationToken cancellationToken = default) =>
        Task.FromResult(true);

    /// <summary>
    /// Called after the active view model has been replaced by the <paramref name="followingViewModel"/>.
    /// </summary>
    /// <param name="followingViewModel">The current view model which already replaced the active view model.</param>
    /// <param name="cancellationToken">Optional <see cref="CancellationToken"/>.</param>
    Task OnDeactivatedAsync(object followingViewModel, CancellationToken cancellationToken = default) =>
        Task.CompletedTask;

    /// <summary>
    /// Called when the navigation to the <paramref name="followingViewModel"/> was canceled with the exception
    /// given by the parameter <paramref name="exception"/>.
    /// </summary>
    /// <param name="followingViewModel">The follow-up view model which will replaced the active view model.</param>
    /// <param name="cancellationToken">Optional <see cref="CancellationToken"/>.</param>
    Task OnDeactivationCanceledAsync(
        object followingViewModel,
        Exception exception,
        CancellationToken cancellationToken = default) =>
        Task.CompletedTask;
}
