/*
 * Wraps one byte as a typed identifier that converts implicitly to and from byte and prints itself
 * through HexConvert.ToHex.
 */
using ElbeLix.EvalKit.Serial.Utils;

namespace ElbeLix.EvalKit.Serial.Data;

public readonly record struct TelegramId(byte Value)
{
    public static implicit operator byte(TelegramId value)
    {
        return value.Value;
    }

    public static implicit operator TelegramId(byte value)
    {
        return new TelegramId(value);
    }

    public override string ToString()
    {
        return HexConvert.ToHex(Value);
    }
}
