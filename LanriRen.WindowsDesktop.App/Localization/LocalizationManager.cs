/*
 * Resolves localized resources for a selected culture and tracks which culture is active. A
 * resource is named by a lambda such as () => SomeResources.Key, which is parsed into its
 * declaring type and property name. The value is then looked up through that type's
 * ResourceManager property. A missing value falls back to a marker string built from the culture
 * and key. SetCulture applies the chosen culture to the calling thread's culture settings and
 * raises Changed through a weak event source; one process-wide instance can be registered once
 * through Current.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Resources;

using WeakEvent;

namespace LanriRen.WindowsDesktop.App.Localization;

public sealed class LocalizationManager : ILocalizationManager, ILocalizationService
{
    private static ILocalizationManager? _current;
    /// <summary>
    /// Handlers are held weakly, so this manager does not keep subscribers alive.
    /// </summary>
    private readonly WeakEventSource<EventArgs> _changedEventSource = new ();

    /// <summary>
    /// Without an explicit culture, picks the first match from: current UI culture, its parent,
    /// current culture, its parent. Example: UI culture fr-CA with the list [en, fr] selects fr. An
    /// explicit culture outside the list makes SetCulture throw.
    /// </summary>
    public LocalizationManager(IEnumerable<CultureInfo> cultures, CultureInfo? culture = null)
    {
        AvailableCultures = cultures.ToArray();

        if (culture is null && !TryFindCurrentCulture(AvailableCultures, out culture))
            throw new ArgumentException("Current culture or current ui culture can not be found in the list of cultures");

        SetCulture(culture);
    }

    public static ILocalizationManager Current
    {
        // Reading before the setter has run throws, and setting a second time throws as well, even
        // with the same instance.
        get => _current ?? throw new InvalidOperationException("No current LocalizationManager has been specified");
        set
        {
            if (_current is not null)
                throw new InvalidOperationException("A current LocalizationManager has already been specified");

            _current = value;
        }
    }

    public event EventHandler<EventArgs>? Changed
    {
        add
        {
            // Null handlers are ignored rather than passed to the event source.
            if (value is not null)
                _changedEventSource.Subscribe(value);
        }
        remove
        {
            if (value is not null)
                _changedEventSource.Unsubscribe(value);
        }
    }

    public CultureInfo CurrentCulture { get; private set; }
    public IReadOnlyList<CultureInfo> AvailableCultures { get; }

    [MemberNotNull(nameof(CurrentCulture))]
    public void SetCulture(CultureInfo? culture)
    {
        // Membership uses CultureInfo equality, and the check runs before any state changes.
        if (!AvailableCultures.Contains(culture))
            throw new ArgumentException("Can not find the culture in the list of available cultures", nameof(culture));

        CurrentCulture = culture!;
        // Both the formatting culture and the UI culture of the calling thread follow the
        // selection, so formatting and ResourceManager lookups that pass no culture use it.
        CultureInfo.CurrentCulture = CurrentCulture;
        CultureInfo.CurrentUICulture = CurrentCulture;

        // Raised only after all culture settings are applied, so handlers see the new culture.
        _changedEventSource.Raise(this, EventArgs.Empty);
    }

    public string GetFormattedString(Expression<Func<string>> getValueExpression, params object[] args) =>
        GetFormattedString(getValueExpression, null, args);

    /// <summary>
    /// The format is applied only when a resource string is found; the fallback marker is returned
    /// unformatted, and args are ignored. Example: format "{0} items" with args [3] gives "3
    /// items".
    /// </summary>
    public string GetFormattedString(Expression<Func<string>> getValueExpression, CultureInfo? culture, params object[] args)
    {
        culture ??= CurrentCulture;

        var (resourcesType, key) = ParseGetValueExpression(getValueExpression);
        var format = GetValueInternal(resourcesType, key, culture) as string;

        if (format is not null)
            format = string.Format(culture!, format, args);

        return format ?? GetDefaultStringValue(resourcesType, key, culture);
    }

    public string GetString(Expression<Func<string>> getValueExpression, CultureInfo? culture = null)
    {
        culture ??= CurrentCulture;

        var (resourcesType, key) = ParseGetValueExpression(getValueExpression);
        return GetValueInternal(resourcesType, key, culture) as string ?? GetDefaultStringValue(resourcesType, key, culture);
    }

    public TValue GetValue<TValue>(Expression<Func<TValue>> getValueExpression, CultureInfo? culture = null)
    {
        culture ??= CurrentCulture;

        var (resourcesType, key) = ParseGetValueExpression(getValueExpression);
        // A missing value becomes default(TValue), for example 0 for int. Only string or object
        // requests fall through to the marker string, and a stored value of another type makes the
        // cast throw.
        var result = (TValue?)(GetValueInternal(resourcesType, key, culture) ?? default(TValue));

        if (result is null && (typeof(TValue) == typeof(string) || typeof(TValue) == typeof(object)))
            result = (TValue?)(object?)GetDefaultStringValue(resourcesType, key, culture);

        return result!;
    }

    public object? GetValue(Type resourcesType, string key, CultureInfo? culture = null)
    {
        culture ??= CurrentCulture;

        return GetValueInternal(resourcesType, key, culture) ?? GetDefaultStringValue(resourcesType, key, culture);
    }

    private object? GetValueInternal(Type? resourcesType, string key, CultureInfo culture) => GetResourceManager(resourcesType)?.GetObject(key, culture);

    /// <summary>
    /// Marker for missing resources. Example: culture de-DE, type Strings and key Title give
    /// de-DE_Strings.Title_de-DE.
    /// </summary>
    private string GetDefaultStringValue(Type? resourcesType, string key, CultureInfo? culture)
    {
        culture ??= CurrentCulture;

        return resourcesType is null
             ? $"{culture.Name}_{key}_{culture.Name}"
             : $"{culture.Name}_{resourcesType.Name}.{key}_{culture.Name}";
    }

    /// <summary>
    /// Accepts only a lambda whose body is a property access. The declaring type becomes the
    /// resource type and the property name becomes the key; method calls, constants, fields or a
    /// null expression throw ArgumentException.
    /// </summary>
    private (Type, string) ParseGetValueExpression<TValue>(Expression<Func<TValue>>? getValueExpression)
    {
        if ((getValueExpression?.Body as MemberExpression)?.Member is PropertyInfo propInfo)
            return (propInfo.DeclaringType!, propInfo!.Name);

        throw new ArgumentException("Invalid expression");
    }

    /// <summary>
    /// Looks up a public property named ResourceManager of type ResourceManager and reads it with
    /// no instance, as for a static property. A type without one yields null, so every lookup on it
    /// falls back to the marker.
    /// </summary>
    private static ResourceManager? GetResourceManager(Type? resourcesType) =>
        resourcesType?.GetProperty("ResourceManager", typeof(ResourceManager))?.GetValue(null) as ResourceManager;

    private static bool TryFindCurrentCulture(IReadOnlyCollection<CultureInfo> cultures, [MaybeNullWhen(false)] out CultureInfo resultCulture)
    {
        foreach (var culture in EnumerateSearchableCultures())
        {
            if (cultures.Contains(culture))
            {
                resultCulture = culture;
                return true;
            }
        }

        resultCulture = null;
        return false;
    }

    /// <summary>
    /// Order matters because TryFindCurrentCulture takes the first match. The parent of a neutral
    /// culture is the invariant culture, so the invariant culture is matched if the list contains
    /// it.
    /// </summary>
    internal static IEnumerable<CultureInfo> EnumerateSearchableCultures()
    {
        yield return CultureInfo.CurrentUICulture;
        yield return CultureInfo.CurrentUICulture.Parent;
        yield return CultureInfo.CurrentCulture;
        yield return CultureInfo.CurrentCulture.Parent;
    }
}
