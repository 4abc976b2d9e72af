namespace LanriRen.Serial.Telegrams;

using Messaging;

// A request whose reply is read back into it: the execution writes it, then reads the reply.
public interface ISerialTelegram : ISerialRequestWriter, ISerialResponseReader { }

/// <summary>
/// Result is read after the reply has been read into the telegram.
/// </summary>
public interface ISerialTelegram<TResult> : ISerialTelegram {
	TResult Result { get; }
}

// A request answered by a series of replies: each reply is read into the telegram and gives one
// Item, until a reply sets IsCompleted (that reply gives no item).
public interface ISerialStreamTelegram<TItem> : ISerialTelegram {
	TItem Item { get; }
	/// <summary>
	/// Checked after each reply, before Item is taken.
	/// </summary>
	bool IsCompleted { get; }
}
