/*
 * Declares the telegram service with one ExecuteAsync overload per telegram kind (no result, one
 * result, a stream of items), a factory that binds a service to a socket, and read-only worker
 * status counters.
 */
namespace LanriRen.Serial.Telegrams;

using Sockets;

public interface ISerialTelegramService {
	Task ExecuteAsync(ISerialTelegram telegram, CancellationToken cancellationToken = default);

	Task<TResult> ExecuteAsync<TResult>(ISerialTelegram<TResult> telegram,
		CancellationToken cancellationToken = default);

	IAsyncEnumerable<TItem> ExecuteAsync<TItem>(ISerialStreamTelegram<TItem> telegram,
		CancellationToken cancellationToken = default);
}

public interface ISerialTelegramServiceFactory {
	ISerialTelegramService Create(ISerialSocket socket);
}

public interface ISerialTelegramServiceWorkerStatus {
	bool IsBusy { get; }
	bool IsWorking { get; }
	int WaitingCount { get; }
	int ChannelCount { get; }
}
