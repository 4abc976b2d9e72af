/*
 * Looks up resources by key. The FindResource defaults call the matching TryFindResource and
 * return the fallback whenever it reports false, so an implementer only has to supply the two Try
 * methods.
 */
using System.Diagnostics.CodeAnalysis;

namespace LanriRen.WindowsDesktop.App.Resources;

public interface IResourceProvider
{
    [return: NotNullIfNotNull("fallback")]
    TValue? FindResource<TValue>(object key, TValue? fallback) => 
        TryFindResource<TValue>(key, out var value)
            ? value
            : fallback;

    [return: NotNullIfNotNull("fallback")]
    object? FindResource(object key, object? fallback) => 
        TryFindResource(key, out var value)
            ? value
            : fallback;

    bool TryFindResource<TValue>(object key, [MaybeNullWhen(false)] out TValue value);

    bool TryFindResource(object key, [MaybeNullWhen(false)] out object value);
}
