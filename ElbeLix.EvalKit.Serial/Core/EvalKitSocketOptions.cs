/*
 * Options for the evaluation kit port. Both overrides only call the base, so defaults and port
 * settings match SerialPortSocketOptions.
 */
using ElbeLix.EvalKit.Serial.Sockets.Implementation.SerialPort;
using LanriRen.Serial.Sockets.Implementation.SerialPort;

namespace ElbeLix.EvalKit.Serial.Core {
    public class EvalKitSocketOptions : SerialPortSocketOptions {
        protected override void ApplyDefaultsFrom(System.IO.Ports.SerialPort serialPort) {
            base.ApplyDefaultsFrom(serialPort);
        }

        public override void ApplyTo(System.IO.Ports.SerialPort serialPort) {
            base.ApplyTo(serialPort);
        }
    }
}
