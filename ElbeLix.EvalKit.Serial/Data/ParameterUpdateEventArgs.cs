/*
 * Event data naming the parameter that an update concerns.
 */
using ElbeLix.EvalKit.Serial.Data.Parameters;

namespace ElbeLix.EvalKit.Serial.Data;

public class ParameterUpdateEventArgs : EventArgs
{
    public IBaseParameter Parameter { get; set; }
}
