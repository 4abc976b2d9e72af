/*
 * Holds break flags for each group in a concurrent dictionary. A group that was never set, or was
 * reset, falls back to the default given at construction.
 */
#nullable enable

using System.Collections.Concurrent;

namespace LanriRen.WindowsDesktop.App.View.Debugging;

internal sealed class DebugBreackCondition
{
    private readonly bool _default;
    private readonly ConcurrentDictionary<string, bool> _groups = new();

    public DebugBreackCondition(bool @default)
    {
        _default = @default;
    }

    public bool ShouldBreak(string group)
        => _groups.TryGetValue(group, out var value)
            ? value
            : _default;

    /// <summary>
    /// Overwrites any earlier value for the group. Reset removes the entry, so the group reads the
    /// default again.
    /// </summary>
    public void SetShouldBreak(string group, bool value)
        => _groups[group] = value;

    public void Reset(string group)
        => _groups.TryRemove(group, out _);
}
