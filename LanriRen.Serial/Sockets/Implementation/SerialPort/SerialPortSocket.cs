using System.Threading;
using System.Threading.Tasks;
using LanriRen.Serial.Exceptions;
using Microsoft.Extensions.Options;

namespace LanriRen.Serial.Sockets.Implementation.SerialPort;

/// <summary>
/// Socket by serial port, which runs its IO requests one at a time.
/// </summary>
/// <typeparam name="TOptions">The type of the serial port options.</typeparam>
public class SerialPortSocket<TOptions> : SerialSocketBase
    where TOptions : SerialPortSocketOptions
{
    private readonly IOptionsMonitor<TOptions> _options;
    /// <summary>
    /// A semaphore rather than a lock, because the IO is awaited while held. One holder at a time
    /// covers opening, each request and closing.
    /// </summary>
    private readonly SemaphoreSlim _ioLock = new(1, 1);
    private System.IO.Ports.SerialPort? _serialPort;
    /// <summary>
    /// Never reset once set, so a closed socket cannot be opened again; the manager creates a new
    /// socket for that name.
    /// </summary>
    private bool _isClosed;

    /// <summary>
    /// Initializes an instance of the <see cref="SerialPortSocket{TOptions}"/> class.
    /// </summary>
    /// <param name="options">The serial port options.</param>
    /// <param name="name">The port name.</param>
    public SerialPortSocket(IOptionsMonitor<TOptions> options, string name)
        : base(name)
    {
        _options = options;
    }

    /// <summary>
    /// Gets the number of received bytes that no request has read yet; 0 while the port is not open.
    /// </summary>
    public int BytesToRead => _serialPort?.BytesToRead ?? 0;

    /// <summary>
    /// Opens the serial port with the current options, unless it is open.
    /// </summary>
    /// <exception cref="SerialSocketDisconnectedException">The socket was closed.</exception>
    protected virtual async Task CoreInitializeAsync(CancellationToken cancellationToken)
    {
        await _ioLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked under the lock, so a close that got the lock first wins over an open.
            if (_isClosed) throw new SerialSocketDisconnectedException($"The socket {this.Name} is closed.");
            // Options are read only here, so an options change applies only when the port is
            // opened anew.
            if (_serialPort is not null) return;

            var serialPort = new System.IO.Ports.SerialPort(this.Name);
            _options.CurrentValue.ApplyTo(serialPort);
            serialPort.Open();
            // Assigned only after Open succeeds, so a failed Open leaves the socket unopened and
            // the next call tries again.
            _serialPort = serialPort;
        }
        finally
        {
            _ioLock.Release();
        }
    }

    /// <summary>
    /// Waits for the turn of the request, then runs it on the open serial port.
    /// </summary>
    /// <param name="request">The IO request.</param>
    /// <returns>The task completing with the request.</returns>
    /// <exception cref="SerialSocketDisconnectedException">The serial port is not open.</exception>
    protected async Task AwaitIORequestAsync(SerialPortIORequest request)
    {
        // The token counts only while waiting for the turn; after that it reaches the IO only
        // through the request.
        await _ioLock.WaitAsync(request.CancellationToken).ConfigureAwait(false);
        try
        {
            // Requests never open the port: one sent before initializing, after closing or after
            // an IO failure fails here.
            var serialPort = _serialPort ?? throw new SerialSocketDisconnectedException($"The socket {this.Name} is not open.");
            try
            {
                await request.ExecuteAsync(serialPort).ConfigureAwait(false);
            }
            catch (Exception x) when (x is IOException or ObjectDisposedException)
            {
                // The port is gone (e.g. unplugged): its stream takes no more IO, and a request given to it would never end.
                // Closed here, the next request opens the port anew or fails with it.
                _serialPort = null;
                serialPort.Dispose();
                throw;
            }
        }
        finally
        {
            _ioLock.Release();
        }
    }

    /// <inheritdoc />
    protected override async Task CoreCloseAsync(bool awaitRunning)
    {
        // With awaitRunning false, the lock is not taken, so a running request can lose its port
        // in mid-IO. The release below pairs with this wait only when it was taken.
        if (awaitRunning) await _ioLock.WaitAsync().ConfigureAwait(false);
        try
        {
            _isClosed = true;
            // The field is cleared before disposing, so no later request is handed the disposed
            // port.
            var serialPort = _serialPort;
            _serialPort = null;
            serialPort?.Dispose();
        }
        finally
        {
            if (awaitRunning) _ioLock.Release();
        }
    }
}
