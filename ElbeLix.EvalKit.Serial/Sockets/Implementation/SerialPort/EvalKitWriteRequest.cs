/*
 * Builds one EvalKit frame from address and data and sends it on the serial port's stream,
 * optionally dropping the received bytes not read yet before writing.
 */
using ElbeLix.EvalKit.Common.Utils.Utilities;
using LanriRen.Serial.Sockets.Implementation.SerialPort;

namespace ElbeLix.EvalKit.Serial.Sockets.Implementation.SerialPort;

/// <summary>
/// Sends the frame 02 address data checksum 03 (checksum: two's complement of the sum of address and data).
/// </summary>
public class EvalKitWriteRequest : SerialPortIORequest
{
    private readonly List<byte> _data;
    private readonly List<byte> _address;
    private readonly bool _clearInBuffer;

    public EvalKitWriteRequest(List<byte> data, List<byte> address, CancellationToken cancellationToken, bool clearInBuffer)
        : base(cancellationToken)
    {
        _data = data;
        _address = address;
        _clearInBuffer = clearInBuffer;
    }

    protected override async Task ExecuteAsync(System.IO.Ports.SerialPort serialPort)
    {
        // Checked before touching the port, so a canceled request neither discards input nor
        // writes.
        CancellationToken.ThrowIfCancellationRequested();
        if (_clearInBuffer)
        {
            serialPort.DiscardInBuffer();
        }

        var content = _address.Concat(_data).ToArray();
        // E.g. address {0x01, 0x02} and data {0x05} give 02 01 02 05, the checksum, then 03; the
        // start and end bytes stay out of the checksum.
        var frame = new[] { (byte)0x02 }.Concat(content).Append(Checksum.Calculate(content)).Append((byte)0x03).ToArray();
        await serialPort.BaseStream.WriteAsync(frame, CancellationToken).ConfigureAwait(false);
    }
}
