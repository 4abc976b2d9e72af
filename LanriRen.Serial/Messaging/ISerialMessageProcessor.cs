using System.Threading;
using System.Threading.Tasks;

namespace LanriRen.Serial.Messaging;

/// <summary>
/// Frames requests and parses responses on one socket.
/// </summary>
public interface ISerialMessageProcessor
{
    /// <summary>
    /// Sends the request as a message.
    /// </summary>
    Task WriteAsync(ISerialRequestWriter request, CancellationToken cancellationToken);

    /// <summary>
    /// Receives a message and lets the response read it.
    /// </summary>
    Task ReadAsync(ISerialResponseReader response, CancellationToken cancellationToken = default);
}
