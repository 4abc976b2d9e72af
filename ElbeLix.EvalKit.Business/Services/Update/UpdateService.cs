/*
 * Finds and runs firmware and installer updates for the connected device, using packages in the
 * application's "Updates" folder. LoadUpdates reads the JSON descriptor from each .cpf archive
 * into ServiceContext.FirmwareVersions, and every version check depends on that list.
 * CheckForDeviceUpdates compares each parameter group's hardware and software version against the
 * list, and turns the group's software-version parameter into a clickable warning. Clicking it
 * raises FWUpdateRequested through ServiceContext. RunInterfaceFWUpdateAsync then extracts the
 * package, drives the device through disconnect, flash and reconnect, and re-checks. Failure and
 * success notices arrive as ServiceContext events and are re-raised on this service's own events.
 */
using ElbeLix.EvalKit.Business.Services.Device.Interfaces;
using ElbeLix.EvalKit.Business.Services.Device.Models;
using ElbeLix.EvalKit.Business.Services.Localization;
using ElbeLix.EvalKit.Business.Services.Update.Models;
using ElbeLix.EvalKit.Common.Utils.Utilities;
using ElbeLix.EvalKit.Common.Utils.Enums;
using ElbeLix.EvalKit.Serial;
using ElbeLix.EvalKit.Serial.Data;
using ElbeLix.EvalKit.Serial.Data.Parameters;
using System.Text.Json;
using System.Diagnostics;
using System.IO;

using LanriRen.WindowsDesktop.App;
using LanriRen.WindowsDesktop.App.Localization;

using ICSharpCode.SharpZipLib.Zip;

using Version = System.Version;



namespace ElbeLix.EvalKit.Business.Services.Update
{
    public class UpdateService : ServiceBase, IUpdateService
    {

        #region PrivateFields
        private ILocalizationService _localizationService;
        private IFirmwareUpdateService _firmwareUpdateService;
        private IDeviceConnectionService _deviceConnectionService;
        private IDevicePollService _devicePollService;
        private IAppService _appService;
        #endregion

        #region ctor
        public UpdateService(Args args, IAppService appService, ILocalizationService localizationService, IFirmwareUpdateService firmwareUpdateService, IDevicePollService devicePollService, IDeviceConnectionService deviceConnectionService) : base(args)
        {
            _localizationService = localizationService;
            _firmwareUpdateService = firmwareUpdateService;
            _deviceConnectionService = deviceConnectionService;
            _devicePollService = devicePollService;
            _appService = appService;
            

            // Each handler is removed before it is added, so this instance's handler is never
            // attached twice to the shared ServiceContext events.
            ServiceContext.FWUpdateRequested -= OnFWUpdateRequested;
            ServiceContext.FWUpdateRequested += OnFWUpdateRequested;

            ServiceContext.FirmwareupdateError -= OnFWUpdateError;
            ServiceContext.FirmwareupdateError += OnFWUpdateError;

            ServiceContext.SuccessfulFirmwareUpdate -= OnFWUpdateSuccess;
            ServiceContext.SuccessfulFirmwareUpdate += OnFWUpdateSuccess;
        }

        #endregion


        #region Events
        public event EventHandler<FWUpdateRequestedEventArgs>? FWUpdateRequested;
        public event EventHandler<FirmwareupdateSuccessEventArgs>? FWUpdateSuccess;
        public event EventHandler<FirmwareupdateErrorEventArgs>? FWUpdateError;

        #endregion
        #region Event Handlers
        /// <summary>
        /// Re-raises the ServiceContext event on this service, passing on the original sender and
        /// arguments unchanged.
        /// </summary>
        private void OnFWUpdateError(object? sender, FirmwareupdateErrorEventArgs e)
        {
            FWUpdateError?.Invoke(sender, e);
        }

        private void OnFWUpdateSuccess(object? sender, FirmwareupdateSuccessEventArgs e)
        {
            FWUpdateSuccess?.Invoke(sender, e);
        }

