using ElbeLix.EvalKit.Business;
using ElbeLix.EvalKit.Business.Services.Device.Interfaces;
using ElbeLix.EvalKit.Serial;
using ElbeLix.EvalKit.Serial.Data;
using ElbeLix.EvalKit.Serial.Data.Parameters;
using ElbeLix.EvalKit.Serial.Telegrams;
using EvalKitBoard;
using ElbeLix.EvalKit.Serial.Core;
using LanriRen.WindowsDesktop.App;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

// The services keep state in static fields (oscilloscope, polling, message processor): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Business.Tests
{
    /// <summary>The services as the app registers them, with the stand-in board on /dev/ttyUSB&lt;link&gt; if a link is given.</summary>
    sealed class EvalKit : IAsyncDisposable
    {
        // AddLocalization sets the process-wide LocalizationManager.Current, which may be set once.
        static readonly ServiceDescriptor[] Localization = new ServiceCollection().AddLocalization("en", "de").ToArray();

        public readonly Board Board;
        public readonly ServiceProvider Services;

        public EvalKit(int link = 0, Board board = null)
        {
            IServiceCollection services = new ServiceCollection();
            // The same descriptors are reused, so AddLocalization runs once per process although
            // every test builds its own provider.
            foreach (var descriptor in Localization) services.Add(descriptor);
            services.AddLogging().AddEvalKitDevices();
            services.AddBusiness(new ConfigurationBuilder().Build());
            services.AddSingleton<IAppService, AppService>();
            Services = services.BuildServiceProvider();
            // At start the app reads the catalogs, and its view models hold the services that follow the connection.
            Get<ICatalogFileService>().ReadAllCatalogFiles();
            // Resolved now so that these singletons exist, and follow the connection, before the
            // connect.
            Get<IDevicePollService>();
            Get<IOscilloscopeService>();
            if (link == 0) return;
            // A subclass given by the test replaces the default board.
            Board = board ?? new Board();
            Board.Start(link);
        }

        public T Get<T>() => Services.GetRequiredService<T>();

        public IEvalKitDevice Device => Get<IDeviceConnectionService>().ConnectedDevice;

        public async Task<IEvalKitDevice> ConnectAsync()
        {
            await Get<IDeviceConnectionService>().ConnectToDeviceAsync(Board.PortName);
            // Settles after the connect, so the queued writes are done before the test reads or
            // disconnects.
            await SettleAsync();
            return Device;
        }

        /// <summary>
        /// The connect queues writes of the channel offsets (after each computed gain) without awaiting them, and one that
        /// fails after a disconnect ends the process: a read behind them on the same port returns when they are done.
        /// </summary>
        public async Task SettleAsync()
        {
            // Reads 4 bytes at address 0x0000 only to wait; the data is not used.
            await Device.Telegram.ExecuteAsync(new ReadDataTelegram(new byte[] { 0x00, 0x00 }, new byte[] { 4 }, 4));
        }

        public async ValueTask DisposeAsync()
        {
            // As the app disconnects: the oscilloscope first; the writes that the connect queued are done before the port closes.
            if (Get<IOscilloscopeService>().OsciIsRunning)
                await Get<IOscilloscopeService>().StopOsciDataAsync();
            if (Get<IDeviceConnectionService>().ConnectedDeviceIsCommunicative)
            {
                await SettleAsync();
                await Get<IDeviceConnectionService>().DisconnectDeviceAsync();
            }
            await Services.DisposeAsync();
            // The board goes after the services, so the port is closed before its pty.
            Board?.Dispose();
        }

        /// <summary>Waits until the condition holds, at most the given seconds.</summary>
        public static async Task UntilAsync(Func<bool> condition, int seconds = 10)
        {
            // Polls every 20 ms until the condition holds or the time is up.
            for (var end = DateTime.Now.AddSeconds(seconds); !condition() && DateTime.Now < end;) await Task.Delay(20);
            // Checked once more after the deadline: a condition that holds by then passes,
            // anything else fails here.
            Assert.True(condition());
        }

        sealed class AppService : IAppService
        {
            public Task<bool> TryCloseAsync(CancellationToken cancellationToken = default) => Task.FromResult(true);
        }
    }

    static class Parameters
    {
        /// <summary>
        /// Single: an id that is missing or appears twice throws.
        /// </summary>
        public static IBaseParameter Parameter(this IEnumerable<IBaseParameter> parameters, string id) => parameters.Single(x => x.Id == id);

        /// <summary>
        /// Found by the slot's InterfaceNumber, not by list index: Group(1) is the emitter, which
        /// sits at index 0.
        /// </summary>
        public static ParameterGroup Group(this IEvalKitDevice device, int slot) => device.ParameterGroups.Single(x => x.InterfaceNumber == slot);
    }
}
