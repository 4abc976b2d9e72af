using System;

namespace LanriRen.Serial.Messaging;

/// <summary>
/// Writes the bytes of a message to send.
/// </summary>
public interface ISerialWriter
{
    /// <summary>
    /// Writes a byte to the writer.
    /// </summary>
    void WriteByte(byte value);

    /// <summary>
    /// Writes bytes to the writer.
    /// </summary>
    void WriteBytes(ReadOnlyMemory<byte> bytes);

    /// <summary>
    /// Writes bytes to the writer.
    /// </summary>
    void WriteBytes(ReadOnlySpan<byte> bytes);
}
