/*
 * Keeps a shared cache of eval kit devices looked up by name, and builds offline dummy devices
 * whose type dropdowns are filled from emitter and detector catalogs. GetDevice returns a cached
 * device or creates one from the resolved device context plus the socket manager and telegram
 * service factory, then caches it; CloseDeviceAsync removes it from the cache and closes it.
 * AddDataToTypeParameter walks a parameter tree recursively and rebuilds each matching type
 * dropdown from the catalogs. For real devices, catalog entries are filtered by device id, and
 * detectors also by channel count.
 */
using ElbeLix.EvalKit.Common.Utils.Enums;
using ElbeLix.EvalKit.Serial.CatalogFileModels;
using ElbeLix.EvalKit.Serial.Data.Parameters;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LanriRen.Serial.Devices.Implementation;

using LanriRen.Serial.Telegrams;
using LanriRen.WindowsDesktop.App.Localization;

namespace ElbeLix.EvalKit.Serial.Core
{
    internal class EvalKitDeviceManager : SerialDeviceManager, IEvalKitDeviceManager
    {
        private readonly ILocalizationService _localizationService;
        /// <summary>
        /// Static, so every manager instance shares one cache; names are compared with ==, and when
        /// names repeat the first match wins.
        /// </summary>
        protected static List<IEvalKitDevice> ConnectedDevices = new List<IEvalKitDevice>();
        public EvalKitDeviceManager(Args args, ILocalizationService localizationService) : base(args)
        {
            _localizationService = localizationService;
        }

        /// <summary>
        /// This is an explicit interface implementation, so it can only be called through an
        /// IEvalKitDeviceManager reference.
        /// </summary>
        IEvalKitDevice IEvalKitDeviceManager.GetDevice(string name)
        {
            
            if(ConnectedDevices.Any(x => x.Name == name))
            {
                return ConnectedDevices.First(x => x.Name == name);
            }

            var deviceContext = GetDeviceContext(name);
            
            var deviceArgs = new SerialDevice.Args(deviceContext, _socketManager, _telegramServiceFactory);
            IEvalKitDevice value = CreateDevice(deviceArgs);
            // Caching the new device makes later calls with the same name return this same
            // instance.
            ConnectedDevices.Add(value);

            return value;
        }

        /// <summary>
        /// An unknown name is a no-op; the device leaves the cache before it is closed, so a
        /// GetDevice call made during the close creates a new device.
        /// </summary>
        public async Task CloseDeviceAsync(string name)
        {
            if (ConnectedDevices.Any(x => x.Name == name))
            {
                var device = ConnectedDevices.First(x => x.Name == name);
                ConnectedDevices.Remove(device);
                await device.CloseAsync();
            }
        }


        /// <summary>
        /// Devices made here are not added to ConnectedDevices; only GetDevice caches them.
        /// </summary>
        public IEvalKitDevice CreateDevice(SerialDevice.Args args)
        {   
            return new EvalKitDevice(args,_localizationService);
        }


        /// <summary>
        /// Passing true for isDummyDevice skips compatibility filtering, so every usable catalog
        /// entry appears in the dropdowns; the dummy device is not cached.
        /// </summary>
        public SerialDevice CreateDummyDevice(SerialDevice.Args args, List<EmitterCatalog> emitterCatalogs, List<DetectorCatalog> detectorCatalogs, bool addInterfaces = false)
        {
            var dummyDevice = new EvalKitDummyDevice(args, _localizationService, addInterfaces);

            AddDataToTypeParameter(dummyDevice.ParameterGroups, emitterCatalogs, ParameterGroupType.Emitter, Common.Utils.Enums.ParameterNameLists.EmitterParameterIds.EmitterType, true);
            AddDataToTypeParameter(dummyDevice.ParameterGroups, detectorCatalogs, ParameterGroupType.Detector, Common.Utils.Enums.ParameterNameLists.DetectorParameterIds.DetectorType, true);
            return dummyDevice;
        }


