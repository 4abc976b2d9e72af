using LanriRen.Serial.Sockets;

namespace ElbeLix.EvalKit.Serial.Core;

/// <summary>
/// The serial port of an EvalKit, sending and receiving frames.
/// </summary>
public interface IEvalKitSocket : ISerialSocket
{
    /// <summary>
    /// Sends the frame of the address and data.
    /// </summary>
    Task WriteAsync(List<byte> dataBytes, List<byte> adressBytes, CancellationToken cancellationToken, bool clearInBuffer);

    /// <summary>
    /// Reads bytes until the buffer is full.
    /// </summary>
    Task ReadAsync(byte[] dataBytes, CancellationToken cancellationToken);

    /// <summary>
    /// Drops the received bytes not read yet.
    /// </summary>
    Task ClearInBufferAsync(CancellationToken cancellationToken);
}
