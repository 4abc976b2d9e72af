namespace LanriRen.WindowsDesktop.App.Navigation;

/// <summary>
/// A navigation that tells which view-model is active and when that changes.
/// </summary>
public interface IObservableNavigationService
{
    event EventHandler<NavigatedEventArgs>? Navigated;

    /// <summary>
    /// Null while no view-model is active.
    /// </summary>
    object? ActiveViewModel { get; }
}