        public void AddDataToTypeParameter<T>(List<Data.ParameterGroup> parameterGroups, List<T> catalogs, ParameterGroupType groupType, string parameterId, bool isDummyDevice)
            where T : BaseCatalog
        {
            foreach (var parameterGroup in parameterGroups)
            {
                if (parameterGroup.ParameterGroupType == groupType)
                {
                    // FirstOrDefault plus "as" yields null when a parameter is missing or of
                    // another type; a missing ChannelCount later counts as 0.
                    var typeParameter = parameterGroup.Parameters.Where(x => x.Id == parameterId).FirstOrDefault() as StringValueDropdownParameter;
                    var deviceIdParameter = parameterGroup.Parameters.Where(x => x.Id == Common.Utils.Enums.ParameterNameLists.CommonParameterIds.DeviceId).FirstOrDefault() as NumericParameter;
                    var channelCountParameter = parameterGroup.Parameters.Where(x => x.Id == Common.Utils.Enums.ParameterNameLists.DetectorParameterIds.ChannelCount).FirstOrDefault() as NumericParameter;
                    // Groups that lack either the type dropdown or the device id parameter are
                    // left unchanged.
                    if (typeParameter != null && deviceIdParameter != null)
                    {
                        // The list is replaced rather than merged, and its first entry maps an
                        // empty key to "-" as a blank choice.
                        typeParameter.UntranslatedValidValues = new Dictionary<string, string>();
                        typeParameter.UntranslatedValidValues.Add(string.Empty, "-");
                        for (int i = 0; i < catalogs.Count; i++)
                        {
                            typeParameter.IsTranslated = false;
                            // T is checked at runtime, so a BaseCatalog subtype other than these
                            // two adds no entries.
                            if (typeof(T) == typeof(EmitterCatalog)) { AddValidValue(typeParameter.UntranslatedValidValues, catalogs[i] as EmitterCatalog, deviceIdParameter.GetBytesFromValue(), isDummyDevice); }
                            if (typeof(T) == typeof(DetectorCatalog)) { AddValidValue(typeParameter.UntranslatedValidValues, catalogs[i] as DetectorCatalog, deviceIdParameter.GetBytesFromValue(), (int?)channelCountParameter?.Value ?? 0, isDummyDevice); }
                        }
                        // The current value is set again after its valid-value list has been
                        // replaced.
                        typeParameter.SetValue(typeParameter.GetValue());
                    }
                }

                // Recursion runs for every group, matching or not, so type parameters nested under
                // other group types are still reached.
                if (parameterGroup.ParameterSubGroups != null && parameterGroup.ParameterSubGroups.Count > 0)
                {
                    this.AddDataToTypeParameter(parameterGroup.ParameterSubGroups, catalogs, groupType, parameterId, isDummyDevice);
                }
            }
        }

        private void AddValidValue(Dictionary<string, string> validValues, EmitterCatalog catalog, byte[] deviceId, bool isDummyDevice)
        {
            if (catalog == null || catalog.Article == null)
            {
                return;
            }
            else if (!isDummyDevice)
            {
                // Bytes are reversed and upper-case hex is written, for example {0x34, 0x12} gives
                // "0x1234", which must equal DeviceID exactly; a null Compatibility never matches.
                string catalogId = "0x" + string.Join("", deviceId.Reverse().Select(x => x.ToString("X2")));

                if (catalogId != catalog.Compatibility?.DeviceID)
                {
                    return;
                }
            }

            // A repeated catalog Id keeps the first label.
            if (!validValues.ContainsKey(catalog.Id))
            {
                validValues[catalog.Id] = catalog.Article?.Name + " - " + catalog.Article?.MarketingName;
            }
        }

        private void AddValidValue(Dictionary<string, string> validValues, DetectorCatalog catalog, byte[] deviceId, int channelCount, bool isDummyDevice)
        {   
            if (catalog == null || catalog.Article?.Code == null)
            {
                return;
            }
            else if (!isDummyDevice)
            {
                string catalogId = "0x" + string.Join("", deviceId.Reverse().Select(x => x.ToString("X2")));
                // A null Channels list gives null, which never equals an int, so that entry is
                // skipped.
                if (catalogId != catalog.Compatibility?.DeviceID || channelCount != catalog.Article.Channels?.Count)
                {
                    return;
                }
            }
            // Detector labels put Code before Name and MarketingName.
            if (!validValues.ContainsKey(catalog.Id))
                validValues[catalog.Id] = catalog.Article?.Code + " - " + catalog.Article?.Name + " - " + catalog.Article?.MarketingName;
        }

        //Create Channels and adds them to detector parameter group
        //The logic of addchannel codes are already exists in evalkit devices
        public void ChangeDummyDetectorType(int channelCount, DetectorType detectorType, Data.ParameterGroup detector, IEvalKitDevice evalKitDevice)
        {
            // Only dummy devices are changed; a null detector does nothing and a null Address is
            // replaced by an empty array.
            if (evalKitDevice is EvalKitDummyDevice)
            {
                var dummyDevice = evalKitDevice as EvalKitDummyDevice;
                if (dummyDevice != null && detector != null)
                {
                    dummyDevice.AddChannels(detector, detector.Address ?? new byte[] { }, detectorType, channelCount);
                }
            }
        }
    }
}
