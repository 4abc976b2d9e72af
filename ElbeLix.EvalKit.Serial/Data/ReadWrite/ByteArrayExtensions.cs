/*
 * Read fills a new buffer of the requested length from the serial reader and returns a copy; Write
 * sends the whole array.
 */
using LanriRen.Serial.Messaging;

namespace ElbeLix.EvalKit.Serial.Data.ReadWrite;

internal static class ByteArrayExtensions
{
    public static byte[] Read(this ISerialReader reader, int expectedLength)
    {
        Span<byte> result = new byte[expectedLength];
        reader.ReadBytes(result, expectedLength);
        return result.ToArray();
    }

    public static void Write(this ISerialWriter writer, byte[] value)
    {
        writer.WriteBytes((ReadOnlyMemory<byte>)value);
    }
}
