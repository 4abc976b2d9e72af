/*
 * Holds the application host for view code; Services is null until Initialize runs, and a second
 * call to Initialize throws.
 */
using System;
using Microsoft.Extensions.Hosting;

namespace LanriRen.WindowsDesktop.App.View;

public static class ViewServiceLocator
{
    private static IHost _host;

    public static IServiceProvider Services => _host?.Services;

    internal static void Initialize(IHost host)
    {
        if (_host != null)
        {
            throw new InvalidOperationException("Already initialized");
        }
        _host = host;
    }
}
