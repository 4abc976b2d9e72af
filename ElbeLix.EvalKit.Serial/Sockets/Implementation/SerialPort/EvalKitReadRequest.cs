using System.Diagnostics;
using LanriRen.Serial.Sockets.Implementation.SerialPort;

namespace ElbeLix.EvalKit.Serial.Sockets.Implementation.SerialPort;

/// <summary>
/// Reads until the buffer is full, however the bytes are split on the line. It waits until all of them
/// have come and only then takes them, so a canceled or timed out read (the port's ReadTimeout) takes nothing.
/// </summary>
public class EvalKitReadRequest : SerialPortIORequest
{
    private readonly byte[] _buffer;

    public EvalKitReadRequest(byte[] buffer, CancellationToken cancellationToken)
        : base(cancellationToken)
    {
        _buffer = buffer;
    }

    protected override async Task ExecuteAsync(System.IO.Ports.SerialPort serialPort)
    {
        var waited = Stopwatch.StartNew();
        // Polls every millisecond until the whole reply is waiting. A negative ReadTimeout means
        // infinite, and then only cancellation ends the wait.
        while (serialPort.BytesToRead < _buffer.Length)
        {
            if (serialPort.ReadTimeout >= 0 && waited.ElapsedMilliseconds > serialPort.ReadTimeout)
            {
                throw new TimeoutException($"{_buffer.Length} bytes did not come within {serialPort.ReadTimeout} ms.");
            }

            await Task.Delay(1, CancellationToken).ConfigureAwait(false);
        }

        // ReadAsync may return fewer bytes than asked, so the loop reads until the buffer is full.
        for (var count = 0; count < _buffer.Length;)
        {
            count += await serialPort.BaseStream.ReadAsync(_buffer.AsMemory(count), CancellationToken).ConfigureAwait(false);
        }
    }
}
