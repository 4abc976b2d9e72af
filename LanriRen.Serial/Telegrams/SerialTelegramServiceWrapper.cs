/*
 * Decorates another telegram service: each ExecuteAsync overload calls OnExecuting, forwards the
 * telegram and the caller's token to the service from GetTelegramService, then calls OnExecuted,
 * OnCanceled or OnFailed before returning or rethrowing. Each telegram kind has its own
 * overridable hooks, and for streams the items seen so far are collected and passed to the final
 * hook.
 */
namespace LanriRen.Serial.Telegrams;

using System.Runtime.CompilerServices;

// Passes the telegrams on to another service and reports each one's course to the hooks.
public abstract class SerialTelegramServiceWrapper : ISerialTelegramService {
	/// <summary>
	/// Called anew for every telegram, so the target service may change between calls.
	/// </summary>
	protected abstract ISerialTelegramService GetTelegramService();

	public async Task ExecuteAsync(ISerialTelegram telegram,
		CancellationToken cancellationToken = default) {
		this.OnExecuting(telegram);
		try {
			await this.GetTelegramService().ExecuteAsync(telegram, cancellationToken)
				.ConfigureAwait(false);
		} catch (OperationCanceledException x) {
			this.OnCanceled(telegram, x);
			throw;
		} catch (Exception x) {
			this.OnFailed(telegram, x);
			throw;
		}
		this.OnExecuted(telegram);
	}

	public async Task<TResult> ExecuteAsync<TResult>(ISerialTelegram<TResult> telegram,
		CancellationToken cancellationToken = default) {
		this.OnExecuting(telegram);
		TResult result;
		try {
			result = await this.GetTelegramService().ExecuteAsync(telegram, cancellationToken)
				.ConfigureAwait(false);
		} catch (OperationCanceledException x) {
			this.OnCanceled(telegram, x);
			throw;
		} catch (Exception x) {
			this.OnFailed(telegram, x);
			throw;
		}
		this.OnExecuted(telegram, result);
		return result;
	}

	public async IAsyncEnumerable<TItem> ExecuteAsync<TItem>(ISerialStreamTelegram<TItem> telegram,
		[EnumeratorCancellation] CancellationToken cancellationToken = default) {
		this.OnExecuting(telegram);
		var items = new List<TItem>();
		// The same token goes to the inner call and to GetAsyncEnumerator, so cancelling the
		// caller's enumeration reaches the inner stream; await using disposes the inner enumerator
		// even if the caller stops early.
		await using var enumerator = this.GetTelegramService()
			.ExecuteAsync(telegram, cancellationToken).GetAsyncEnumerator(cancellationToken);
		while (true) {
			// Only MoveNextAsync sits inside the try, because C# allows no yield return inside a
			// try block that has a catch clause.
			try {
				if (!await enumerator.MoveNextAsync().ConfigureAwait(false)) {
					break;
				}
			} catch (OperationCanceledException x) {
				this.OnCanceled(telegram, items, x);
				throw;
			} catch (Exception x) {
				this.OnFailed(telegram, items, x);
				throw;
			}
			items.Add(enumerator.Current);
			yield return enumerator.Current;
		}
		// Reached only when the inner stream ends; if the caller stops enumerating early, no final
		// hook runs.
		this.OnExecuted(telegram, items);
	}

	protected virtual void OnExecuting(ISerialTelegram telegram) { }
	protected virtual void OnExecuted(ISerialTelegram telegram) { }
	protected virtual void OnCanceled(ISerialTelegram telegram, OperationCanceledException exception) { }
	protected virtual void OnFailed(ISerialTelegram telegram, Exception exception) { }

	protected virtual void OnExecuting<TResult>(ISerialTelegram<TResult> telegram) { }
	protected virtual void OnExecuted<TResult>(ISerialTelegram<TResult> telegram, TResult result) { }
	protected virtual void OnCanceled<TResult>(ISerialTelegram<TResult> telegram,
		OperationCanceledException exception) { }
	protected virtual void OnFailed<TResult>(ISerialTelegram<TResult> telegram, Exception exception) { }

	protected virtual void OnExecuting<TItem>(ISerialStreamTelegram<TItem> telegram) { }
	protected virtual void OnExecuted<TItem>(ISerialStreamTelegram<TItem> telegram,
		IReadOnlyList<TItem> items) { }
	protected virtual void OnCanceled<TItem>(ISerialStreamTelegram<TItem> telegram,
		IReadOnlyList<TItem> items, OperationCanceledException exception) { }
	protected virtual void OnFailed<TItem>(ISerialStreamTelegram<TItem> telegram,
		IReadOnlyList<TItem> items, Exception exception) { }
}
