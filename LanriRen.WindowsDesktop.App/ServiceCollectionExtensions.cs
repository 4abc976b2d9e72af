using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.VisualStudio.Threading;
using LanriRen.WindowsDesktop.App.ErrorHandling;
using LanriRen.WindowsDesktop.App.Localization;
using LanriRen.WindowsDesktop.App.Navigation;
using LanriRen.WindowsDesktop.App.Navigation.Internal;
using LanriRen.WindowsDesktop.App.Resources;
using LanriRen.WindowsDesktop.App.Services;

namespace LanriRen.WindowsDesktop.App;

/// <summary>
/// Represents the <see cref="IServiceCollection"/> extensions for the WPF application framework.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Add a <see cref="IErrorVisualizer"/> implementation as a singleton.
    /// </summary>
    /// <typeparam name="TErrorVisualizer">The error visualizer to use.</typeparam>
    /// <param name="services">The service collection.</param>
    /// <returns>The service collection.</returns>
    public static IServiceCollection AddErrorVisualizer<TErrorVisualizer>(this IServiceCollection services)
        where TErrorVisualizer : class, IErrorVisualizer
    {
        // TryAdd keeps the first registration, and later calls with a different type are ignored.
        services.TryAddSingleton<IErrorVisualizer, TErrorVisualizer>();
        return services;
    }

    /// <summary>
    /// Adds a <see cref="ILocalizationManager"/> and <see cref="ILocalizationService"/> implementation as a singleton.
    /// </summary>
    /// <param name="services">The service collection</param>
    /// <param name="names">The supported culture names, the first is the default.</param>
    /// <returns>The service collection.</returns>
    public static IServiceCollection AddLocalization(this IServiceCollection services, params string[] names)
    {
        // Names are resolved immediately, so an unknown culture name throws
        // CultureNotFoundException at registration.
        var cultures = new CultureInfo[names.Length];
        for (var i = 0; i < names.Length; i++)
        {
            cultures[i] = CultureInfo.GetCultureInfo(names[i]);
        }

        return services.AddLocalization(cultures);
    }

    /// <summary>
    /// Adds a <see cref="ILocalizationManager"/> and <see cref="ILocalizationService"/> implementation as a singleton.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <param name="cultures">The supported cultures, the first is the default.</param>
    /// <returns>The service collection.</returns>
    public static IServiceCollection AddLocalization(this IServiceCollection services, params CultureInfo[] cultures)
    {
        // With no cultures given, the default culture is null.
        var localizationManager = new LocalizationManager(cultures, cultures.FirstOrDefault());
        // The same instance serves both interfaces, so changing the culture through the manager is
        // visible through the service.
        services.TryAddSingleton<ILocalizationManager>(localizationManager);
        services.TryAddSingleton<ILocalizationService>(localizationManager);

        // This static is assigned even when TryAdd skipped the instance because of an earlier
        // registration. The static and the container can then point to different managers.
        LocalizationManager.Current = localizationManager;

        return services;
    }

    /// <summary>
    /// Adds a <see cref="IResourceProvider"/> implementation as a singleton.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <param name="application">The application.</param>
    /// <returns>The service collection.</returns>
    public static IServiceCollection AddResourceProvider(this IServiceCollection services, Application application)
    {
        // The instance is created now and bound to the given application, not resolved lazily.
        services.TryAddSingleton<IResourceProvider>(new ResourceProvider(application));
        return services;
    }


    /// <summary>
    /// Adds a <see cref="IViewSynchronizer"/> implementation as a singleton using current <see cref="Thread"/> and <see cref="SynchronizationContext"/>.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <returns>The service collection.</returns>
    public static IServiceCollection AddCurrentViewSynchronizer(this IServiceCollection services)
    {
        // Captures the calling thread and its context, so call this on the UI thread. The
        // null-forgiving operator hides the case where no SynchronizationContext is installed.
        return services.AddViewSynchronizer(Thread.CurrentThread, SynchronizationContext.Current!);
    }

    /// <summary>
    /// Adds a <see cref="IViewSynchronizer"/> implementation as a singleton.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <param name="mainThread">The main thread to synchronize with.</param>
    /// <param name="synchronizationContext">The synchronization context to synchornize with.</param>
    /// <returns>The service collection.</returns>
    public static IServiceCollection AddViewSynchronizer(this IServiceCollection services, Thread mainThread, SynchronizationContext synchronizationContext)
    {
        services.TryAddSingleton<IViewSynchronizer>(new ViewSynchronizer(new JoinableTaskContext(mainThread, synchronizationContext)));
        return services;
    }

    /// <summary>
    /// Adds a implementations for main view and dialog navigation.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <returns>The service collection.</returns>
    public static IServiceCollection AddNavigation(this IServiceCollection services)
    {
        // The concrete types are registered first so that the interfaces and the observers below
        // all resolve to these same singleton instances.
        services.TryAddSingleton<DialogNavigationService>();
        services.TryAddSingleton<MainViewNavigationService>();

        services.TryAddSingleton<IDialogNavigationService>(x => x.GetRequiredService<DialogNavigationService>());
        services.TryAddSingleton<IMainViewNavigationService>(x => x.GetRequiredService<MainViewNavigationService>());

        // AddTransient appends on every call, unlike TryAdd. Each factory still returns the
        // singleton, so IEnumerable<IAppObserver> yields both navigation services.
        services.AddTransient<IAppObserver>(x => x.GetRequiredService<DialogNavigationService>());
        services.AddTransient<IAppObserver>(x => x.GetRequiredService<MainViewNavigationService>());

        // Open generic registrations: the container closes them for each requested view-model
        // type.
        services.TryAddSingleton(typeof(IDialogNavigator<>), typeof(DialogNavigator<>));
        services.TryAddSingleton(typeof(IDialogNavigator<,>), typeof(DialogNavigator<,>));
        services.TryAddSingleton(typeof(IMainViewNavigator<>), typeof(MainViewNavigator<>));
        services.TryAddSingleton<IDialogNavigator, DialogNavigator>();

        return services;
    }
}