        private void OnFWUpdateRequested(object? sender, FWUpdateRequestedEventArgs e)
        {
            FWUpdateRequested?.Invoke(sender, e);
        }
        #endregion

        #region Methods
        /// <summary>
        /// Does nothing unless a device is connected and reports itself communicative; a null
        /// ConnectedDevice counts as not communicative.
        /// </summary>
        public void CheckForDeviceUpdates()
        {
            if ((ServiceContext.ConnectedDevice?.IsCommunicative ?? false))
            {
                foreach (ParameterGroup item in ServiceContext.ConnectedDevice.ParameterGroups)
                {
                    CheckForNewVersion(item);
                }
                // The device's top-level Parameters are not in any group, so they are wrapped in a
                // Core group and checked like the others.
                ParameterGroup coreParameterGroup = new ParameterGroup() { Parameters = ServiceContext.ConnectedDevice.Parameters, ParameterGroupType = ParameterGroupType.Core };
                CheckForNewVersion(coreParameterGroup);
            }
        }

        /// <summary>
        /// A group stuck in the bootloader is always offered an update; otherwise a strictly newer
        /// matching package must exist. The warning is only set when the group also has a
        /// software-version parameter and GetNewestVersion finds a package.
        /// </summary>
        private void CheckForNewVersion(ParameterGroup parameterGroup)
        {
            //compare hardware version from device
            //With local file
            if (parameterGroup.IsInBootloader || HasNewerVersion(parameterGroup))
            {

                var swParameter = parameterGroup.Parameters.FirstOrDefault(x => x.Id == ParameterNameLists.CommonParameterIds.SoftwareVersion);
                if (swParameter != null)
                {
                    FirmwareVersion? firmwareVersion = GetNewestVersion(parameterGroup);
                    if (firmwareVersion != null)
                    {
                        swParameter.DisplayWarningMessageAsButton = true;
                        swParameter.WarningMessage = string.Format(_localizationService.GetString(() => StatusInformation.NewFirmwareAvailable), firmwareVersion.AppVersionString);
                        // The lambda captures this parameter and group, so a later click asks for
                        // an update of exactly this group.
                        swParameter.ClickWarningMessage = () => { ServiceContext.TriggerFWUpdateRequested(this, swParameter, parameterGroup); };
                    }
                }
            }
        }

