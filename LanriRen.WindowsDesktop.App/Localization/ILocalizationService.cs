using System;
using System.Globalization;
using System.Linq.Expressions;

namespace LanriRen.WindowsDesktop.App.Localization;

/// <summary>
/// Looks up localized resources in the current culture. A resource is given as an expression on the
/// static property of a resx class, e.g. <c>() =&gt; Dialogs.Yes</c>; the class needs a public static ResourceManager property.
/// </summary>
public interface ILocalizationService
{
    /// <summary>
    /// Raised when the current culture has changed.
    /// </summary>
    event EventHandler<EventArgs>? Changed;

    CultureInfo CurrentCulture { get; }

    /// <summary>
    /// Formats with CurrentCulture.
    /// </summary>
    string GetFormattedString(Expression<Func<string>> getValueExpression, params object[] args);

    string GetFormattedString(Expression<Func<string>> getValueExpression, CultureInfo? culture, params object[] args);

    string GetString(Expression<Func<string>> getValueExpression, CultureInfo? culture = null);

    /// <summary>
    /// The expression must be a plain property access, as in the example above. Anything else
    /// throws ArgumentException.
    /// </summary>
    TValue GetValue<TValue>(Expression<Func<TValue>> getValueExpression, CultureInfo? culture = null);

    /// <summary>
    /// Looks up the key in the ResourceManager of resourcesType directly, without an expression.
    /// </summary>
    object? GetValue(Type resourcesType, string key, CultureInfo? culture = null);
}
