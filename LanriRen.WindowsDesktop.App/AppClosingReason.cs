namespace LanriRen.WindowsDesktop.App;

/// <summary>
/// The reason why the application is being closed (see <see cref="IAppObserver.OnClosingAsync"/>).
/// </summary>
public enum AppClosingReason
{
    /// <summary>
    /// Values follow declaration order, 0 to 3; reordering changes them.
    /// </summary>
    ManuallyClose,
    WindowClosing,
    LogoffSession,
    ShutdownSessions,
}
