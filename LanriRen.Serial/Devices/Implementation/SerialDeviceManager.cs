using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LanriRen.Serial.Sockets;
using LanriRen.Serial.Telegrams;

namespace LanriRen.Serial.Devices.Implementation;

/// <summary>
/// Hands out one <see cref="SerialDevice"/> per socket name.
/// </summary>
public class SerialDeviceManager : ISerialDeviceManager
{
    protected readonly ISerialSocketManager _socketManager;
    protected readonly ISerialTelegramServiceFactory _telegramServiceFactory;
    private readonly ISerialTelegramServiceWorkerStatus _telegramServiceWorkerStatus;
    /// <summary>
    /// Contexts are never removed, so a closed name stays here. UsedDeviceNames filters those out
    /// by status.
    /// </summary>
    private readonly Dictionary<string, SerialDeviceContext> _contexts = new();
    private readonly Dictionary<string, ISerialDevice> _devices = new();

    /// <summary>
    /// Initializes an instance of the <see cref="SerialDeviceManager" /> class.
    /// </summary>
    /// <param name="args">The arguments for <see cref="SerialDeviceManager"/> class.</param>
    public SerialDeviceManager(Args args)
    {
        _socketManager = args.SocketManager;
        _telegramServiceFactory = args.TelegramServiceFactory;
        _telegramServiceWorkerStatus = args.TelegramServiceWorkerStatus;
    }

    /// <inheritdoc />
    public IEnumerable<string> OpenDeviceNames => _socketManager.OpenSocketNames;

    /// <inheritdoc />
    public IEnumerable<string> UsedDeviceNames
    {
        get
        {
            lock (_contexts)
            {
                // The names are copied inside the lock so callers iterate a snapshot.
                // CloseAllDevicesAsync relies on this, because closing changes the statuses being
                // filtered. NotValidated and ValidationFailed devices count as used.
                return _contexts.Values.Where(x => x.Status != SerialDeviceStatus.Closed).Select(x => x.Name).ToArray();
            }
        }
    }

    /// <inheritdoc />
    public ISerialDevice GetDevice(string name)
    {
        lock (_devices)
        {
            // Only a Closed device is replaced. A device whose validation failed is handed out
            // again as it is.
            if (!_devices.TryGetValue(name, out var device) || device.Status == SerialDeviceStatus.Closed)
            {
                // Lock order here is _devices then _contexts. No code path takes them the other
                // way round.
                device = new SerialDevice(new SerialDevice.Args(this.GetDeviceContext(name), _socketManager, _telegramServiceFactory));
                _devices[name] = device;
            }

            return device;
        }
    }

    // Explicit, so that a derived manager can declare its own CloseDeviceAsync,
    // which then also serves the interface and CloseAllDevicesAsync.
    async Task ISerialDeviceManager.CloseDeviceAsync(string name)
    {
        ISerialDevice? device;
        lock (_devices)
        {
            // The device is removed before it is closed, so a concurrent GetDevice creates a new
            // device rather than returning one being closed. An unknown name does nothing and
            // leaves its socket open.
            if (!_devices.Remove(name, out device)) return;
        }

        // The close is awaited outside the lock, since an await cannot run inside a lock block.
        await device.CloseAsync().ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task CloseAllDevicesAsync()
    {
        // Devices are closed one after another. An exception stops the loop and leaves the
        // remaining devices open.
        foreach (var name in this.UsedDeviceNames)
        {
            await ((ISerialDeviceManager)this).CloseDeviceAsync(name).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Creates the context of a new device of the name; the device counts as used until it is closed.
    /// </summary>
    /// <param name="name">The device name.</param>
    /// <returns>The new device context.</returns>
    protected SerialDeviceContext GetDeviceContext(string name)
    {
        // This replaces any earlier context of the name. Handlers subscribed on the previous
        // device are not carried over to the new one.
        var context = new SerialDeviceContext(this, _telegramServiceWorkerStatus, name);
        lock (_contexts) _contexts[name] = context;
        return context;
    }

    /// <summary>
    /// Arguments for <see cref="SerialDeviceManager"/> class.
    /// </summary>
    public class Args
    {
        /// <summary>
        /// Initializes an instance of the <see cref="Args"/> class.
        /// </summary>
        /// <param name="socketManager">The <see cref="ISerialSocketManager"/> instance.</param>
        /// <param name="telegramServiceFactory">The <see cref="ISerialTelegramServiceFactory"/> instance.</param>
        /// <param name="telegramServiceWorkerStatus">The <see cref="ISerialTelegramServiceWorkerStatus"/> instance.</param>
        public Args(ISerialSocketManager socketManager, ISerialTelegramServiceFactory telegramServiceFactory, ISerialTelegramServiceWorkerStatus telegramServiceWorkerStatus)
        {
            this.SocketManager = socketManager;
            this.TelegramServiceFactory = telegramServiceFactory;
            this.TelegramServiceWorkerStatus = telegramServiceWorkerStatus;
        }

        /// <summary>
        /// Gets the <see cref="ISerialSocketManager"/> instance.
        /// </summary>
        public ISerialSocketManager SocketManager { get; }

        /// <summary>
        /// Gets the <see cref="ISerialTelegramServiceFactory"/> instance.
        /// </summary>
        public ISerialTelegramServiceFactory TelegramServiceFactory { get; }

        /// <summary>
        /// Gets the <see cref="ISerialTelegramServiceWorkerStatus"/> instance.
        /// </summary>
        public ISerialTelegramServiceWorkerStatus TelegramServiceWorkerStatus { get; }
    }
}
