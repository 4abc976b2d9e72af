using System;

namespace LanriRen.Serial.Messaging;

/// <summary>
/// Reads the bytes of a received message.
/// </summary>
public interface ISerialReader
{
    /// <summary>
    /// Gets the number of unreaded bytes.
    /// </summary>
    int Remaining { get; }

    /// <summary>
    /// Skips bytes from the beginning.
    /// </summary>
    int SkipBytes(int count);

    /// <summary>
    /// Reads a single byte.
    /// </summary>
    byte ReadByte(bool peek = false);

    /// <summary>
    /// Reads at least <paramref name="minCount"/> bytes into the buffer.
    /// </summary>
    int ReadBytes(Span<byte> buffer, int minCount, bool peek = false);

    /// <summary>
    /// Reads at least <paramref name="minCount"/> bytes into the buffer.
    /// </summary>
    int ReadBytes(Memory<byte> buffer, int minCount, bool peek = false);

    /// <summary>
    /// Fills the buffer.
    /// </summary>
    int ReadBytes(Span<byte> buffer, bool peek = false);

    /// <summary>
    /// Fills the buffer.
    /// </summary>
    int ReadBytes(Memory<byte> buffer, bool peek = false);
}
