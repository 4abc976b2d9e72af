using System.Text;

namespace ElbeLix.EvalKit.Serial.Data.Parameters;

/// <summary>
/// A text parameter; on the device ASCII, padded with NUL to its length.
/// </summary>
public class StringParameter : BaseParameter<string?>
{
    public override void SetValue(object value)
    {
        Value = value?.ToString();
    }

    public override void SetValueFromBytes(byte[] value)
    {
        // Trailing NUL padding is dropped. Bytes above 127 decode as '?'.
        Value = Encoding.ASCII.GetString(value).TrimEnd('\0');
    }

    public override byte[] GetBytesFromValue()
    {
        var bytes = new byte[Length];
        var text = Encoding.ASCII.GetBytes(Value ?? "");
        // Longer text is cut to Length. Characters outside ASCII are encoded as '?'.
        Array.Copy(text, bytes, Math.Min(text.Length, Length));
        return bytes;
    }
}
