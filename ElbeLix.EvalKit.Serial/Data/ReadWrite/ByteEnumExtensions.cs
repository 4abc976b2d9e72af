/*
 * Enums travel as one byte; reading accepts bytes with no defined member, and writing needs a
 * byte-backed enum for the unboxing cast.
 */
using LanriRen.Serial.Messaging;

namespace ElbeLix.EvalKit.Serial.Data.ReadWrite;

internal static class ByteEnumExtensions
{
    public static TEnum ReadByteEnum<TEnum>(this ISerialReader reader) where TEnum : Enum
    {
        return (TEnum)Enum.ToObject(typeof(TEnum), reader.ReadByte());
    }

    public static void Write<TEnum>(this ISerialWriter writer, TEnum value) where TEnum : Enum
    {
        writer.WriteByte((byte)(object)value);
    }
}
