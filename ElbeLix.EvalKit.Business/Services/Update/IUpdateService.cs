/*
 * Checks for device and installer updates and runs interface firmware updates and the installer;
 * AppStart.Load calls LoadUpdates after reading the catalogs.
 */
using ElbeLix.EvalKit.Business.Services.Device.Models;
using ElbeLix.EvalKit.Business.Services.Update.Models;
using ElbeLix.EvalKit.Serial.Data;
using ElbeLix.EvalKit.Serial.Data.Parameters;

namespace ElbeLix.EvalKit.Business.Services.Update
{
    public interface IUpdateService
    {
        event EventHandler<FWUpdateRequestedEventArgs>? FWUpdateRequested;
        event EventHandler<FirmwareupdateSuccessEventArgs>? FWUpdateSuccess;
        event EventHandler<FirmwareupdateErrorEventArgs>? FWUpdateError;

        void CheckForDeviceUpdates();
        Task RunInterfaceFWUpdateAsync(IBaseParameter swParameter, ParameterGroup parameterGroup);
        void LoadUpdates();
        bool HasNewerInstallerVersion();
        /// <summary>
        /// The result is nullable and matches RunInstallerAsync's parameter, so it can be handed on
        /// unchanged, null included.
        /// </summary>
        KeyValuePair<string, System.Version>? GetNewestInstallerVersion();
        Task RunInstallerAsync(KeyValuePair<string, System.Version>? newestVersion);
    }
}
