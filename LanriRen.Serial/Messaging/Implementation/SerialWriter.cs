using System;
using System.Buffers;

namespace LanriRen.Serial.Messaging.Implementation;

/// <summary>
/// Writer clss which have method to writing bytes.
/// </summary>
public class SerialWriter : ISerialWriter
{
    /// <summary>
    /// Gets the count of written bytes.
    /// </summary>
    public int WrittenCount => _bufferWriter.WrittenCount;

    /// <summary>
    /// Gets a read-only view over the buffer written into the underlying <see cref="System.Buffers.ArrayBufferWriter{T}"/> buffer so far.
    /// </summary>
    public ReadOnlyMemory<byte> WrittenMemory => _bufferWriter.WrittenMemory;

    /// <summary>
    /// Gets a read-only view over the buffer written into the underlying <see cref="System.Buffers.ArrayBufferWriter{T}"/> buffer so far.
    /// </summary>
    public ReadOnlySpan<byte> WrittenSpan => _bufferWriter.WrittenSpan;

    /// <summary>
    /// Grows as needed. A WrittenMemory or WrittenSpan taken earlier does not include bytes written
    /// after it was taken.
    /// </summary>
    private readonly ArrayBufferWriter<byte> _bufferWriter;

    /// <summary>
    /// Initializes an instance of <see cref="SerialWriter"/> class.
    /// </summary>
    public SerialWriter()
    {
        _bufferWriter = new();
    }

    /// <summary>
    /// Initializes an instance of <see cref="SerialWriter"/> class with specific capacity.
    /// </summary>
    /// <param name="initialCapacity">The initial buffer capactiry.</param>
    public SerialWriter(int initialCapacity)
    {
        // ArrayBufferWriter throws ArgumentException when initialCapacity is zero or negative.
        _bufferWriter = new(initialCapacity);
    }

    /// <summary>
    /// Writes a byte to the writer.
    /// </summary>
    /// <param name="value">The byte value to write.</param>
    public void WriteByte(byte value)
    {
        // Goes through the virtual span overload so that an override also sees single bytes;
        // stackalloc avoids a heap array for one byte.
        Span<byte> bytes = stackalloc byte[] { value };
        this.WriteBytes(bytes);
    }

    /// <summary>
    /// Writes bytes to the writer.
    /// </summary>
    /// <param name="bytes">The bytes to write.</param>
    public void WriteBytes(ReadOnlyMemory<byte> bytes)
    {
        // Also routed to the virtual span overload, so every write passes through one method.
        this.WriteBytes(bytes.Span);
    }

    /// <summary>
    /// Writes bytes to the writer.
    /// </summary>
    /// <param name="bytes">The bytes to write.</param>
    public virtual void WriteBytes(ReadOnlySpan<byte> bytes)
    {
        _bufferWriter.Write(bytes);
    }
}
