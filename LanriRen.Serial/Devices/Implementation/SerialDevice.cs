using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using LanriRen.Serial.Sockets;
using LanriRen.Serial.Telegrams;

namespace LanriRen.Serial.Devices.Implementation;

/// <summary>
/// Provices base class of the serial device that communicate by serial port.
/// </summary>
public class SerialDevice : ISerialDevice
{
    /// <summary>
    /// This is protected so a derived device can reach the socket manager from its CoreCloseAsync
    /// override.
    /// </summary>
    protected readonly ISerialSocketManager _socketManager;

    /// <summary>
    /// Occurs when device status was changed.
    /// </summary>
    public event EventHandler<SerialDeviceStatusChangedEventArgs> StatusChanged
    {
        // Handlers are stored in the context together with this device as sender. Removal matches
        // on the handler alone, whatever sender it was added with.
        add => Context.SubscribeStatusChanged(this, value);
        remove => Context.UnsubscribeStatusChanged(value);
    }

    /// <summary>
    /// Gets the device name for communication.
    /// </summary>
    public string Name => Context.Name;

    /// <summary>
    /// Gets the device name to display in application.
    /// </summary>
    public string DisplayName => Context.DisplayName;

    /// <summary>
    /// Gets the status notifies if is valid or not.
    /// </summary>
    public SerialDeviceStatus Status => Context.Status;

    /// <summary>
    /// Gets the exception when validation failed.
    /// </summary>
    public Exception? Exception => Context.Exception;

    /// <summary>
    /// Gets the <see cref="ISerialTelegramService"/> instance.
    /// </summary>
    public ISerialTelegramService Telegram { get; }

    /// <summary>
    /// Gets the instance of <see cref="SerialDeviceContext" />.
    /// </summary>
    protected SerialDeviceContext Context { get; }

    /// <summary>
    /// Initializes an instance of the <see cref="SerialDevice" /> class.
    /// </summary>
    /// <param name="args">The arguments for <see cref="SerialDevice"/> class.</param>
    public SerialDevice(Args args)
    {
        _socketManager = args.SocketManager;
        // The interceptor defers creating the real telegram service, and so getting the socket,
        // until the first telegram runs.
        this.Telegram = new TelegramServiceInterceptor(args.Context, args.SocketManager, args.TelegramServiceFactory);
        this.Context = args.Context;
    }

