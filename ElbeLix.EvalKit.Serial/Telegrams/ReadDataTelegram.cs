using ElbeLix.EvalKit.Serial.Core;
using ElbeLix.EvalKit.Serial.Data;
using LanriRen.Serial.Messaging;
using LanriRen.Serial.Telegrams;

namespace ElbeLix.EvalKit.Serial.Telegrams;

/// <summary>
/// Reads registers: sends 02 hi|80 lo len, the reply 02 hi|80 lo len data gives the data.
/// </summary>
public class ReadDataTelegram : ISerialTelegram<byte[]>, IEvalKitResponseReader, IHasTelegramId
{
    private readonly byte[] _address;
    private readonly byte[] _requestData;

    /// <param name="address">The register address, big endian.</param>
    /// <param name="requestData">The request data: the number of bytes to read.</param>
    /// <param name="length">The number of bytes the reply carries.</param>
    public ReadDataTelegram(byte[] address, byte[] requestData, int length)
    {
        _address = address;
        _requestData = requestData;
        // The high bit of the first address byte marks a read. Address 12 34 with length 4 expects
        // a reply starting 02 92 34 04. Only the first two address bytes are used, and there must
        // be at least two.
        AnswerFrameStart = new byte[] { 0x02, (byte)(address[0] | 0x80), address[1], (byte)length };
    }

    public TelegramId Id { get; }
    public bool IsResponseToWriteRequest => false;
    public byte[] AnswerFrameStart { get; }

    /// <summary>
    /// Gets the data of the reply; empty if it had none.
    /// </summary>
    public byte[] Result { get; private set; } = Array.Empty<byte>();

    public void WriteData(ISerialWriter writer)
    {
        writer.WriteByte((byte)(_address[0] | 0x80));
        writer.WriteByte(_address[1]);
        // The request data is sent as is; BaseParameter passes the length as one byte.
        writer.WriteBytes(_requestData.AsSpan());
    }

    public void ReadData(ISerialReader reader)
    {
        // Takes every remaining byte of the reply as the result, whatever length was asked for.
        var data = new byte[reader.Remaining];
        reader.ReadBytes(data.AsSpan());
        Result = data;
    }
}
