using ElbeLix.EvalKit.App;
using ElbeLix.EvalKit.Business.Services.Device.Interfaces;
using ElbeLix.EvalKit.Serial.Telegrams;
using EvalKitBoard;
using LanriRen.WindowsDesktop.App;
using LanriRen.WindowsDesktop.App.ErrorHandling;
using LanriRen.WindowsDesktop.App.Navigation;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

// The services keep state in static fields (oscilloscope, polling, message processor): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace App.Tests
{
    /// <summary>The services as the app composes them, with the stand-in board on /dev/ttyUSB&lt;link&gt; if a link is given.</summary>
    sealed class EvalKit : IAsyncDisposable
    {
        // AppStart adds the localization, which sets the process-wide LocalizationManager.Current and may run once.
        static readonly ServiceDescriptor[] Composition = Compose();

        /// <summary>
        /// Runs once per process through the static field, so the configuration and its
        /// localization are set up only once.
        /// </summary>
        static ServiceDescriptor[] Compose()
        {
            var services = new ServiceCollection();
            AppStart.ConfigureServices(services, new ConfigurationBuilder().Build());
            // What the WPF host adds (WpfAppHostBuilderExtensions.ConfigureDefaults, the host's logging), but the
            // application itself as IAppService and its resource provider.
            services.AddLogging().AddSingleton<IAppService, AppService>().AddCurrentViewSynchronizer()
                .AddErrorVisualizer<MessageBoxErrorVisualizer>().AddNavigation();
            // Kept as descriptors: each kit builds its own provider from them, so every test gets
            // fresh singletons.
            return services.ToArray();
        }

        public readonly Board Board;
        public readonly ServiceProvider Services;

        public EvalKit(int link = 0)
        {
            IServiceCollection services = new ServiceCollection();
            foreach (var descriptor in Composition) services.Add(descriptor);
            Services = services.BuildServiceProvider();
            // Without a link there is no board, and the device stays offline.
            if (link == 0) return;
            Board = new Board();
            Board.Start(link);
        }

        public T Get<T>() => Services.GetRequiredService<T>();

        /// <summary>A view model as the views and the dialog navigation create it.</summary>
        public T Create<T>() => ActivatorUtilities.CreateInstance<T>(Services);

        /// <summary>The dialog on show.</summary>
        public T Dialog<T>() => Assert.IsType<T>(Get<IDialogNavigationService>().ActiveViewModel);

        public async ValueTask DisposeAsync()
        {
            // The connect queues writes without awaiting them, and one that fails after the disconnect ends the process: a read
            // behind them on the same port returns when they are done.
            var connection = Get<IDeviceConnectionService>();
            if (connection.ConnectedDeviceIsCommunicative)
            {
                // The 4 bytes read here are not used; the read only waits for the queued writes.
                await connection.ConnectedDevice.Telegram.ExecuteAsync(new ReadDataTelegram(new byte[] { 0x00, 0x00 }, new byte[] { 4 }, 4));
                await connection.DisconnectDeviceAsync();
            }
            await Services.DisposeAsync();
            // The board goes after the services, so the app has closed the port before its pty is
            // closed.
            Board?.Dispose();
        }

        sealed class AppService : IAppService
        {
            /// <summary>
            /// Closing is always allowed.
            /// </summary>
            public Task<bool> TryCloseAsync(CancellationToken cancellationToken = default) => Task.FromResult(true);
        }
    }
}
