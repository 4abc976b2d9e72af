namespace ElbeLix.EvalKit.Serial.Data;

/// <summary>
/// A telegram with an id (not sent on the wire).
/// </summary>
public interface IHasTelegramId
{
    /// <summary>
    /// Only the software matches telegrams by this id; the frame carries no byte for it.
    /// </summary>
    TelegramId Id { get; }
}
