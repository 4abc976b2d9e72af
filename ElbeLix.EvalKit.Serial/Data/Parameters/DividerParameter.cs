/*
 * A bool-valued parameter type adding no members to BaseParameter.
 */
namespace ElbeLix.EvalKit.Serial.Data.Parameters;

public class DividerParameter : BaseParameter<bool>
{
}
