namespace LanriRen.WindowsDesktop.App.Internal.Win32;

/// <summary>
/// The nCmdShow values of ShowWindow (SW_*) that are used.
/// </summary>
internal enum ShowWindowFlag
{
    /// <summary>
    /// Restores a minimized or maximized window to its normal size and position.
    /// </summary>
    RESTORE = 9,
}
