/*
 * Runs a stream telegram through a message processor: it writes the request once, then reads reply
 * after reply into the same telegram, pushing each reply's item into a channel that the caller
 * drains through AsyncEnumerable while this execution still holds the socket.
 */
namespace LanriRen.Serial.Telegrams.Internal;

using System.Threading.Channels;
using Messaging;
using Sockets;

// Keeps the socket until the last reply of the stream is read; the caller reads the items meanwhile.
internal sealed class StreamTelegramExecution<TItem> : ITelegramExecution {
	private readonly ISerialStreamTelegram<TItem> _telegram;
	private readonly ISerialMessageProcessor _messageProcessor;
	private readonly CancellationToken _cancellationToken;
	/// <summary>
	/// Unbounded, so TryWrite fails only after completion, and reading replies never waits for the
	/// caller to take items.
	/// </summary>
	private readonly Channel<TItem> _items = Channel.CreateUnbounded<TItem>(
		new UnboundedChannelOptions { SingleReader = true, SingleWriter = true });

	public StreamTelegramExecution(ISerialStreamTelegram<TItem> telegram,
		ISerialMessageProcessor messageProcessor, ISerialSocket socket,
		CancellationToken cancellationToken) {
		this._telegram = telegram;
		this._messageProcessor = messageProcessor;
		this.Socket = socket;
		this._cancellationToken = cancellationToken;
	}

	public object Telegram => this._telegram;
	public ISerialSocket Socket { get; }
	public IAsyncEnumerable<TItem> AsyncEnumerable => this._items.Reader.ReadAllAsync(this._cancellationToken);

	public async Task ExecuteAsync() {
		try {
			this._cancellationToken.ThrowIfCancellationRequested();
			await this._messageProcessor.WriteAsync(this._telegram, this._cancellationToken)
				.ConfigureAwait(false);
			while (true) {
				await this._messageProcessor.ReadAsync(this._telegram, this._cancellationToken)
					.ConfigureAwait(false);
				if (this._telegram.IsCompleted) {
					break;
				}
				this._items.Writer.TryWrite(this._telegram.Item);
			}
			this._items.Writer.TryComplete();
		} catch (Exception x) {
			// Completing with the exception makes the caller's enumeration throw it after the
			// items already queued; the rethrow lets the caller of ExecuteAsync see the fault too.
			this._items.Writer.TryComplete(x);
			throw;
		}
	}
}
