using System.Threading;
using System.Threading.Tasks;

namespace LanriRen.Serial.Sockets.Implementation.SerialPort;

/// <summary>
/// Base class of an IO request which <see cref="SerialPortSocket{TOptions}"/> runs on its open serial port.
/// The socket runs one request at a time; the request is complete when the task of <see cref="ExecuteAsync"/> is.
/// </summary>
public abstract class SerialPortIORequest
{
    /// <summary>
    /// Initializes an instance of the <see cref="SerialPortIORequest"/> class.
    /// </summary>
    /// <param name="cancellationToken">The token to cancel the request, while waiting for its turn and during its IO.</param>
    protected SerialPortIORequest(CancellationToken cancellationToken)
    {
        // The socket uses this token only while the request waits for the IO lock. ExecuteAsync
        // receives just the port, so a derived request must read this property itself to make its
        // IO cancelable.
        this.CancellationToken = cancellationToken;
    }

    /// <summary>
    /// Gets the token to cancel the request.
    /// </summary>
    public CancellationToken CancellationToken { get; }

    /// <summary>
    /// Does the IO of the request.
    /// </summary>
    /// <param name="serialPort">The open serial port, used by no other request meanwhile.</param>
    /// <returns>The task completing with the request; a fault or cancellation goes to the awaiting caller.</returns>
    protected internal abstract Task ExecuteAsync(System.IO.Ports.SerialPort serialPort);
}
