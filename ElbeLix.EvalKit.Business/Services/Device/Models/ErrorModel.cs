/*
 * Describes one error: optional text, the parameter it concerns if any, and its
 * ParameterGroupType.
 */
using ElbeLix.EvalKit.Common.Utils.Enums;
using ElbeLix.EvalKit.Serial.Data.Parameters;

namespace ElbeLix.EvalKit.Business.Services.Device.Models
{
    public class ErrorModel
    {
        public string? ErrorDescription { get; set; }
        public IBaseParameter? Parameter { get; set; }
        public ParameterGroupType ErrorType { get; set; }
    }
}
