using System;
using LanriRen.Serial.Exceptions;

namespace LanriRen.Serial.Messaging.Implementation;

/// <summary>
/// Reader class which have method to reading bytes.
/// </summary>
public class SerialReader : ISerialReader
{
    /// <summary>
    /// Holds only the unread bytes. Each consuming read or skip re-slices from the front, so
    /// Remaining shrinks without copying data.
    /// </summary>
    private ReadOnlyMemory<byte> _memory;

    /// <summary>
    /// Gets the number of unreaded bytes.
    /// </summary>
    public int Remaining => _memory.Length;

    /// <summary>
    /// Initializes an instance of the <see cref="SerialReader"/> class.
    /// </summary>
    /// <param name="memory">The buffer memory to read.</param>
    public SerialReader(ReadOnlyMemory<byte> memory)
    {
        _memory = memory;
    }

    /// <summary>
    /// Skips bytes from the beginning.
    /// </summary>
    /// <param name="count">The count of skipping bytes.</param>
    public virtual int SkipBytes(int count)
    {
        // Skipping past the end empties the reader without throwing, and the actual count is
        // returned; with 3 bytes left, SkipBytes(5) returns 3. A negative count makes Slice throw
        // ArgumentOutOfRangeException.
        count = Math.Min(_memory.Length, count);
        _memory = _memory.Slice(count, _memory.Length - count);
        return count;
    }

    /// <summary>
    /// Reads a single byte from bytes.
    /// </summary>
    /// <param name="peek">
    /// Set <c>true</c> to read value without moving to next. Otherwise, <c>false</c>.
    /// </param>
    /// <returns>The byte value to read.</returns>
    /// <exception cref="LanriRen.Serial.Exceptions.InvalidSerialResponseException">
    /// Unavailable to read specified values.
    /// </exception>
    public byte ReadByte(bool peek = false)
    {
        Span<byte> buffer = stackalloc byte[1];
        // The buffer length 1 becomes the minimum count, so an empty reader throws
        // InvalidSerialResponseException inside ReadBytes.
        var count = this.ReadBytes(buffer, peek);
        if (count == 0) throw new InvalidSerialResponseException("Cannot read, no more bytes left");
        return buffer[0];
    }

    /// <summary>
    /// Reads bytes from the reader.
    /// </summary>
    /// <param name="buffer">The buffer to store readed bytes.</param>
    /// <param name="minCount">Minimum count of bytes to read.</param>
    /// <param name="peek">
    /// Set <c>true</c> to read value without moving to next. Otherwise, <c>false</c>.
    /// </param>
    /// <returns>The readed bytes cout.</returns>
    /// <exception cref="LanriRen.Serial.Exceptions.InvalidSerialResponseException">
    /// Unable to read specified bytes.
    /// </exception>
    public virtual int ReadBytes(Span<byte> buffer, int minCount, bool peek = false)
    {
        // At most the buffer length is taken. With 10 bytes left, a 4-byte buffer gets 4 and a
        // 16-byte buffer gets 10, which must still reach minCount.
        var actualCount = Math.Min(_memory.Length, buffer.Length);

        // The check runs before copying or slicing, so on failure neither the buffer nor the read
        // position changes.
        if (actualCount < minCount)
        {
            throw new InvalidSerialResponseException($"Only {actualCount} bytes remaining, but {minCount} were expected");
        }

        _memory
            .Slice(0, actualCount)
            .Span
            .CopyTo(buffer);

        // A peek copies the bytes but keeps the position, so the next read returns the same bytes
        // again.
        if (!peek)
        {
            _memory = _memory.Slice(actualCount, _memory.Length - actualCount);
        }

        return actualCount;
    }

    /// <summary>
    /// Reads bytes from the reader.
    /// </summary>
    /// <param name="buffer">The buffer to store readed bytes.</param>
    /// <param name="minCount">Minimum count of bytes to read.</param>
    /// <param name="peek">
    /// Set <c>true</c> to read value without moving to next. Otherwise, <c>false</c>.
    /// </param>
    /// <returns>The readed bytes cout.</returns>
    /// <exception cref="LanriRen.Serial.Exceptions.InvalidSerialResponseException">
    /// Unable to read specified bytes.
    /// </exception>
    public int ReadBytes(Memory<byte> buffer, int minCount, bool peek = false)
    {
        return this.ReadBytes(buffer.Span, minCount, peek);
    }

    /// <summary>
    /// Reads all readable bytes from the reader.
    /// </summary>
    /// <param name="buffer">The buffer to store readed bytes.</param>
    /// <param name="peek">
    /// Set <c>true</c> to read value without moving to next. Otherwise, <c>false</c>.
    /// </param>
    /// <returns>The readed bytes cout.</returns>
    /// <exception cref="LanriRen.Serial.Exceptions.InvalidSerialResponseException">
    /// Unable to read specified bytes.
    /// </exception>
    public int ReadBytes(Span<byte> buffer, bool peek = false)
    {
        // The minimum count equals the buffer length, so this succeeds only when the buffer can be
        // filled completely and otherwise throws.
        return this.ReadBytes(buffer, buffer.Length, peek);
    }

    /// <summary>
    /// Reads all readable bytes from the reader.
    /// </summary>
    /// <param name="buffer">The buffer to store readed bytes.</param>
    /// <param name="peek">
    /// Set <c>true</c> to read value without moving to next. Otherwise, <c>false</c>.
    /// </param>
    /// <returns>The readed bytes cout.</returns>
    /// <exception cref="LanriRen.Serial.Exceptions.InvalidSerialResponseException">
    /// Unable to read specified bytes.
    /// </exception>
    public int ReadBytes(Memory<byte> buffer, bool peek = false)
    {
        return this.ReadBytes(buffer, buffer.Length, peek);
    }
}