    /// <summary>
    /// Checks the device is valid. and change status to.
    /// </summary>
    /// <returns>The awaitable task.</returns>
    public async Task<bool> ValidateAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // This never throws. Any exception, including cancellation, becomes ValidationFailed
            // and a false result. A StatusChanged handler that throws inside OnValidated is caught
            // as well, which turns a passed validation into a failed one.
            await this.CoreValidateAsync(cancellationToken).ConfigureAwait(false);
            this.Context.OnValidated();
            return true;
        }
        catch (Exception x)
        {
            this.Context.OnValidationFailed(x);
            return false;
        }
    }

    /// <summary>
    /// Closes the connection of device.
    /// </summary>
    /// <returns>The awaitable task.</returns>
    public async Task CloseAsync()
    {
        // OnClosed runs only if CoreCloseAsync completes. If closing the socket throws, the status
        // is left as it was and the exception reaches the caller.
        await this.CoreCloseAsync().ConfigureAwait(false);
        this.Context.OnClosed();
    }

    /// <summary>
    /// Validates <see cref="SerialDevice"/> object or inherited class.
    /// </summary>
    protected virtual Task CoreValidateAsync(CancellationToken cancellationToken = default)
    {
        // The base class has nothing to check, so validation succeeds unless a derived class
        // overrides this.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Closes the device.
    /// </summary>
    protected virtual async Task CoreCloseAsync()
    {
        // The socket is looked up by the device name. The socket manager forgets it once closed,
        // and its next GetSocket for that name creates a new socket.
        await _socketManager.CloseSocketAsync(this.Name);
    }

    /// <summary>
    /// Resets the device error status to valid status.
    /// </summary>
    /// <remarks>
    /// This method does not check the device is valid.
    /// If you want to check the device is valid, turn the state to valid with this method then call <see cref="ValidateAsync"/>.
    /// </remarks>
    public void ResetStatus()
    {
        // This sets Valid from any status, Closed included, and raises StatusChanged with no check
        // of the device.
        this.Context.ResetStatus();
    }

    /// <summary>
    /// Arguments for <see cref="SerialDevice"/> class.
    /// </summary>
    public class Args
    {
        /// <summary>
        /// Initializes an instance of the <see cref="Args"/> class.
        /// </summary>
        /// <param name="context">The device context.</param>
        /// <param name="socketManager">The <see cref="ISerialSocketManager"/> instance.</param>
        /// <param name="telegramServiceFactory">The <see cref="ISerialTelegramServiceFactory"/> instance.</param>
        public Args(SerialDeviceContext context, ISerialSocketManager socketManager, ISerialTelegramServiceFactory telegramServiceFactory)
        {
            this.Context = context;
            this.SocketManager = socketManager;
            this.TelegramServiceFactory = telegramServiceFactory;
        }

        /// <summary>
        /// Gets the device context.
        /// </summary>
        public SerialDeviceContext Context { get; }

        /// <summary>
        /// Gets the <see cref="ISerialSocketManager"/> instance.
        /// </summary>
        public ISerialSocketManager SocketManager { get; }

        /// <summary>
        /// Gets the <see cref="ISerialTelegramServiceFactory"/> instance.
        /// </summary>
        public ISerialTelegramServiceFactory TelegramServiceFactory { get; }
    }

    /// <summary>
    /// Forwards each stage of every telegram to the context hooks, so a derived context can observe
    /// the device's traffic.
    /// </summary>
    private sealed class TelegramServiceInterceptor : SerialTelegramServiceWrapper
    {
        private readonly SerialDeviceContext _context;
        private readonly ISerialSocketManager _socketManager;
        private readonly ISerialTelegramServiceFactory _telegramServiceFactory;
        private readonly Lazy<ISerialTelegramService> _lazyTelegramService;

        public TelegramServiceInterceptor(
            SerialDeviceContext context,
            ISerialSocketManager socketManager,
            ISerialTelegramServiceFactory telegramServiceFactory)
        {
            _context = context;
            _socketManager = socketManager;
            _telegramServiceFactory = telegramServiceFactory;

            // With ExecutionAndPublication, concurrent first telegrams build only one service and
            // ask the socket manager once. If CreateTelegramService throws, Lazy caches that
            // exception and rethrows it on every later access.
            _lazyTelegramService = new Lazy<ISerialTelegramService>(
                this.CreateTelegramService,
                LazyThreadSafetyMode.ExecutionAndPublication);
        }

        protected override ISerialTelegramService GetTelegramService()
        {
            return _lazyTelegramService.Value;
        }

        private ISerialTelegramService CreateTelegramService()
        {
            ISerialSocket socket = _socketManager.GetSocket(_context.Name);
            return _telegramServiceFactory.Create(socket);
        }

        protected override void OnExecuting(ISerialTelegram telegram)
            => _context.OnTelegramExecuting(telegram);

        protected override void OnExecuted(ISerialTelegram telegram)
            => _context.OnTelegramExecuted(telegram);

        protected override void OnCanceled(ISerialTelegram telegram, OperationCanceledException exception)
            => _context.OnTelegramCanceled(telegram, exception);

        protected override void OnFailed(ISerialTelegram telegram, Exception exception)
            => _context.OnTelegramFailed(telegram, exception);

        protected override void OnExecuting<TResult>(ISerialTelegram<TResult> telegram)
            => _context.OnTelegramExecuting(telegram);

        /// <summary>
        /// The result is dropped here. The context hooks receive only the telegram.
        /// </summary>
        protected override void OnExecuted<TResult>(
            ISerialTelegram<TResult> telegram,
            TResult result)
            => _context.OnTelegramExecuted(telegram);

        protected override void OnCanceled<TResult>(
            ISerialTelegram<TResult> telegram,
            OperationCanceledException exception)
            => _context.OnTelegramCanceled(telegram, exception);

        protected override void OnFailed<TResult>(
            ISerialTelegram<TResult> telegram,
            Exception exception)
            => _context.OnTelegramFailed(telegram, exception);

        protected override void OnExecuting<TItem>(
            ISerialStreamTelegram<TItem> telegram)
            => _context.OnTelegramExecuting(telegram);

        /// <summary>
        /// The items are dropped here as well, as in the other stream hooks.
        /// </summary>
        protected override void OnExecuted<TItem>(
            ISerialStreamTelegram<TItem> telegram,
            IReadOnlyList<TItem> items)
            => _context.OnTelegramExecuted(telegram);

        protected override void OnCanceled<TItem>(
            ISerialStreamTelegram<TItem> telegram,
            IReadOnlyList<TItem> items,
            OperationCanceledException exception)
            => _context.OnTelegramCanceled(telegram, exception);

        protected override void OnFailed<TItem>(
            ISerialStreamTelegram<TItem> telegram,
            IReadOnlyList<TItem> items,
            Exception exception)
            => _context.OnTelegramFailed(telegram, exception);
    }
}
