/*
 * Event data naming an optional parameter to highlight; it may be null.
 */
using ElbeLix.EvalKit.Serial.Data.Parameters;

namespace ElbeLix.EvalKit.Business.Services.Device.Models
{
    public class ParameterHighlightEventArgs : EventArgs
    {
        public IBaseParameter? Parameter { get; set; }
    }
}
