using LanriRen.Serial.Messaging;

namespace ElbeLix.EvalKit.Serial.Core;

/// <summary>
/// A response to an EvalKit request, found by the first four bytes of its frame.
/// </summary>
public interface IEvalKitResponseReader : ISerialResponseReader
{
    /// <summary>
    /// Gets whether the response answers a write request (its frame carries no data).
    /// </summary>
    bool IsResponseToWriteRequest { get; }

    /// <summary>
    /// Gets the first four bytes of the response frame: 02, address high, address low, length.
    /// </summary>
    byte[] AnswerFrameStart { get; }
}
