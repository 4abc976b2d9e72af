/*
 * Telegram service that passes all three ExecuteAsync forms (no result, single result, stream)
 * straight to SerialTelegramService. Each override first casts the telegram to IHasTelegramId and
 * discards the id. A telegram without that interface therefore fails with InvalidCastException
 * before the base call runs.
 */
using ElbeLix.EvalKit.Serial.Data;
using ElbeLix.EvalKit.Serial.Data.ReadWrite;
using LanriRen.Serial.Telegrams;
using Microsoft.Extensions.Logging;
using LanriRen.Serial.Telegrams.Implementation;
using LanriRen.Serial.Messaging;

namespace ElbeLix.EvalKit.Serial.Core {
    internal class EvalKitTelegramService : SerialTelegramService {
        private readonly ILogger<EvalKitTelegramService> _logger;

        public EvalKitTelegramService(Args args, ILogger<EvalKitTelegramService> logger) : base(args) {
            _logger = logger;
        }

        /// <inheritdoc />
        public override Task ExecuteAsync(ISerialTelegram telegram, CancellationToken cancellationToken) {
#pragma warning disable IDE0059 // Unnecessary assignment of a value
            TelegramId id = ((IHasTelegramId)telegram).Id;
#pragma warning restore IDE0059 // Unnecessary assignment of a value

            return base.ExecuteAsync(telegram, cancellationToken);
        }

        /// <inheritdoc />
        public override Task<TResult> ExecuteAsync<TResult>(ISerialTelegram<TResult> telegram, CancellationToken cancellationToken) {
#pragma warning disable IDE0059 // Unnecessary assignment of a value
            TelegramId id = ((IHasTelegramId)telegram).Id;
#pragma warning restore IDE0059 // Unnecessary assignment of a value

            return base.ExecuteAsync(telegram, cancellationToken);
        }

        /// <inheritdoc />
        public override IAsyncEnumerable<TItem> ExecuteAsync<TItem>(ISerialStreamTelegram<TItem> telegram, CancellationToken cancellationToken) {
#pragma warning disable IDE0059 // Unnecessary assignment of a value
            // This method is not an iterator, so for streams the cast runs when ExecuteAsync is
            // called, not when enumeration begins.
            TelegramId id = ((IHasTelegramId)telegram).Id;
#pragma warning restore IDE0059 // Unnecessary assignment of a value

            return base.ExecuteAsync(telegram, cancellationToken);
        }
    }
}
