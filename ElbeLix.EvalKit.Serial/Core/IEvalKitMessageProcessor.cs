using LanriRen.Serial.Messaging;

namespace ElbeLix.EvalKit.Serial.Core;

/// <summary>
/// Frames the EvalKit requests and parses their replies, also while the device streams in auto mode.
/// </summary>
public interface IEvalKitMessageProcessor : ISerialMessageProcessor
{
}
