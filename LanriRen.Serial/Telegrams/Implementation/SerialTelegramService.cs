/*
 * Sends telegrams over one socket by wrapping each in an execution object and queuing it on the
 * shared worker, which runs it later. Every ExecuteAsync overload returns the execution's task or
 * async enumerable straight away, so the caller observes completion. All three overloads reuse one
 * message processor, created from the factory for this socket. Args bundles the constructor
 * dependencies so dependency injection can build them with the socket supplied explicitly.
 */
namespace LanriRen.Serial.Telegrams.Implementation;

using Internal;
using Messaging;
using Sockets;

public class SerialTelegramService : ISerialTelegramService {
	private readonly SerialTelegramServiceWorker _worker;
	private readonly ISerialMessageProcessor _messageProcessor;
	private readonly ISerialSocket _socket;

	public SerialTelegramService(Args args) {
		this._worker = args.Worker;
		// The processor is created once here for the socket and shared by every execution this
		// service queues.
		this._messageProcessor = args.MessageProcessorFactory.Create(args.Socket);
		this._socket = args.Socket;
	}

	public virtual Task ExecuteAsync(ISerialTelegram telegram,
		CancellationToken cancellationToken = default) {
		var execution = new TelegramExecution(telegram, this._messageProcessor,
			this._socket, cancellationToken);

		// Enqueue may throw ObjectDisposedException if the worker has been disposed; the task is
		// not created in that case.
		this._worker.EnqueueExecution(this._socket, execution);

		return execution.Task;
	}

	public virtual Task<TResult> ExecuteAsync<TResult>(ISerialTelegram<TResult> telegram,
		CancellationToken cancellationToken = default) {
		var execution = new TelegramExecution<TResult>(telegram, this._messageProcessor,
			this._socket, cancellationToken);

		this._worker.EnqueueExecution(this._socket, execution);

		return execution.Task;
	}

	public virtual IAsyncEnumerable<TItem> ExecuteAsync<TItem>(
		ISerialStreamTelegram<TItem> telegram, CancellationToken cancellationToken = default) {
		var execution = new StreamTelegramExecution<TItem>(telegram,
			this._messageProcessor, this._socket, cancellationToken);

		this._worker.EnqueueExecution(this._socket, execution);

		return execution.AsyncEnumerable;
	}

	public class Args {
		public Args(SerialTelegramServiceWorker worker,
			ISerialMessageProcessorFactory messageProcessorFactory, ISerialSocket socket) {
			this.Worker = worker;
			this.MessageProcessorFactory = messageProcessorFactory;
			this.Socket = socket;
		}

		public SerialTelegramServiceWorker Worker { get; }
		public ISerialMessageProcessorFactory MessageProcessorFactory { get; }
		public ISerialSocket Socket { get; }
	}
}
