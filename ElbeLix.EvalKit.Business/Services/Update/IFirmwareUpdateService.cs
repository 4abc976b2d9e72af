/*
 * Implemented by FirmwareUpdateService; only the DFU device list comes back as a value, while
 * failures and successes arrive as context events.
 */
namespace ElbeLix.EvalKit.Business.Services.Update
{
    public interface IFirmwareUpdateService
    {
        Task SetDeviceIntoDFUModeAsync();
        Task SetDeviceIntoApplicationModeAsync();
        Task<List<string>> GetDevicesInDFUModeAsync();
        Task UpdateCoreFirmwareAsync(string file);
        Task UpdateInterfaceFirmwareAsync(string file, string comPort, int interfaceNumber, string checksum);
    }
}
