/*
 * Detects a running copy of the entry application through a named machine-wide mutex. When one is
 * found, it brings the main windows of other processes with the same process name to the front.
 * Only an instance that acquired the mutex keeps a reference to it. Dispose therefore releases the
 * mutex only in that case, and does nothing if TryBringExistingAppToFront was never called.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using LanriRen.WindowsDesktop.App.Internal.Win32;

namespace LanriRen.WindowsDesktop.App.Internal;

internal sealed class SingleAppInstance : IDisposable
{
    private Mutex? _mutex;

    public bool TryBringExistingAppToFront()
    {
        bool wasBroughtToFront = false;

        var entryAssembly = Assembly.GetEntryAssembly()!;
        // The mutex name comes from the entry assembly's GuidAttribute, else its file path, so
        // copies of the same build share one name.
        var guid = entryAssembly.GetCustomAttribute<GuidAttribute>()?.Value ?? entryAssembly.Location;
        
        _mutex = new Mutex(false, $@"Global\{guid}");
        bool ownsMutex;
        try
        {
            // A zero timeout tests ownership without blocking; true means no other instance holds
            // the mutex.
            ownsMutex = _mutex.WaitOne(millisecondsTimeout: 0, exitContext: true);
        }
        catch (AbandonedMutexException)
        {
            // The previous instance ended without releasing it: this instance owns it now.
            ownsMutex = true;
        }

        if (!ownsMutex)
        {
            // Processes are visited oldest first; the result records whether any window came
            // forward, and once one has, later results are ignored but their windows are still
            // raised.
            foreach (var process in GetExistingProcesses().OrderBy(p => p.StartTime))
            {
                if (wasBroughtToFront is false)
                {
                    wasBroughtToFront = User32.BringWindowToFront(process.MainWindowHandle);
                }
                else
                {
                    User32.BringWindowToFront(process.MainWindowHandle);
                }
            }

            // Dropped so Dispose does not try to release a mutex this instance never acquired.
            _mutex = null;
        }

        // False when this instance owns the mutex or when no window could be raised, so the caller
        // goes on starting up.
        return wasBroughtToFront;
    }
    
    public void Dispose()
    {
        _mutex?.ReleaseMutex();
    }
    
    private static IEnumerable<Process> GetExistingProcesses()
    {
        string processName = Process.GetCurrentProcess().ProcessName;
        foreach (var process in Process.GetProcessesByName(processName))
        {
            if (process.Id == Environment.ProcessId)
            {
                continue;
            }
            
            yield return process;
        }
    }
}
