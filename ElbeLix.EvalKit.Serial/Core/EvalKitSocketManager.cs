/*
 * Socket manager that builds each named socket as an EvalKitSocket. Each socket gets its own typed
 * logger from the injected factory and shares the manager's options monitor.
 */
using ElbeLix.EvalKit.Serial.Sockets.Implementation.SerialPort;
using LanriRen.Serial.Sockets.Implementation;
using LanriRen.Serial.Sockets.Implementation.SerialPort;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ElbeLix.EvalKit.Serial.Core {
    internal class EvalKitSocketManager : SerialPortSocketManager<EvalKitSocketOptions> {
        private readonly ILoggerFactory _loggerFactory;

        public EvalKitSocketManager(ILoggerFactory loggerFactory, IOptionsMonitor<EvalKitSocketOptions> options) : base(options) { 
            _loggerFactory = loggerFactory;
        }

        protected override SerialSocketBase CreateSocket(string name) {
            return new EvalKitSocket(_loggerFactory.CreateLogger<EvalKitSocket>(), Options, name);
        }
    }
}
