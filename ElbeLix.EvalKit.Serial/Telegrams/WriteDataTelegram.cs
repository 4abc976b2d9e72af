using ElbeLix.EvalKit.Serial.Core;
using ElbeLix.EvalKit.Serial.Data;
using LanriRen.Serial.Messaging;
using LanriRen.Serial.Telegrams;

namespace ElbeLix.EvalKit.Serial.Telegrams;

/// <summary>
/// Writes registers: sends 02 hi lo len data, the reply 02 hi lo len carries no data
/// (an error reply 02 00 20 02 carries the error code, which is then the result).
/// </summary>
public class WriteDataTelegram : ISerialTelegram<byte[]>, IEvalKitResponseReader, IHasTelegramId
{
    private readonly byte[] _address;
    private readonly byte[] _data;
    private readonly int _length;

    /// <param name="address">The register address, big endian.</param>
    /// <param name="data">The data, padded with zeros or cut to the length.</param>
    /// <param name="length">The number of bytes to write.</param>
    public WriteDataTelegram(byte[] address, byte[] data, int length)
    {
        _address = address;
        _data = data;
        _length = length;
        // The high bit is cleared, so the frame reads as a write. Address 92 34 with length 2
        // expects 02 12 34 02. Only the first two address bytes are used.
        AnswerFrameStart = new byte[] { 0x02, (byte)(address[0] & 0x7F), address[1], (byte)length };
    }

    public TelegramId Id { get; }
    public bool IsResponseToWriteRequest => true;
    public byte[] AnswerFrameStart { get; }
    public byte[] Result { get; private set; } = Array.Empty<byte>();

    public void WriteData(ISerialWriter writer)
    {
        // The payload is always exactly length bytes. Data 01 02 03 sends 01 02 with length 2, and
        // 01 02 03 00 with length 4.
        var data = new byte[_length];
        Array.Copy(_data, data, Math.Min(_data.Length, _length));
        writer.WriteByte((byte)(_address[0] & 0x7F));
        writer.WriteByte(_address[1]);
        writer.WriteByte((byte)_length);
        writer.WriteBytes(data.AsSpan());
    }

    public void ReadData(ISerialReader reader)
    {
        // An empty reply body leaves Result empty. Any body, such as an error code, becomes the
        // result.
        var data = new byte[reader.Remaining];
        reader.ReadBytes(data.AsSpan());
        Result = data;
    }
}
