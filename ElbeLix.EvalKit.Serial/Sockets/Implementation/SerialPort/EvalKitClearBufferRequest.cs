/*
 * Runs SerialPort.DiscardInBuffer as a port request and returns an already completed task, as
 * discarding the received bytes does not wait on the line.
 */
using LanriRen.Serial.Sockets.Implementation.SerialPort;

namespace ElbeLix.EvalKit.Serial.Sockets.Implementation.SerialPort;

/// <summary>
/// Drops the received bytes not read yet.
/// </summary>
public class EvalKitClearBufferRequest : SerialPortIORequest
{
    public EvalKitClearBufferRequest(CancellationToken cancellationToken)
        : base(cancellationToken)
    {
    }

    protected override Task ExecuteAsync(System.IO.Ports.SerialPort serialPort)
    {
        serialPort.DiscardInBuffer();
        return Task.CompletedTask;
    }
}
