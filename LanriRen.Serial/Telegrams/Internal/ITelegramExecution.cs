namespace LanriRen.Serial.Telegrams.Internal;

// One telegram waiting for, or in, its turn on a socket worker.
internal interface ITelegramExecution {
	/// <summary>
	/// The telegram as the caller gave it; passed on to the enqueue hook.
	/// </summary>
	object Telegram { get; }

	// Writes the telegram, reads its reply and completes the caller's task;
	// throws what faulted or canceled that task.
	Task ExecuteAsync();
}
