/*
 * Event data for a FW update request, carrying the SwParameter and the DeviceInterface group. The
 * constructor sets both, but the settable properties can later be set to null.
 */
using ElbeLix.EvalKit.Serial.Data;
using ElbeLix.EvalKit.Serial.Data.Parameters;

namespace ElbeLix.EvalKit.Business.Services.Device.Models
{
    public class FWUpdateRequestedEventArgs : EventArgs
    {
        public FWUpdateRequestedEventArgs(IBaseParameter swParameter, ParameterGroup deviceInterface)
        {
            this.SwParameter = swParameter;
            this.DeviceInterface = deviceInterface;
        }

        public IBaseParameter? SwParameter { get; set; }

        public ParameterGroup? DeviceInterface { get; set; }
    }
}
