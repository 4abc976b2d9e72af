/*
 * Wraps three user32 calls behind BringWindowToFront. A minimized window is restored through
 * ShowWindowAsync, and any other window is made the foreground window. The method returns the
 * result of whichever call it makes.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace LanriRen.WindowsDesktop.App.Internal.Win32;

internal static class User32
{
    private const string DllName = "user32.dll";

    [DllImport(DllName)]
    public static extern bool IsIconic(IntPtr hWnd);
    
    [DllImport(DllName, EntryPoint = "ShowWindowAsync")]
    public static extern bool ShowWindow(IntPtr hWnd, ShowWindowFlag nCmdShow);

    [DllImport(DllName)]
    public static extern bool SetForegroundWindow(IntPtr hWnd);

    public static bool BringWindowToFront(IntPtr hWnd)
    {
        if (!IsIconic(hWnd))
            return SetForegroundWindow(hWnd);

        return ShowWindow(hWnd, ShowWindowFlag.RESTORE);
    }
}
