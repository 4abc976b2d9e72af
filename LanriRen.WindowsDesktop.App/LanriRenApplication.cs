/*
 * Base WPF application that owns a WpfAppHost and forwards lifecycle events to IAppObserver
 * services. OnStartup stops if another instance was raised. Otherwise it builds the host, wires
 * error handling, starts the host, runs LaunchAsync and notifies observers. Closing goes through
 * TryCloseAsync, which asks ShouldAllowCloseAsync and then the observers before closing the main
 * window and calling Shutdown. _mainWindowClosing keeps the main window's Closing handler and
 * TryCloseAsync from re-entering each other.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using LanriRen.WindowsDesktop.App.ErrorHandling;
using LanriRen.WindowsDesktop.App.Hosting;
using LanriRen.WindowsDesktop.App.Internal;
using LanriRen.WindowsDesktop.App.View;
using Application = System.Windows.Application;

namespace LanriRen.WindowsDesktop.App;

public abstract class LanriRenApplication : Application, IAppService
{
    private readonly SingleAppInstance? _singleAppInstance;
    private bool _mainWindowClosing;
    private WpfAppHost? _appHost;

    protected abstract void ConfigureAppHost(WpfAppHostBuilder builder);
    protected abstract void AddPresentationAreas(ICollection<IPresentationArea> areas);

    private WpfAppHost Host => _appHost
                               ?? throw new InvalidOperationException("Was not started");

    /// <summary>
    /// Read from the base constructor, before any derived constructor body runs, so an override
    /// should not depend on derived fields.
    /// </summary>
    protected virtual bool SingleAppInstance => false;

    protected LanriRenApplication()
    {
        if (SingleAppInstance)
            _singleAppInstance = new SingleAppInstance();

        // Closing windows does not end the app; only the Shutdown calls in OnStartup and
        // TryCloseAsync do.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
    }

    #region Events

    protected override async void OnStartup(StartupEventArgs e)
    {
        // With single instance off this is null and evaluates to false, so startup continues.
        if (_singleAppInstance?.TryBringExistingAppToFront() ?? false)
        {
            Shutdown();
            return;
        }

        base.OnStartup(e);
        await CoreLaunchAsync(e.Args);
    }

    protected override async void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        await CreateAppObserverFacade()
            .OnActivatedAsync();
    }

    protected override async void OnDeactivated(EventArgs e)
    {
        await CreateAppObserverFacade()
            .OnDeactivatedAsync();
        base.OnDeactivated(e);
    }

    protected override async void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        var reason = e.ReasonSessionEnding switch
        {
            ReasonSessionEnding.Logoff   => AppClosingReason.LogoffSession,
            ReasonSessionEnding.Shutdown => AppClosingReason.ShutdownSessions,
            _                            => throw new InvalidEnumArgumentException(nameof(e), (int) e.ReasonSessionEnding, typeof(ReasonSessionEnding))
        };
        // The session end takes its answer when this returns: an observer that asks the user answers later, so the end
        // is cancelled until then, and the app shuts itself down if it may close.
        var closing = TryCloseAsync(reason, default);
        if (!closing.IsCompleted || !await closing)
        {
            e.Cancel = true;
        }

        base.OnSessionEnding(e);
        // Awaited after the base call so a close that an observer answers later still completes
        // and shuts the app down if accepted.
        await closing;
    }
    protected override void OnExit(ExitEventArgs e)
    {
        // Observers come from the host, so they are skipped when startup stopped before a host was
        // built.
        if (_appHost is not null)
            CreateAppObserverFacade()
                .OnExit(e.ApplicationExitCode);

        _appHost?.Dispose();
        _singleAppInstance?.Dispose();

        base.OnExit(e);
    }

    #endregion

    private async Task CoreLaunchAsync(string[] args)
    {
        if (_appHost is not null)
            throw new InvalidOperationException("Was already started");

        // Error handling is attached before StartAsync, so failures during start and LaunchAsync
        // are shown through the error visualizer.
        _appHost = CreateAppHost(args);

        ViewServiceLocator.Initialize(_appHost);
        InitializeErrorHandling(_appHost);

        await _appHost.StartAsync();
        await LaunchAsync(_appHost);

        await CreateAppObserverFacade()
            .OnStartedAsync();
    }

    private WpfAppHost CreateAppHost(string[] args)
    {
        var builder = new WpfAppHostBuilder();
        // Queued first, so presentation area registrations precede those of the subclass and the
        // defaults.
        builder.ConfigureServices(ConfigurePresentationAreas);

        ConfigureAppHost(builder);

        // Defaults are queued last; their TryAdd registrations, such as IAppService, yield to any
        // the subclass made in ConfigureAppHost.
        builder.ConfigureDefaults(this, args);

        return builder.Build();
    }

    private void ConfigurePresentationAreas(IServiceCollection services)
    {
        // Runs while Host.Build configures services; the subclass fills the list and each area
        // registers itself through one shared PresentationAreaBuilder.
        var areas = new List<IPresentationArea>();
        AddPresentationAreas(areas);

        var areaConfigurator = new PresentationAreaBuilder(services);

        foreach (var area in areas)
        {
            area.Configure(areaConfigurator);
        }

        areaConfigurator.ApplyViews(this);
    }

    private void InitializeErrorHandling(WpfAppHost host)
    {
        // Resolved once and captured by all three handlers.
        var errorVisualizer = host.Services.GetRequiredService<IErrorVisualizer>();

        AppDomain.CurrentDomain.UnhandledException += async (_, e) =>
        {
            if (e.ExceptionObject is Exception ex)
            {
                await errorVisualizer.ShowErrorAsync(ex);
            }
        };

        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += async (_, e) =>
        {
            e.SetObserved();
            await errorVisualizer.ShowErrorAsync(e.Exception);
        };

        DispatcherUnhandledException += async (_, e) =>
        {
            // Marking the exception handled keeps the dispatcher from ending the app after the
            // error is shown.
            e.Handled = true;
            await errorVisualizer.ShowErrorAsync(e.Exception);
        };
    }

    protected virtual Task LaunchAsync(WpfAppHost host)
    {
        return Task.CompletedTask;
    }

    public Task<bool> TryCloseAsync(CancellationToken cancellationToken = default)
        => TryCloseAsync(AppClosingReason.ManuallyClose, cancellationToken);

    private async Task<bool> TryCloseAsync(AppClosingReason reason, CancellationToken cancellationToken)
    {
        var observers = CreateAppObserverFacade();

        // Observers are only asked when ShouldAllowCloseAsync allows the close.
        bool accept = await ShouldAllowCloseAsync(cancellationToken);
        if (accept)
        {
            accept = await observers.OnClosingAsync(reason, cancellationToken);
        }

        if (accept)
        {
            // When the call comes from OnWindowClosing the flag is already set and the window is
            // mid-close, so Close is skipped. From other paths the flag is set before Close, so
            // the Closing handler lets the close through.
            if (!_mainWindowClosing)
            {
                _mainWindowClosing = true;
                MainWindow!.Close();
            }

            await observers.OnClosedAsync();
            Shutdown();
        }

        return accept;
    }

    protected virtual Task<bool> ShouldAllowCloseAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(true);

    protected TWindow CreateWindow<TWindow, TViewModel>()
        where TWindow : Window
    {
        // Uses a registered view model if there is one, else constructs it with its constructor
        // dependencies taken from the container.
        var viewModel = ActivatorUtilities.GetServiceOrCreateInstance<TViewModel>(Host.Services);
        return CreateWindow<TWindow>(viewModel);
    }

    protected TWindow CreateWindow<TWindow>(object? dataContext = null)
        where TWindow : Window
    {
        var window = ActivatorUtilities.GetServiceOrCreateInstance<TWindow>(Host.Services);
        if (dataContext is not null)
            window.DataContext = dataContext;

        // Every created window gets the handler, but it acts only for the current MainWindow.
        window.Closing += OnWindowClosing;

        return window;
    }

    private async void OnWindowClosing(object? sender, CancelEventArgs e)
    {
        var window = sender as Window;
        if (window is null)
            return;

        if (MainWindow != window)
            return;

        if (_mainWindowClosing)
            return;

        // Cancelled synchronously because the handler cannot cancel after its first await. The
        // flag makes this handler ignore further Closing events during the attempt, and finally
        // clears it so a refused close can be retried.
        e.Cancel = true;
        _mainWindowClosing = true;

        try
        {
            await TryCloseAsync(AppClosingReason.WindowClosing, default);
        }
        finally
        {
            _mainWindowClosing = false;
        }
    }

    private AppObserverFacade CreateAppObserverFacade()
    {
        return new AppObserverFacade(ForEachApplicationObserver());
    }

    /// <summary>
    /// The iterator reruns on each enumeration, so observers are resolved again and MainWindow's
    /// DataContext is read at the time each event is sent.
    /// </summary>
    private IEnumerable<IAppObserver> ForEachApplicationObserver()
    {
        var appObsers = Host.Services
            .GetRequiredService<IEnumerable<IAppObserver>>()
            .Distinct();
        foreach (var observer in appObsers)
        {
            yield return observer;
        }

        if (MainWindow?.DataContext is IAppObserver dataContextObserver)
        {
            yield return dataContextObserver;
        }
    }

    /// <summary>
    /// Calls observers one at a time, awaiting each before the next.
    /// </summary>
    private readonly struct AppObserverFacade
    {
        private readonly IEnumerable<IAppObserver> _observers;

        public AppObserverFacade(IEnumerable<IAppObserver> observers)
        {
            _observers = observers;
        }

        public async Task OnStartedAsync()
        {
            foreach (var observer in _observers)
            {
                await observer.OnStartedAsync();
            }
        }
        
        public async Task OnActivatedAsync()
        {
            foreach (var observer in _observers)
            {
                await observer.OnActivatedAsync();
            }
        }

        public async Task OnDeactivatedAsync()
        {
            foreach (var observer in _observers)
            {
                await observer.OnDeactivatedAsync();
            }
        }

        public async Task<bool> OnClosingAsync(AppClosingReason reason, CancellationToken cancellationToken)
        {
            bool res = true;
            foreach (var observer in _observers)
            {
                // Once res is false the && skips the call. With A true, B false and C unasked, the
                // result is false and C's OnClosingAsync never runs.
                res &= res && await observer.OnClosingAsync(reason, cancellationToken);
            }

            return res;
        }

        public async Task OnClosedAsync()
        {
            foreach (var observer in _observers)
            {
                await observer.OnClosedAsync();
            }
        }

        public void OnExit(int existCode)
        {
            foreach (var observer in _observers)
            {
                observer.OnExit(existCode);
            }
        }
    }
}
