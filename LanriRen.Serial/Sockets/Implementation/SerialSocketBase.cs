using System.Threading.Tasks;

namespace LanriRen.Serial.Sockets.Implementation;

/// <summary>
/// Base class of the sockets.
/// </summary>
public abstract class SerialSocketBase : ISerialSocket
{
    /// <summary>
    /// Initializes an instance of the <see cref="SerialSocketBase"/> class.
    /// </summary>
    /// <param name="name">The socket name.</param>
    protected SerialSocketBase(string name)
    {
        this.Name = name;
    }

    /// <summary>
    /// Gets the socket name.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Closes the socket after the running IO request.
    /// </summary>
    /// <returns>The awaitable task.</returns>
    public Task CloseAsync()
    {
        // The public close always waits for the running request. Breaking it off is left to
        // derived code calling CoreCloseAsync(false).
        return this.CoreCloseAsync(true);
    }

    /// <summary>
    /// Closes the socket.
    /// </summary>
    /// <param name="awaitRunning"><c>true</c> to wait for the running IO request; <c>false</c> to break it off.</param>
    protected abstract Task CoreCloseAsync(bool awaitRunning);
}
