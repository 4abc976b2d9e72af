using System.Threading.Tasks;

namespace LanriRen.Serial.Sockets;

/// <summary>
/// A connection to one serial device, such as a serial port.
/// </summary>
public interface ISerialSocket
{
    /// <summary>
    /// Gets the socket name, such as the port name.
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Closes the socket after the running IO request; a closed socket stays closed.
    /// </summary>
    Task CloseAsync();
}