        /// <summary>
        /// Returns without doing anything when no matching package exists, the package has no
        /// archive path, or no device is connected. All failures inside are reported through
        /// TriggerFirmwareupdateError with exit code -1 rather than thrown.
        /// </summary>
        public async Task RunInterfaceFWUpdateAsync(IBaseParameter swParameter, ParameterGroup parameterGroup)
        {
            FirmwareVersion? firmwareVersion = GetNewestVersion(parameterGroup);
            if (firmwareVersion?.ZipFilename != null && ServiceContext.ConnectedDevice != null)
            {
                string tempExtractPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Endiri2", "tempFirmwareupdateFiles");
                try
                {


                    using ZipFile zipFile = new ZipFile(firmwareVersion.ZipFilename);

                    // The extraction folder is emptied first, so leftovers from an earlier run
                    // cannot be picked up as this package's descriptor or image.
                    if (Directory.Exists(tempExtractPath)) Directory.Delete(tempExtractPath, true);
                    Directory.CreateDirectory(tempExtractPath);
                    string extractRoot = Path.GetFullPath(tempExtractPath);
                    // The trailing separator makes the prefix check below exact. Without it, a
                    // sibling such as "...tempFirmwareupdateFilesX\a.bin" would also start with
                    // the root text.
                    if (!extractRoot.EndsWith(Path.DirectorySeparatorChar)) extractRoot += Path.DirectorySeparatorChar;

                    foreach (ZipEntry entry in zipFile)
                    {
                        if (entry.IsFile)
                        {
                            // path to file rooted on target directory for extraction
                            string entryFileName = entry.Name;
                            string fileFullPath = Path.GetFullPath(Path.Combine(tempExtractPath, entryFileName));
                            // Entries whose resolved path lands outside the extraction folder, for
                            // example a name beginning with "../", are skipped instead of written.
                            if (!fileFullPath.StartsWith(extractRoot, StringComparison.OrdinalIgnoreCase)) continue;
                            string? directory = Path.GetDirectoryName(fileFullPath);
                            if (directory != null) Directory.CreateDirectory(directory);

                            using (Stream zipStream = zipFile.GetInputStream(entry))
                            using (FileStream outputStream = File.Create(fileFullPath))
                            {
                                await zipStream.CopyToAsync(outputStream);
                            }
                        }
                    }



                    // Only the top level of the extracted folder is searched, and the first file
                    // ending in ".json" is taken as the descriptor. Its Filename is resolved
                    // against the same folder.
                    FileInfo? file = new DirectoryInfo(tempExtractPath).GetFiles().FirstOrDefault(x => x.Name.EndsWith(".json"));
                    if (file != null)
                    {
                        FirmwareVersion? jsonData = JsonSerializer.Deserialize<FirmwareVersion>(File.ReadAllText(file.FullName));
                        if (jsonData?.Filename != null)
                        {
                            FileInfo fileInfo = new FileInfo(Path.Combine(tempExtractPath, jsonData.Filename));
                            // The port name is read before disconnecting, so the reconnect at the
                            // end uses the same name.
                            var comPort = ServiceContext.ConnectedDevice.Name;
                            // Core firmware needs the device switched into DFU mode before the
                            // connection is dropped. Interface firmware is flashed over the port
                            // with the interface number and the checksum.
                            if (parameterGroup.ParameterGroupType == ParameterGroupType.Core)
                            {
                                await _firmwareUpdateService.SetDeviceIntoDFUModeAsync();
                                System.Threading.Thread.Sleep(400);
                            }
                            await _deviceConnectionService.DisconnectDeviceAsync();
                            System.Threading.Thread.Sleep(400);
                            if (parameterGroup.ParameterGroupType == ParameterGroupType.Core)
                            {
                                await _firmwareUpdateService.UpdateCoreFirmwareAsync(fileInfo.FullName);
                            }
                            else
                            {
                                //upgrade not core firmware
                                await _firmwareUpdateService.UpdateInterfaceFirmwareAsync(fileInfo.FullName, comPort, parameterGroup.InterfaceNumber, jsonData.Checksum?.Replace("0x","") ?? "");
                            }
                            System.Threading.Thread.Sleep(400);
                            // Core devices are returned to application mode before reconnecting.
                            // The fixed 400 ms pauses separate each step from the next.
                            if (parameterGroup.ParameterGroupType == ParameterGroupType.Core) await _firmwareUpdateService.SetDeviceIntoApplicationModeAsync();
                            System.Threading.Thread.Sleep(400);
                            await _deviceConnectionService.ConnectToDeviceAsync(comPort, true);
                            // Re-checking after reconnect refreshes or clears the update warnings
                            // for the newly flashed version.
                            CheckForDeviceUpdates();



                        }
                    }
                }
                catch (Exception ex)
                {
                    ServiceContext.TriggerFirmwareupdateError(this, -1, ex.Message);
                }
                // Runs after both success and a caught failure, so the extracted files are removed
                // either way.
                if (Directory.Exists(tempExtractPath)) Directory.Delete(tempExtractPath, true);
            }
        }
        /// <summary>
        /// Rebuilds ServiceContext.FirmwareVersions from scratch. The extension match is
        /// case-sensitive, so only files ending exactly in ".cpf" are read. Each ".json" entry in
        /// an archive adds one FirmwareVersion, tagged with that archive's full path for later
        /// extraction.
        /// </summary>
        public void LoadUpdates()
        {
            ServiceContext.FirmwareVersions.Clear();

            foreach (FileInfo fInfo in new DirectoryInfo(PathTools.GetFullPathFromRelative("Updates")).GetFiles().Where(x => x.Extension == ".cpf"))
            {
                using ZipFile file = new ZipFile(fInfo.FullName);
                foreach (ZipEntry entry in file)
                {
                    if (entry.Name.EndsWith(".json"))
                    {
                        using (MemoryStream readStream = new MemoryStream())
                        {
                            // The buffer is sized from the entry's declared size. The bytes
                            // actually read are then trimmed to the count returned by Read before
                            // being decoded as UTF-8.
                            byte[] buf = new byte[entry.Size];

                            using (Stream zipStream = file.GetInputStream(entry))
                            {
                                zipStream.CopyTo(readStream);
                            }

                            readStream.Position = 0;
                            int size = readStream.Read(buf, 0, (int)entry.Size);
                            buf = buf.Take(size).ToArray();

                            FirmwareVersion? firmwareVersion = System.Text.Json.JsonSerializer.Deserialize<FirmwareVersion>(System.Text.Encoding.UTF8.GetString(buf));
                            if (firmwareVersion != null)
                            {
                                firmwareVersion.ZipFilename = fInfo.FullName;
                                ServiceContext.FirmwareVersions.Add(firmwareVersion);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Returns true as soon as any ".exe" in the Updates folder carries a version above the
        /// running one. Names without a V, or whose version text fails to parse, are ignored.
        /// </summary>
        public bool HasNewerInstallerVersion()
        {
            Version currentVersion = ElbeLix.EvalKit.Common.Utils.Utilities.Version.GetCurrentVersion();
            foreach (FileInfo fInfo in new DirectoryInfo(PathTools.GetFullPathFromRelative("Updates")).GetFiles().Where(x => x.Extension == ".exe"))
            {
                if (fInfo.Name.ToUpper().Any(x => x == 'V'))
                {
                    // Only the text between the first and second V is used. For example,
                    // "Setup_V1.2.3.exe" becomes "SETUP_V1.2.3.EXE", splits into "SETUP_" and
                    // "1.2.3.EXE", and removing ".EXE" leaves "1.2.3".
                    string[] values = fInfo.Name.ToUpper().Split("V");
                    string versionText = values[1].Replace(fInfo.Extension.ToUpper(), "");
                    try
                    {
                        Version installerVersion = Version.Parse(versionText);
                        if (VersionTools.GreaterThan(installerVersion, currentVersion))
                        {
                            return true;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the file name and version of the highest-versioned installer in the Updates
        /// folder, or null if none parses. It does not compare against the running version. Because
        /// the test is lower-or-equal, a later file with an equal version replaces an earlier one.
        /// </summary>
        public KeyValuePair<string, Version>? GetNewestInstallerVersion()
        {
            Version currentVersion = ElbeLix.EvalKit.Common.Utils.Utilities.Version.GetCurrentVersion();
            string path = PathTools.GetFullPathFromRelative("Updates");
            KeyValuePair<string, Version>? result = null;
            foreach (FileInfo fInfo in new DirectoryInfo(path).GetFiles().Where(x => x.Extension == ".exe"))
            {
                if (fInfo.Name.ToUpper().Any(x => x == 'V'))
                {
                    string[] values = fInfo.Name.ToUpper().Split("V");
                    string versionText = values[1].Replace(fInfo.Extension.ToUpper(), "");
                    try
                    {
                        Version installerVersion = Version.Parse(versionText);
                        if (!result.HasValue || VersionTools.LowerThanOrEqualTo(result.Value.Value, installerVersion))
                        {
                            result = new KeyValuePair<string, Version>(fInfo.Name, installerVersion);

                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// A package matches when the group's hardware version lies inside its optional min/max
        /// range (null means unbounded), its AppVersion is strictly above the group's software
        /// version, and its Interface equals the group type name, ignoring case. For example, hw
        /// 2.0 and sw 1.1 match a Core package with min 1.0, no max and AppVersion 1.2.
        /// </summary>
        private bool HasNewerVersion(ParameterGroup parameterGroup)
        {
            string? hwFromData = parameterGroup.Parameters.FirstOrDefault(x => x.Id == ParameterNameLists.CommonParameterIds.HardwareVersion)?.GetValue()?.ToString();
            string? swFromData = parameterGroup.Parameters.FirstOrDefault(x => x.Id == ParameterNameLists.CommonParameterIds.SoftwareVersion)?.GetValue()?.ToString();

            // Without both version parameters no comparison is possible, so the group is treated
            // as up to date. Present but malformed version text makes the Version constructor
            // throw.
            if (hwFromData == null || swFromData == null) return false;

            Version hw = new Version(hwFromData);
            Version sw = new Version(swFromData);
            return ServiceContext.FirmwareVersions.Any(x => (x.HardwareMaxVersion == null || VersionTools.GreaterThanOrEqualTo(x.HardwareMaxVersion, hw)) && (x.HardwareMinVersion == null || VersionTools.LowerThanOrEqualTo(x.HardwareMinVersion, hw)) && x.AppVersion > sw && x.Interface.ToLower() == parameterGroup.ParameterGroupType.ToString().ToLower());
        }
        /// <summary>
        /// Uses the same filter as HasNewerVersion and returns the match with the highest
        /// AppVersion, or null. The software version must still be present even when it is not
        /// compared.
        /// </summary>
        private FirmwareVersion? GetNewestVersion(ParameterGroup parameterGroup)
        {
            string? hwFromData = parameterGroup.Parameters.Where(x => x.Id == ParameterNameLists.CommonParameterIds.HardwareVersion).FirstOrDefault()?.GetValue()?.ToString();
            string? swFromData = parameterGroup.Parameters.Where(x => x.Id == ParameterNameLists.CommonParameterIds.SoftwareVersion).FirstOrDefault()?.GetValue()?.ToString();

            if (hwFromData == null || swFromData == null) return null;

            Version hw = new Version(hwFromData);
            // In the bootloader the installed software version is ignored, so any package fitting
            // the hardware and interface qualifies.
            if (parameterGroup.IsInBootloader)
            {
                return ServiceContext.FirmwareVersions.Where(x =>
                  (x.HardwareMaxVersion == null || VersionTools.GreaterThanOrEqualTo(x.HardwareMaxVersion, hw)) &&
                  (x.HardwareMinVersion == null || VersionTools.LowerThanOrEqualTo(x.HardwareMinVersion, hw)) &&
                  x.Interface.ToLower() == parameterGroup.ParameterGroupType.ToString().ToLower()).OrderByDescending(x => x.AppVersion).FirstOrDefault();
            }
            else
            {
                Version sw = new Version(swFromData);
                return ServiceContext.FirmwareVersions.Where(x =>
                (x.HardwareMaxVersion == null || VersionTools.GreaterThanOrEqualTo(x.HardwareMaxVersion, hw)) &&
                (x.HardwareMinVersion == null || VersionTools.LowerThanOrEqualTo(x.HardwareMinVersion, hw)) &&
                 x.AppVersion > sw && x.Interface.ToLower() == parameterGroup.ParameterGroupType.ToString().ToLower()).OrderByDescending(x => x.AppVersion).FirstOrDefault();
            }
        }

        /// <summary>
        /// Starts the installer named by the pair's key from the Updates folder, then asks the
        /// application to close. Any exception is swallowed; if starting the process throws, the
        /// close request is never made.
        /// </summary>
        public async Task RunInstallerAsync(KeyValuePair<string, Version>? newestVersion)
        {
            try
            {
                if (!newestVersion.HasValue) return;
                Process.Start(new ProcessStartInfo(Path.Combine(PathTools.GetFullPathFromRelative("Updates"), newestVersion.Value.Key)));

                await _appService.TryCloseAsync();
            }
            catch (Exception)
            {
            }
        }

        #endregion

       
    }
}
