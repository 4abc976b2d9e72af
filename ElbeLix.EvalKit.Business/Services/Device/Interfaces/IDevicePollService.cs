/*
 * One call starts polling data from the device, the other stops it.
 */
namespace ElbeLix.EvalKit.Business.Services.Device.Interfaces
{
    public interface IDevicePollService
    {
        void StartPollingData();
        void StopPollingData();
    }
}
