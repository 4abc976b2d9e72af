namespace LanriRen.Serial.Messaging;

/// <summary>
/// A request that writes its data to a message.
/// </summary>
public interface ISerialRequestWriter
{
    /// <summary>
    /// Writes the request data.
    /// </summary>
    /// <param name="writer">The writer of the message to send.</param>
    void WriteData(ISerialWriter writer);
}
