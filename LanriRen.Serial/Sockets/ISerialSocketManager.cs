using System.Collections.Generic;
using System.Threading.Tasks;

namespace LanriRen.Serial.Sockets;

/// <summary>
/// Hands out one socket per name.
/// </summary>
public interface ISerialSocketManager
{
    /// <summary>
    /// Gets the names of the sockets that can be opened.
    /// </summary>
    IEnumerable<string> OpenSocketNames { get; }

    /// <summary>
    /// Gets the socket of the name, creating it on first use.
    /// </summary>
    ISerialSocket GetSocket(string name);

    /// <summary>
    /// Closes the socket of the name and forgets it; the next <see cref="GetSocket"/> creates a new one.
    /// </summary>
    Task CloseSocketAsync(string name);
}
