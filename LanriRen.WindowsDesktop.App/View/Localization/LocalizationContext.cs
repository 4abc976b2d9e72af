/*
 * Exposes the localization manager to WPF bindings as a singleton DependencyObject created lazily.
 * CurrentCulture is writable; AvailableCultures and Service are read-only. UpdateProperties copies
 * the manager's state into these properties at construction and on every Changed event. Culture
 * writes that come from bindings go back to the manager through OnCurrentCultureChanged. A
 * suppression flag keeps the copy in UpdateProperties from being sent back to SetCulture.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using LanriRen.WindowsDesktop.App.Localization;
using LanriRen.WindowsDesktop.App.Utils;

namespace LanriRen.WindowsDesktop.App.View.Localization;

internal sealed class LocalizationContext :
    DependencyObject
{
    private readonly ILocalizationManager _manager;
    /// <summary>
    /// True only while UpdateProperties is writing CurrentCulture.
    /// </summary>
    private bool _suppressOnCurrentCultureChanged;

    private LocalizationContext(ILocalizationManager manager)
    {
        _manager = manager;
        // UpdateProperties runs both on Changed and right away, so the properties hold values
        // before any binding reads them.
        manager.Changed += (sender, e) =>
            UpdateProperties();
        UpdateProperties();
    }

    /// <summary>
    /// Returns null while ViewServiceLocator.Services is null and tries again on the next read.
    /// Once created, the instance is cached. GetRequiredService throws if the provider has no
    /// ILocalizationManager.
    /// </summary>
    public static LocalizationContext? Instance
    {
        get
        {
            if (_instance is not null)
                return _instance;

            var manager = ViewServiceLocator.Services?
                .GetRequiredService<ILocalizationManager>();
            if (manager is null)
                return null;

            return _instance = new(manager);
        }
    }
    private static LocalizationContext? _instance;

    public CultureInfo CurrentCulture
    {
        get => (CultureInfo)GetValue(CurrentCultureProperty);
        set => SetValue(CurrentCultureProperty, value);
    }
    public static readonly DependencyProperty CurrentCultureProperty;

    public IReadOnlyList<CultureInfo> AvailableCultures
    {
        get => (IReadOnlyList<CultureInfo>)GetValue(AvailableCulturesProperty);
        // The setter goes through the private key, so bindings and outside code can read the list
        // but not write it.
        private set => SetValue(_availableCulturesPropertyKey, value);
    }
    public static readonly DependencyProperty AvailableCulturesProperty;
    private static readonly DependencyPropertyKey _availableCulturesPropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(AvailableCultures),
            typeof(IReadOnlyList<CultureInfo>),
            typeof(LocalizationContext),
            new PropertyMetadata());

    public ILocalizationService? Service
    {
        get => GetValue(ServiceProperty) as ILocalizationService;
        private set => SetValue(_servicePropertyKey, value);
    }
    public static readonly DependencyProperty ServiceProperty;
    /// <summary>
    /// BindsTwoWayByDefault is false, so default bindings on Service stay one-way.
    /// </summary>
    private static readonly DependencyPropertyKey _servicePropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(Service),
            typeof(ILocalizationService),
            typeof(LocalizationContext),
            new FrameworkPropertyMetadata
            {
                BindsTwoWayByDefault = false,
            });

    /// <summary>
    /// Static field initializers run before this constructor, so both property keys already exist
    /// when their DependencyProperty values are read here.
    /// </summary>
    static LocalizationContext()
    {
        // A new culture, whether it comes from a two-way binding or from code, triggers
        // OnCurrentCultureChanged.
        CurrentCultureProperty = DependencyProperty.Register(
            nameof(CurrentCulture),
            typeof(CultureInfo),
            typeof(LocalizationContext),
            new PropertyMetadata((d, e) => ((LocalizationContext)d).OnCurrentCultureChanged()));
        AvailableCulturesProperty = _availableCulturesPropertyKey.DependencyProperty;
        ServiceProperty = _servicePropertyKey.DependencyProperty;
    }

    private void OnCurrentCultureChanged()
    {
        // Skips the write made by UpdateProperties, which would otherwise hand the manager its own
        // culture back through SetCulture.
        if (_suppressOnCurrentCultureChanged)
            return;

        _manager?.SetCulture(CurrentCulture);
    }
    private void UpdateProperties()
    {
        // A fresh facade makes Service a new object each time. Bindings on ServiceProperty, such
        // as those LocalizeExtension creates, then re-run their converter and pick up the new
        // culture.
        Service = new LocalizationServiceFacade(_manager);
        // The flag is cleared in finally, so an exception while copying cannot leave later culture
        // writes ignored.
        _suppressOnCurrentCultureChanged = true;
        try
        {
            CurrentCulture = _manager.CurrentCulture;
            AvailableCultures = _manager.AvailableCultures;
        }
        finally
        {
            _suppressOnCurrentCultureChanged = false;
        }
    }

    /// <summary>
    /// Forwards every member to the wrapped service. Without one it falls back to an empty string
    /// for the string lookups, default or null for value lookups, and CultureInfo.CurrentUICulture.
    /// </summary>
    private sealed class LocalizationServiceFacade :
        ILocalizationService
    {
        private readonly ILocalizationService? _inner;

        /// <summary>
        /// The manager is kept as ILocalizationService, so the facade uses it only through that
        /// interface.
        /// </summary>
        public LocalizationServiceFacade(ILocalizationManager manager)
        {
            _inner = manager;
        }

        public event EventHandler<EventArgs>? Changed
        {
            add
            {
                if (_inner is not null)
                    _inner.Changed += value;
            }
            remove
            {
                if (_inner is not null)
                    _inner.Changed -= value;
            }
        }

        public CultureInfo CurrentCulture
            => _inner?.CurrentCulture
                ?? CultureInfo.CurrentUICulture;

        /// <summary>
        /// Passes a null culture, which leaves the choice of culture to the inner service.
        /// </summary>
        public string GetFormattedString(System.Linq.Expressions.Expression<Func<string>> getValueExpression, params object[] args)
            => GetFormattedString(getValueExpression, (CultureInfo?)null, args);

        public string GetFormattedString(System.Linq.Expressions.Expression<Func<string>> getValueExpression, CultureInfo? culture, params object[] args)
            => _inner?.GetFormattedString(getValueExpression, culture, args)
                ?? "";

        public string GetString(System.Linq.Expressions.Expression<Func<string>> getValueExpression, CultureInfo? culture = null)
            => _inner?.GetString(getValueExpression, culture)
                ?? "";

        public TValue? GetValue<TValue>(System.Linq.Expressions.Expression<Func<TValue>> getValueExpression, CultureInfo? culture = null)
            => _inner is null
                ? default
                : _inner.GetValue(getValueExpression, culture);

        /// <summary>
        /// Null without an inner service; a null result makes LocalizeExtension fall back to
        /// placeholder text.
        /// </summary>
        public object? GetValue(Type resourcesType, string key, CultureInfo? culture = null)
            => _inner?.GetValue(resourcesType, key, culture);
    }
}
