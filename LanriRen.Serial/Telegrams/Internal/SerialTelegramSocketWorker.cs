namespace LanriRen.Serial.Telegrams.Internal;

using System.Threading.Channels;
using Sockets;

// Runs the executions of one socket one after another, in the order they were added.
internal abstract class SerialTelegramSocketWorker : IAsyncDisposable {
	/// <summary>
	/// Shared by all workers, so ids are unique across the process.
	/// </summary>
	private static int s_lastId;

	private readonly ISerialSocket _socket;
	private readonly Channel<ITelegramExecution> _executions =
		Channel.CreateUnbounded<ITelegramExecution>(new UnboundedChannelOptions { SingleReader = true });
	/// <summary>
	/// Stays completed until BeginExecutionLoop, so disposing a worker that was never started does
	/// not wait.
	/// </summary>
	private Task _executionLoop = Task.CompletedTask;
	/// <summary>
	/// Counts queued plus running executions. It is raised before the write, so AllowCleanUp cannot
	/// see 0 while an add is under way. If completion wins, TryWrite fails, the add is undone, and
	/// the caller makes a new worker.
	/// </summary>
	private int _pendingCount;

	// The first execution is queued here without the virtual TryAddExecution:
	// a derived class is not constructed yet.
	protected SerialTelegramSocketWorker(ISerialSocket socket, ITelegramExecution firstExecution) {
		this._socket = socket;
		this.Id = Interlocked.Increment(ref s_lastId);
		this.Enqueue(firstExecution);
	}

	public int Id { get; }

	public void BeginExecutionLoop() {
		this._executionLoop = Task.Run(this.RunExecutionLoopAsync);
	}

	public virtual bool TryAddExecution(ISerialSocket socket, ITelegramExecution execution)
		=> ReferenceEquals(socket, this._socket) && this.Enqueue(execution);

	// Agrees to be removed when nothing waits or runs; then it takes no more executions
	// and its loop ends.
	public bool AllowCleanUp() {
		if (Volatile.Read(ref this._pendingCount) != 0) {
			return false;
		}
		// The loop still runs what is queued and then ends, because the writer is complete.
		this._executions.Writer.TryComplete();
		return true;
	}

	// Takes no more executions and waits until the queued ones have run.
	public async ValueTask DisposeAsync() {
		this._executions.Writer.TryComplete();
		await this._executionLoop.ConfigureAwait(false);
	}

	protected virtual void OnExecutionStarting(ITelegramExecution execution) { }
	protected virtual void OnExecutionFinished(ITelegramExecution execution) { }
	protected virtual void OnExecutionFailed(ITelegramExecution execution, Exception exception) { }

	private bool Enqueue(ITelegramExecution execution) {
		Interlocked.Increment(ref this._pendingCount);
		if (this._executions.Writer.TryWrite(execution)) {
			return true;
		}
		Interlocked.Decrement(ref this._pendingCount);
		return false;
	}

	private async Task RunExecutionLoopAsync() {
		// Ends once the writer is completed and the queue is drained.
		await foreach (var execution in this._executions.Reader.ReadAllAsync().ConfigureAwait(false)) {
			this.OnExecutionStarting(execution);
			Exception? error = null;
			try {
				await execution.ExecuteAsync().ConfigureAwait(false);
			} catch (Exception x) {
				error = x;
			}
			// Lowered only after the run, so pending covers the running execution too.
			Interlocked.Decrement(ref this._pendingCount);
			if (error is null) {
				this.OnExecutionFinished(execution);
			} else {
				this.OnExecutionFailed(execution, error);
			}
		}
	}
}
