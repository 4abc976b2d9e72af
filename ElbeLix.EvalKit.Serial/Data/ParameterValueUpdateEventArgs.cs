/*
 * Event data adding no members to EventArgs.
 */
namespace ElbeLix.EvalKit.Serial.Data;

public class ParameterValueUpdateEventArgs : EventArgs
{
}
