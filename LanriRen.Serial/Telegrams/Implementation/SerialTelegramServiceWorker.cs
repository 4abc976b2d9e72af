/*
 * Runs queued telegram executions grouped by socket, with one channel worker per socket.
 * EnqueueExecution offers an execution to the first existing worker whose TryAddExecution accepts
 * it, and otherwise creates a new worker seeded with that execution and starts its loop. The
 * counters are updated with Interlocked. An execution counts as waiting once it is queued, moves
 * to working when its start hook runs, and leaves working when it finishes or fails. The worker
 * list is guarded by a lock on itself, and the disposed flag is checked both before and inside
 * that lock.
 */
namespace LanriRen.Serial.Telegrams.Implementation;

using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Internal;
using Sockets;

public class SerialTelegramServiceWorker
	: ISerialTelegramServiceWorkerStatus, IAsyncDisposable {
	private readonly List<SocketWorker> _workers = new();

	/// <summary>
	/// Holds 0 or 1; it is set to 1 only by the exchange in DisposeAsync.
	/// </summary>
	private int _isDisposed;

	private int _waitingCount;
	private int _workingCount;
	private int _channelCount;

	public bool IsBusy => this._waitingCount + this._workingCount > 0;
	public bool IsWorking => this._workingCount > 0;
	public int WaitingCount => this._waitingCount;
	public int ChannelCount => this._channelCount;

	internal void EnqueueExecution(ISerialSocket socket, ITelegramExecution execution) {
		if (this._isDisposed is 1) {
			throw ThrowHelper.CreateDisposed(this.GetType());
		}

		lock (this._workers) {
			// Rechecked inside the lock because DisposeAsync may have set the flag after the
			// unlocked check.
			if (this._isDisposed is 1) {
				throw ThrowHelper.CreateDisposed(this.GetType());
			}

			// Tries adding the telegram execution to an existing channel worker for the socket.
			foreach (var w in this._workers) {
				if (!w.TryAddExecution(socket, execution)) {
					continue;
				}
				this.OnExecutionEnqueued(socket, execution.Telegram, w.Id);
				return;
			}

			// Creates a new channel worker and starts it by pushing the telegram execution
			// onto it (that is why we do not have to call "TryAddExecution"); counted as waiting
			// here, as "TryAddExecution" counts the others.
			Interlocked.Increment(ref this._waitingCount);
			// The new worker already holds the execution, so TryAddExecution is not called and the
			// waiting count is raised above instead.
			var worker = new SocketWorker(this, socket, execution);
			this._workers.Add(worker);
			Interlocked.Increment(ref this._channelCount);

			worker.BeginExecutionLoop();
			this.OnExecutionEnqueued(socket, execution.Telegram, worker.Id);
		}
	}

	public void CleanUpChannels() {
		if (this._isDisposed is 1) {
			return;
		}

		lock (this._workers) {
			if (this._isDisposed is 1) {
				return;
			}

			for (var i = 0; i < this._workers.Count; i++) {
				if (!this._workers[i].AllowCleanUp()) {
					continue;
				}
				// Decrementing i after RemoveAt keeps the index on the element that shifted into
				// the removed slot; for example, removing index 2 revisits index 2.
				this._workers.RemoveAt(i);
				Interlocked.Decrement(ref this._channelCount);
				i--;
			}
		}
	}

	public virtual async ValueTask DisposeAsync() {
		// Only the first call sees 0 and proceeds; later calls return immediately.
		if (Interlocked.Exchange(ref this._isDisposed, 1) is not 0) {
			return;
		}

		// The empty lock waits for any enqueue or clean-up already inside; afterwards new callers
		// see the flag and leave, so the list is read without locking.
		lock (this._workers) { }

		foreach (var p in this._workers) {
			await p.DisposeAsync().ConfigureAwait(false);
		}

		this._workers.Clear();
	}

	/// <summary>
	/// Hook for subclasses, called inside the lock after each enqueue; it does nothing by default.
	/// </summary>
	protected virtual void OnExecutionEnqueued(ISerialSocket socket, object telegram,
		int channelId) { }

	private sealed class SocketWorker : SerialTelegramSocketWorker {
		private readonly SerialTelegramServiceWorker _owner;

		public SocketWorker(SerialTelegramServiceWorker owner, ISerialSocket socket,
			ITelegramExecution firstExecution) : base(socket, firstExecution) {
			this._owner = owner;
		}

		protected override void OnExecutionStarting(ITelegramExecution execution) {
			base.OnExecutionStarting(execution);
			Interlocked.Increment(ref this._owner._workingCount);
			// The execution moves from waiting to working.
			Interlocked.Decrement(ref this._owner._waitingCount);
		}

		protected override void OnExecutionFinished(ITelegramExecution execution) {
			base.OnExecutionFinished(execution);
			Interlocked.Decrement(ref this._owner._workingCount);
		}

		protected override void OnExecutionFailed(ITelegramExecution execution,
			Exception exception) {
			base.OnExecutionFailed(execution, exception);
			Interlocked.Decrement(ref this._owner._workingCount);
		}

		public override bool TryAddExecution(ISerialSocket socket,
			ITelegramExecution execution) {
			var result = base.TryAddExecution(socket, execution);
			if (result) {
				// Only accepted executions are counted; a worker's first execution is counted in
				// EnqueueExecution instead.
				Interlocked.Increment(ref this._owner._waitingCount);
			}

			return result;
		}
	}
}
