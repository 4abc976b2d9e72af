/*
 * Answers resource lookups through the WPF Application, treating a null result as not found.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;

namespace LanriRen.WindowsDesktop.App.Resources;

internal sealed class ResourceProvider : IResourceProvider
{
    private readonly Application _app;

    public ResourceProvider(Application app) => _app = app;
    
    public bool TryFindResource<TValue>(object key, [MaybeNullWhen(false)] out TValue value)
    {
        // The generic form reuses the object lookup. It also returns false with default when the
        // found resource is not a TValue, for example a string requested as a Brush.
        if (TryFindResource(key, out var item) &&
            item is TValue typedItem)
        {
            value = typedItem;
            return true;
        }

        value = default;
        return false;
    }

    public bool TryFindResource(object key, [MaybeNullWhen(false)] out object value)
    {
        value = _app.TryFindResource(key);
        return value is not null;
    }
}
