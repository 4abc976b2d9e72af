using System.Collections.Generic;
using System.Globalization;

namespace LanriRen.WindowsDesktop.App.Localization;

/// <summary>
/// A <see cref="ILocalizationService"/> whose culture can be chosen among the available ones.
/// </summary>
public interface ILocalizationManager : ILocalizationService
{
    IReadOnlyList<CultureInfo> AvailableCultures { get; }

    /// <summary>
    /// Makes the culture current. It must be one of AvailableCultures.
    /// </summary>
    void SetCulture(CultureInfo? culture);
}
