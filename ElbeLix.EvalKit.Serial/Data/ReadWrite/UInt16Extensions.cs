/*
 * Reads and writes unsigned 16-bit numbers as two bytes, most significant first; e.g. 0x1234
 * travels as 0x12 then 0x34, and reading reverses this.
 */
using System.Buffers.Binary;
using LanriRen.Serial.Messaging;

namespace ElbeLix.EvalKit.Serial.Data.ReadWrite;

internal static class UInt16Extensions
{
    public static ushort ReadUInt16(this ISerialReader reader)
    {
        Span<byte> bytes = stackalloc byte[2];
        reader.ReadBytes(bytes);
        return BinaryPrimitives.ReadUInt16BigEndian(bytes);
    }

    public static void Write(this ISerialWriter writer, ushort value)
    {
        Span<byte> bytes = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(bytes, value);
        writer.WriteBytes(bytes);
    }
}
