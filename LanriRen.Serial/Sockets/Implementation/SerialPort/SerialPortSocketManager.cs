using System.Collections.Generic;
using Microsoft.Extensions.Options;

namespace LanriRen.Serial.Sockets.Implementation.SerialPort;

/// <summary>
/// Socket manager for the serial ports of the machine.
/// </summary>
/// <typeparam name="TOptions">The type of the serial port options.</typeparam>
public class SerialPortSocketManager<TOptions> : SerialSocketManagerBase
    where TOptions : SerialPortSocketOptions
{
    /// <summary>
    /// Initializes an instance of the <see cref="SerialPortSocketManager{TOptions}"/> class.
    /// </summary>
    /// <param name="options">The serial port options.</param>
    public SerialPortSocketManager(IOptionsMonitor<TOptions> options)
    {
        // Shared by every socket this manager creates. A socket reads the current value only when
        // it opens its port.
        this.Options = options;
    }

    /// <summary>
    /// Gets the serial port options.
    /// </summary>
    protected IOptionsMonitor<TOptions> Options { get; }

    /// <summary>
    /// Gets the names of the serial ports of the machine.
    /// </summary>
    public override IEnumerable<string> OpenSocketNames => System.IO.Ports.SerialPort.GetPortNames();

    /// <inheritdoc />
    protected override SerialSocketBase CreateSocket(string name)
    {
        // The base calls this under its dictionary lock, once per name until that socket is
        // closed.
        return new SerialPortSocket<TOptions>(this.Options, name);
    }
}
