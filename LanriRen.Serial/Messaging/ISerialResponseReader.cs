namespace LanriRen.Serial.Messaging;

/// <summary>
/// A response that reads its data from a received message.
/// </summary>
public interface ISerialResponseReader
{
    /// <summary>
    /// Reads the response data.
    /// </summary>
    /// <param name="reader">The reader of the received message.</param>
    void ReadData(ISerialReader reader);
}
