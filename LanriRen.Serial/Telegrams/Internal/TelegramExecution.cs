/*
 * Runs a telegram with a single reply: ExecuteAsync writes the request, reads the reply into the
 * same telegram, then settles the TaskCompletionSource the caller awaits through Task with the
 * result, the cancellation or the fault. The non-generic subclass reuses this path for telegrams
 * without a result by passing a getter that returns null.
 */
namespace LanriRen.Serial.Telegrams.Internal;

using Messaging;
using Sockets;

internal class TelegramExecution<TResult> : ITelegramExecution {
	private readonly ISerialTelegram _telegram;
	private readonly Func<TResult> _getResult;
	private readonly ISerialMessageProcessor _messageProcessor;
	private readonly CancellationToken _cancellationToken;
	/// <summary>
	/// RunContinuationsAsynchronously keeps the caller's continuation from running inline inside
	/// ExecuteAsync when the task is settled.
	/// </summary>
	private readonly TaskCompletionSource<TResult> _completion =
		new(TaskCreationOptions.RunContinuationsAsynchronously);

	public TelegramExecution(ISerialTelegram<TResult> telegram,
		ISerialMessageProcessor messageProcessor, ISerialSocket socket,
		CancellationToken cancellationToken)
		: this(telegram, () => telegram.Result, messageProcessor, socket, cancellationToken) { }

	private protected TelegramExecution(ISerialTelegram telegram, Func<TResult> getResult,
		ISerialMessageProcessor messageProcessor, ISerialSocket socket,
		CancellationToken cancellationToken) {
		this._telegram = telegram;
		this._getResult = getResult;
		this._messageProcessor = messageProcessor;
		this.Socket = socket;
		this._cancellationToken = cancellationToken;
	}

	public object Telegram => this._telegram;
	public ISerialSocket Socket { get; }
	public Task<TResult> Task => this._completion.Task;

	public async Task ExecuteAsync() {
		try {
			this._cancellationToken.ThrowIfCancellationRequested();
			await this._messageProcessor.WriteAsync(this._telegram, this._cancellationToken)
				.ConfigureAwait(false);
			await this._messageProcessor.ReadAsync(this._telegram, this._cancellationToken)
				.ConfigureAwait(false);
			// The getter runs only after ReadAsync, so the result comes from the reply just parsed
			// into the telegram.
			this._completion.TrySetResult(this._getResult());
		} catch (OperationCanceledException x) {
			this._completion.TrySetCanceled(x.CancellationToken);
			throw;
		} catch (Exception x) {
			this._completion.TrySetException(x);
			throw;
		}
	}
}

internal sealed class TelegramExecution : TelegramExecution<object?> {
	public TelegramExecution(ISerialTelegram telegram, ISerialMessageProcessor messageProcessor,
		ISerialSocket socket, CancellationToken cancellationToken)
		: base(telegram, () => null, messageProcessor, socket, cancellationToken) { }
}
