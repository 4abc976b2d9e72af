/*
 * Serial-port socket for the evaluation kit. It wraps each write, read and input-buffer clear in a
 * request object and awaits it through the base class's AwaitIORequestAsync. The public WriteAsync
 * and ReadAsync run CoreInitializeAsync before every transfer, and that override logs the
 * initialized message each time it runs. ClearInBufferAsync skips that step.
 */
using ElbeLix.EvalKit.Serial.Sockets.Implementation.SerialPort;
using ElbeLix.EvalKit.Serial.Logging;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ElbeLix.EvalKit.Serial.Core {
    public class EvalKitSocket : LanriRen.Serial.Sockets.Implementation.SerialPort.SerialPortSocket<EvalKitSocketOptions>, IEvalKitSocket {
        private readonly ILogger<EvalKitSocket> _logger;
        public EvalKitSocket(ILogger<EvalKitSocket> logger, IOptionsMonitor<EvalKitSocketOptions> options, string name) : base(options, name) {
            _logger = logger;
        }

        protected override async Task CoreInitializeAsync(CancellationToken cancellationToken) {
            await base.CoreInitializeAsync(cancellationToken).ConfigureAwait(false);

            _logger.SerialSocketInitialized(Name);
        }

        /// <summary>
        /// The address bytes travel separately from the data. The clearInBuffer flag is carried on
        /// the request unchanged.
        /// </summary>
        protected async Task CoreWriteAsync(List<byte> dataBytes, List<byte> adressBytes, CancellationToken cancellationToken, bool clearInBuffer) {
            await AwaitIORequestAsync(new EvalKitWriteRequest(dataBytes, adressBytes, cancellationToken, clearInBuffer)).ConfigureAwait(false);
        }

        /// <summary>
        /// The shown callers size buffer to exactly the number of bytes they expect next.
        /// </summary>
        protected async Task CoreReadAsync(byte[] buffer, CancellationToken cancellationToken) {
            await AwaitIORequestAsync(new EvalKitReadRequest(buffer, cancellationToken)).ConfigureAwait(false);
        }

        public async Task WriteAsync(List<byte> dataBytes, List<byte> adressBytes, CancellationToken cancellationToken, bool clearInBuffer) {
            await CoreInitializeAsync(cancellationToken).ConfigureAwait(false);
            await CoreWriteAsync(dataBytes, adressBytes, cancellationToken, clearInBuffer).ConfigureAwait(false);
        }

        public async Task ReadAsync(byte[] dataBytes, CancellationToken cancellationToken) {
            await CoreInitializeAsync(cancellationToken).ConfigureAwait(false);
            await CoreReadAsync(dataBytes, cancellationToken).ConfigureAwait(false);
        }

        public async Task ClearInBufferAsync(CancellationToken cancellationToken) {
            await AwaitIORequestAsync(new EvalKitClearBufferRequest(cancellationToken)).ConfigureAwait(false);
        }

        /// <summary>
        /// The base close runs first, so the closed message is logged only if it did not throw.
        /// </summary>
        protected override async Task CoreCloseAsync(bool awaitRunning) { 
            await base.CoreCloseAsync(awaitRunning);
            _logger.SerialSocketClosed(Name);
        }
    }
}
