using System.Collections.Generic;
using System.Threading.Tasks;
using LanriRen.Serial.Sockets.Implementation;

namespace LanriRen.Serial.Sockets;

/// <summary>
/// Base class of a socket manager which creates the sockets lazily and keeps them until closed.
/// </summary>
public abstract class SerialSocketManagerBase : ISerialSocketManager
{
    private readonly Dictionary<string, SerialSocketBase> _sockets = new();

    /// <inheritdoc />
    public abstract IEnumerable<string> OpenSocketNames { get; }

    /// <inheritdoc />
    public ISerialSocket GetSocket(string name)
    {
        // Lookup and creation share one lock, so concurrent callers for a name get the same
        // socket. CreateSocket runs inside it and must not block.
        lock (_sockets)
        {
            if (!_sockets.TryGetValue(name, out var socket))
            {
                socket = this.CreateSocket(name);
                _sockets.Add(name, socket);
            }

            return socket;
        }
    }

    /// <inheritdoc />
    public async Task CloseSocketAsync(string name)
    {
        SerialSocketBase? socket;
        lock (_sockets)
        {
            // An unknown name returns at once. A GetSocket for this name after the removal creates
            // a new socket, even while the old one is still closing.
            if (!_sockets.Remove(name, out socket)) return;
        }

        // Awaited outside the lock, so other names are not held up by this close.
        await socket.CloseAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Creates the socket of the name.
    /// </summary>
    protected abstract SerialSocketBase CreateSocket(string name);
}
