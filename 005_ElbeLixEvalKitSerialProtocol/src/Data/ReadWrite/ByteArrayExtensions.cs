using LanriRen.Serial.Messaging;

namespace ElbeLix.EvalKit.Serial.Data.ReadWrite;

internal static class ByteArrayExtensions
{
    public static byte[] Read(this ISerialReader reader, int expectedLength)
    {
        var result = Span<byte>.Empty;
        reader.ReadBytes(result, expectedLength);
        return result.ToArray();
    }

    public static void Write(this ISerialWriter writer, byte[] value)
    {
        writer.WriteBytes((ReadOnlyMemory<byte>)value);
    }
}
