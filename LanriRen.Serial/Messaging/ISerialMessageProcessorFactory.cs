using LanriRen.Serial.Sockets;

namespace LanriRen.Serial.Messaging;

/// <summary>
/// Creates the message processor of a socket.
/// </summary>
public interface ISerialMessageProcessorFactory
{
    /// <summary>
    /// Creates a message processor working on the socket.
    /// </summary>
    ISerialMessageProcessor Create(ISerialSocket socket);
}
