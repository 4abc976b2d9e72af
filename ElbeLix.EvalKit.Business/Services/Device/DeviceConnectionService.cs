/*
 * Manages the link to a serial device kept in the shared ServiceContext. It probes the open ports,
 * connects to one, reads its parameter tree and, on disconnect, swaps in an offline dummy device
 * that keeps the last values. A probe sends a fixed read telegram with a short cancellation
 * timeout, and any non-empty answer counts as a device. After a full connect, values are read
 * depth-first into the parameter objects. Each parameter read is then hooked to write later
 * changes back. Derived channel and emitter values are tied to their source parameters through
 * RelatedParameters and AfterValueUpdated handlers, and ServiceContext's connection events are
 * relayed as this service's own events.
 */
using ElbeLix.EvalKit.Business.Services.Device.Interfaces;
using ElbeLix.EvalKit.Business.Services.Device.Models;
using ElbeLix.EvalKit.Common.Utils.Enums;
using ElbeLix.EvalKit.Common.Utils.Utilities;
using ElbeLix.EvalKit.Serial.Core;
using ElbeLix.EvalKit.Serial.Data;
using ElbeLix.EvalKit.Serial.Data.Parameters;
using ElbeLix.EvalKit.Serial.Telegrams;
using System.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using LanriRen.Serial.Devices.Implementation;
using LanriRen.Serial.Exceptions;
using LanriRen.Serial.Sockets;
using LanriRen.Serial.Telegrams;
using ElbeLix.EvalKit.Serial.CatalogFileModels;
using static ElbeLix.EvalKit.Common.Utils.Enums.ParameterNameLists;

namespace ElbeLix.EvalKit.Business.Services.Device
{

    /// <summary>
    /// Holds no device state of its own: the current device always lives in
    /// ServiceContext.ConnectedDevice, so every service sharing that context sees the same device
    /// after a connect or disconnect.
    /// </summary>
    public class DeviceConnectionService : ServiceBase, IDeviceConnectionService
    {
        /// <summary>
        /// Both events are re-raised from ServiceContext with the original sender and arguments;
        /// ConnectionLost fires only after the device has been swapped for the dummy.
        /// </summary>
        public event EventHandler ConnectionChanged;
        public event EventHandler ConnectionLost;

        private readonly ISerialSocketManager _serialSocketManager;
        private readonly ISerialTelegramServiceFactory _serialTelegramServiceFactory;
        private readonly ISerialTelegramServiceWorkerStatus _serialTelegramServiceWorkerStatus;
        private readonly ICalculationValuesService _calculationValuesService;
        private IEvalKitDeviceManager _deviceManager { get; }

        /// <summary>
        /// Stores the dependencies and subscribes to the context's connection events. The socket
        /// manager, telegram factory and worker status are only used later to build the dummy
        /// device in DisconnectDeviceAsync.
        /// </summary>
        public DeviceConnectionService(ServiceBase.Args args,
                                       IEvalKitDeviceManager deviceManager,
                                       ICalculationValuesService calculationValuesService,
                                       ISerialSocketManager serialSocketManager,
                                       ISerialTelegramServiceFactory serialTelegramServiceFactory,
                                       ISerialTelegramServiceWorkerStatus serialTelegramServiceWorkerStatus) : base(args)
        {
            _calculationValuesService = calculationValuesService;
            _serialSocketManager = serialSocketManager;
            _serialTelegramServiceFactory = serialTelegramServiceFactory;
            _serialTelegramServiceWorkerStatus = serialTelegramServiceWorkerStatus;
            _deviceManager = deviceManager;

            // Removing before adding means this instance is subscribed at most once per event,
            // even if the same handlers were already attached.
            ServiceContext.ConnectionChanged -= OnConnectionChanged;
            ServiceContext.ConnectionLost -= OnConnectionLost;

            ServiceContext.ConnectionChanged += OnConnectionChanged;
            ServiceContext.ConnectionLost += OnConnectionLost;
        }

        private void OnConnectionChanged(object sender, EventArgs e)
        {
            ConnectionChanged?.Invoke(sender, e);
        }

        /// <summary>
        /// Disconnects first, so listeners of ConnectionLost already find the dummy device in
        /// ServiceContext rather than the dead port.
        /// </summary>
        private async void OnConnectionLost(object sender, EventArgs e)
        {
            await DisconnectDeviceAsync();

            ConnectionLost?.Invoke(sender, e);
        }

        /// <summary>
        /// After a disconnect this returns the dummy's name "none", not null, because the dummy
        /// stays in ServiceContext.
        /// </summary>
        public string ConnectedToPort => ServiceContext.ConnectedDevice?.Name;
        /// <summary>
        /// True whenever any device object is set, including the dummy left by
        /// DisconnectDeviceAsync.
        /// </summary>
        public bool IsDeviceConnected => ServiceContext.ConnectedDevice != null;
        public bool ConnectedDeviceIsCommunicative => ServiceContext.ConnectedDevice?.IsCommunicative ?? false;
        public IEvalKitDevice ConnectedDevice => ServiceContext.ConnectedDevice;

        /// <summary>
        /// Counts responding devices by probing every name in OpenDeviceNames. Each probe first
        /// sends DisableAutoModeAsync and then the fixed read, with a 50 ms timeout on each step.
        /// The list is read once, before the loop.
        /// </summary>
        public async Task<int> AvailableDeviceCountAsync()
        {
            // Closes everything first so each probe starts from a closed port; every probed device
            // is closed again in the finally block.
            await _deviceManager.CloseAllDevicesAsync();

            var deviceCount = 0;
            var openDevices = _deviceManager.OpenDeviceNames;

            // "none" is the name given to the dummy device, so this branch runs only while the
            // offline dummy is current, and it closes every used device name.
            if (ConnectedDevice?.Name == "none")
            {
                var devices = _deviceManager.UsedDeviceNames;
                foreach (var device in devices)
                {
                    await _deviceManager.CloseDeviceAsync(device);
                }
            }

            foreach (var openDevice in openDevices)
            {
                var telegramService = _deviceManager.GetDevice(openDevice).Telegram;

                try
                {
                    // Each step gets its own CancellationTokenSource with a 50 ms timeout, so a
                    // silent port gives up quickly through cancellation instead of blocking the
                    // count.
                    await DisableAutoModeAsync(telegramService, new CancellationTokenSource(50).Token);

                    var responseBytes = await telegramService.ExecuteAsync(new ReadDataTelegram(new byte[] { 0x00, 0x00 }, new byte[] { 0x04 }, 4), cancellationToken: new CancellationTokenSource(50).Token);
                    // An empty response is not counted, but it does not abort the loop; only a
                    // non-empty reply adds one.
                    if (responseBytes.Length != 0)
                    {
                        deviceCount++;
                    }

                }
                catch
                {
                    // Timeouts, cancellations and serial errors just skip that port; the finally
                    // block below still runs before the next iteration.
                    continue;
                }
                finally
                {
                    // Runs for counted, skipped and failed ports alike, so no probed port is left
                    // open after counting.
                    await _deviceManager.CloseDeviceAsync(openDevice);
                }
            }

            return deviceCount;
        }
        /// <summary>
        /// Writes a single zero byte to a fixed two-byte address and waits for the telegram to
        /// complete or the token to cancel.
        /// </summary>
        protected async Task DisableAutoModeAsync(ISerialTelegramService telegram, CancellationToken cancellationToken)
        {
            var autoModeTelegram = new byte[2] { 0x00, 0x2B };
            await telegram.ExecuteAsync(new WriteDataTelegram(autoModeTelegram, new byte[] { 0x00 }, 1), cancellationToken);
        }
        /// <summary>
        /// Connects to the first port that answers the fixed read within 100 ms. Ports are tried in
        /// OpenDeviceNames order and the loop stops at the first non-empty response. Nothing
        /// happens when no port answers.
        /// </summary>
        public async Task ConnectToDeviceAsync()
        {
            await _deviceManager.CloseAllDevicesAsync();

            var openDevices = _deviceManager.OpenDeviceNames;
            string portName = "";
            foreach (var openDevice in openDevices)
            {
                var telegramService = _deviceManager.GetDevice(openDevice).Telegram;

                try
                {
                    // Unlike the count probe, no auto-mode telegram is sent here; only the read
                    // decides whether a port is taken.
                    var responseBytes = await telegramService.ExecuteAsync(new ReadDataTelegram(new byte[] { 0x00, 0x00 }, new byte[] { 0x04 }, 4), new CancellationTokenSource(100).Token);
                    if (responseBytes.Length != 0)
                    {
                        portName = openDevice;

                        // The port is closed before the full connect below, which fetches the
                        // device again by name through ConnectToDeviceAsync(portName).
                        await _deviceManager.CloseDeviceAsync(openDevice);
                        break;
                    }
                }
                catch
                {
                    continue;
                }
                finally
                {
                    await _deviceManager.CloseDeviceAsync(openDevice);
                }
            }

            // portName stays "" unless a port answered, so a blank value means no device was found
            // and the current device is left unchanged.
            if (!string.IsNullOrWhiteSpace(portName))
            {
                await ConnectToDeviceAsync(portName);
            }
        }

        /// <summary>
        /// Sets the device for the given port name as current in ServiceContext. With fullConnect
        /// false nothing is read, no catalog data is added and ConnectionChanged is not raised, so
        /// callers must do these steps themselves if needed.
        /// </summary>
        public async Task ConnectToDeviceAsync(string portName, bool fullConnect = true)
        {
            ServiceContext.ConnectedDevice = _deviceManager.GetDevice(portName);

            // The order matters: values are read before the catalog dropdowns are filled, and
            // listeners are notified only after both are done.
            if (fullConnect)
            {
                await ReadBaseInformationAsync();
                AddCatalogDataToDropdowns();
                ServiceContext.TriggerConnectionChanged();
            }
        }

        /// <summary>
        /// Fills the detector-type and emitter-type parameters of the current device from the
        /// catalog data in ServiceContext; isDummyDevice is passed on so the device manager can
        /// treat the offline dummy differently.
        /// </summary>
        private void AddCatalogDataToDropdowns(bool isDummyDevice = false)
        {
            if (ServiceContext.ConnectedDevice != null)
            {
                _deviceManager.AddDataToTypeParameter(ServiceContext.ConnectedDevice.ParameterGroups, ServiceContext.DetectorCatalogData, ParameterGroupType.Detector, DetectorParameterIds.DetectorType, isDummyDevice);
                _deviceManager.AddDataToTypeParameter(ServiceContext.ConnectedDevice.ParameterGroups, ServiceContext.EmitterCatalogData, ParameterGroupType.Emitter, EmitterParameterIds.EmitterType, isDummyDevice);
            }
        }

        /// <summary>
        /// Does nothing when no device is set. Otherwise it closes the port and builds a dummy
        /// device named "none" from the catalog data. It copies the old device's parameter groups,
        /// parameters and display name, so the UI keeps showing the last values, and then raises
        /// ConnectionChanged.
        /// </summary>
        public async Task DisconnectDeviceAsync()
        {
            var portName = ServiceContext.ConnectedDevice?.Name;
            if (portName != null)
            {
                    await _deviceManager.CloseDeviceAsync(portName);
                    // The dummy's context uses the fixed name "none", which
                    // AvailableDeviceCountAsync and ConnectedToPort expose as the dummy's marker.
                    var args = new SerialDevice.Args(new SerialDeviceContext(_deviceManager, _serialTelegramServiceWorkerStatus, "none"), _serialSocketManager, _serialTelegramServiceFactory);
                        
                    var device = (IEvalKitDevice)_deviceManager.CreateDummyDevice(args, ServiceContext.EmitterCatalogData, ServiceContext.DetectorCatalogData);
                    // Each copy is guarded, so a null collection or name on the old device leaves
                    // the dummy's own value in place.
                    if (ServiceContext.ConnectedDevice?.ParameterGroups != null)
                    {
                        device.ParameterGroups = ServiceContext.ConnectedDevice.ParameterGroups;
                    }
                    if (ServiceContext.ConnectedDevice?.Parameters != null)
                    {
                        device.Parameters = ServiceContext.ConnectedDevice.Parameters;
                    }
                    if (ServiceContext.ConnectedDevice?.DisplayName != null)
                    {
                        device.DisplayName = ServiceContext.ConnectedDevice.DisplayName;
                    }
                    // The switch happens only after the dummy is fully set up, so readers of
                    // ServiceContext never see a half-built device.
                    ServiceContext.ConnectedDevice = device;
                    AddCatalogDataToDropdowns(true);
                    ServiceContext.TriggerConnectionChanged();
            }
        }

        /// <summary>
        /// Reads all values of the current device. Interface boards are loaded before any read,
        /// then top-level parameters are read, then all parameter groups. Nothing happens when no
        /// device is set.
        /// </summary>
        public async Task ReadBaseInformationAsync()
        {
            if (ServiceContext.ConnectedDevice != null)
            {
                await ServiceContext.ConnectedDevice.LoadInterfaceBoardsAsync();
                var telegramService = ServiceContext.ConnectedDevice.Telegram;
                await ReadParameterDataAsync(ServiceContext.ConnectedDevice.Parameters, telegramService);
                await ReadParameterGroupDataAsync(ServiceContext.ConnectedDevice.ParameterGroups, telegramService);
            }
        }

        /// <summary>
        /// Walks the tree depth-first: each group's subgroups are read before the group's own
        /// parameters. Every level ends up calling ReadParameterDataAsync.
        /// </summary>
        protected async Task ReadParameterGroupDataAsync(List<Serial.Data.ParameterGroup> parameterGroups, ISerialTelegramService telegramService)
        {
            foreach (var parameterGroup in parameterGroups)
            {
                if (parameterGroup.ParameterSubGroups != null)
                {
                    await ReadParameterGroupDataAsync(parameterGroup.ParameterSubGroups, telegramService);
                }

                await ReadParameterDataAsync(parameterGroup.Parameters, telegramService);
            }
        }
        /// <summary>
        /// Reads each addressed parameter of an exact supported type from the device and hooks it
        /// for write-back. The calculation links are added at the end of every call, so they run
        /// once per list in the tree. The duplicate checks inside them keep the relation lists from
        /// growing on each call.
        /// </summary>
        protected async Task ReadParameterDataAsync(List<Serial.Data.Parameters.IBaseParameter> parameters, ISerialTelegramService telegramService)
        {
            foreach (var parameter in parameters)
            {
                if (parameter.CombinedAddress != null)
                {
                    // The exact GetType comparison excludes subclasses, so only these three
                    // concrete types are read; other parameter kinds keep their current value.
                    if (parameter.GetType() == typeof(StringParameter) || parameter.GetType() == typeof(NumericParameter) || parameter.GetType() == typeof(NumericDropdownParameter))
                    {
                        try
                        {
                            // The length is sent both as a one-byte payload and as the expected
                            // response length, so lengths above 255 wrap in the cast.
                            var responseBytes = await telegramService.ExecuteAsync(new ReadDataTelegram(parameter.CombinedAddress, new byte[] { (byte)parameter.Length }, parameter.Length));
                            parameter.SetValueFromBytes(responseBytes);

                            // For the software-version parameter of a group in bootloader mode,
                            // the value gets a "Boot " prefix; a plain version string "1.2" would
                            // become "Boot 1.2".
                            if (parameter.Id == CommonParameterIds.SoftwareVersion)
                            {
                                if (parameter.ParentParameterGroup?.IsInBootloader ?? false)
                                {
                                    if (parameter is StringParameter stringParameter)
                                    {
                                        stringParameter.Value = $"Boot {stringParameter.Value}";
                                    }
                                }
                            }

                            // The write-back handler is attached only after a successful read. A
                            // parameter whose read fails never writes changes to the device.
                            parameter.AfterValueUpdated += AfterParameterValueUpdate;
                        }
                        catch (InvalidSerialResponseException ex)
                        {
                            // Wraps serial response errors with the address in hex, for example
                            // bytes 0x01 and 0x02 give "01-02". Other exceptions pass through
                            // unwrapped and stop reading the rest of the tree.
                            throw new Exception("Could not Read Parameter " + BitConverter.ToString(parameter.CombinedAddress), ex);
                        }
                    }
                }
            }
            
            // Runs after the values are in, so the initial calculations use the freshly read gain,
            // offset, U and I.
            AddChannelCalculations();
            AddPAndRCalculations();
        }

        /// <summary>
        /// Works on the channel subgroups of every detector group. Gain and offset are found by an
        /// Id ending in "gain" or "offset" in any case, and the device-id parameter comes from the
        /// detector group, not the channel.
        /// </summary>
        public void AddChannelCalculations()
        {
            if (ConnectedDevice != null)
            {
                var parameterGroups = ConnectedDevice.GetAllParameterGroups().Where(x => x.ParameterGroupType == ParameterGroupType.Detector);

                foreach (var pairedChannelGroup in parameterGroups)
                {
                    var channelGroups = pairedChannelGroup.ParameterSubGroups?.Where(x => x.ParameterGroupType == ParameterGroupType.Channel);
                    if (channelGroups != null)
                    {
                        foreach (var channelGroup in channelGroups)
                        {
                            // FirstOrDefault takes the first match in list order if several Ids
                            // end the same way.
                            var gainParameter = channelGroup.Parameters.FirstOrDefault(x => x.Id?.ToLower().EndsWith("gain") ?? false);
                            var offsetParameter = channelGroup.Parameters.FirstOrDefault(x => x.Id?.ToLower().EndsWith("offset") ?? false);
                            var computedgainParameter = channelGroup.Parameters.FirstOrDefault(x => x.Id == ChannelParameterIds.ComputedGain);
                            var computedOffsetParameter = channelGroup.Parameters.FirstOrDefault(x => x.Id == ChannelParameterIds.ComputedOffset);
                            var deviceIdParameter = pairedChannelGroup.Parameters.FirstOrDefault(x => x.Id == CommonParameterIds.DeviceId);

                            //GAIN Calculation
                            if (gainParameter != null && offsetParameter != null && computedgainParameter != null && deviceIdParameter != null && !gainParameter.RelatedParameters.Any(x => x.Id == computedgainParameter.Id))
                            {
                                // Relations are added only once, guarded by whether the computed
                                // parameter is already present. The handlers later find their
                                // inputs by Id in these lists.
                                gainParameter.RelatedParameters.Add(computedgainParameter);
                                gainParameter.RelatedParameters.Add(deviceIdParameter);
                                gainParameter.RelatedParameters.Add(offsetParameter);
                                gainParameter.AfterValueUpdated -= CalculateGainParameter;
                                gainParameter.AfterValueUpdated += CalculateGainParameter;
                            }

                            //OFFSET Calculation
                            if (offsetParameter != null && gainParameter != null && computedOffsetParameter != null && deviceIdParameter != null && !offsetParameter.RelatedParameters.Any(x => x.Id == computedOffsetParameter.Id))
                            {
                                offsetParameter.RelatedParameters.Add(computedOffsetParameter);
                                offsetParameter.RelatedParameters.Add(deviceIdParameter);
                                offsetParameter.RelatedParameters.Add(gainParameter);
                                offsetParameter.AfterValueUpdated -= CalculateOffsetParameter;
                                offsetParameter.AfterValueUpdated += CalculateOffsetParameter;
                            }

                            // Computes both values at once; when gain or offset is missing, the
                            // sender is null and the handler returns without change.
                            CalculateGainParameter(gainParameter, new ParameterValueUpdateEventArgs());
                            CalculateOffsetParameter(offsetParameter, new ParameterValueUpdateEventArgs());
                        }
                    }
                }
            }
        }

        public void AddPAndRCalculations()
        {
            if (ConnectedDevice != null)
            {
                var parameterGroups = ConnectedDevice.GetAllParameterGroups().Where(x => x.ParameterGroupType == ParameterGroupType.Emitter);

                foreach (var group in parameterGroups)
                {

                    var ParamP = group.Parameters.FirstOrDefault(x => x.Id == EmitterParameterIds.P);
                    var ParamR = group.Parameters.FirstOrDefault(x => x.Id == EmitterParameterIds.R);
                    var ParamU = group.Parameters.FirstOrDefault(x => x.Id == EmitterParameterIds.U);
                    var ParamI = group.Parameters.FirstOrDefault(x => x.Id == EmitterParameterIds.I);

                    if (ParamP != null && ParamR != null && ParamU != null && ParamI != null)
                    {
                        // Checking P for a U relation is the guard against repeated calls adding
                        // the same links again.
                        if (!ParamP.RelatedParameters.Any(x => x.Id == EmitterParameterIds.U))
                        {
                            ParamP.RelatedParameters.Add(ParamU);
                            ParamP.RelatedParameters.Add(ParamI);

                            ParamR.RelatedParameters.Add(ParamU);
                            ParamR.RelatedParameters.Add(ParamI);

                            ParamU.RelatedParameters.Add(ParamP);
                            ParamU.RelatedParameters.Add(ParamR);

                            ParamI.RelatedParameters.Add(ParamP);
                            ParamI.RelatedParameters.Add(ParamR);

                            // Both handlers are attached to both U and I, each removed first so a
                            // handler fires once per update.
                            ParamU.AfterValueUpdated -= CalculatePParameter;
                            ParamU.AfterValueUpdated += CalculatePParameter;

                            ParamI.AfterValueUpdated -= CalculatePParameter;
                            ParamI.AfterValueUpdated += CalculatePParameter;

                            ParamU.AfterValueUpdated -= CalculateRParameter;
                            ParamU.AfterValueUpdated += CalculateRParameter;

                            ParamI.AfterValueUpdated -= CalculateRParameter;
                            ParamI.AfterValueUpdated += CalculateRParameter;
                        }

                    }
                    // Initial calculation with U as the sender; when U is missing the sender is
                    // null and both handlers return at once.
                    CalculatePParameter(ParamU, new ParameterValueUpdateEventArgs());
                    CalculateRParameter(ParamU, new ParameterValueUpdateEventArgs());
                }
            }
        }

        private void CalculateRParameter(object sender, ParameterValueUpdateEventArgs e)
        {
            if(sender == null)
            {
                return;
            }
            if (!(sender is NumericParameter) || (((NumericParameter)sender).Id != EmitterParameterIds.U && ((NumericParameter)sender).Id != EmitterParameterIds.I) || !((NumericParameter)sender).RelatedParameters.Any(x => x.Id == EmitterParameterIds.R))
            {
                return;
            }

            var calculationParameter = (NumericParameter)((NumericParameter)sender).RelatedParameters.First(x => x.Id == EmitterParameterIds.R);
            if (!calculationParameter.RelatedParameters.Any(x => x.Id == EmitterParameterIds.U) && !calculationParameter.RelatedParameters.Any(x => x.Id == EmitterParameterIds.I))
            {
                return;
            }

            var ParamU = (NumericParameter)calculationParameter.RelatedParameters.First(x => x.Id == EmitterParameterIds.U);
            var ParamI = (NumericParameter)calculationParameter.RelatedParameters.First(x => x.Id == EmitterParameterIds.I);

            var ParamR = calculationParameter;


            ParamR.SetValue(ParamI.Value != 0 ? ParamU.Value / ParamI.Value : null);
        }

        private void CalculatePParameter(object sender, ParameterValueUpdateEventArgs e)
        {
            if (sender == null)
            {
                return;
            }
            if (!(sender is NumericParameter) || (((NumericParameter)sender).Id != EmitterParameterIds.U && ((NumericParameter)sender).Id != EmitterParameterIds.I) || !((NumericParameter)sender).RelatedParameters.Any(x => x.Id == EmitterParameterIds.P))
            {
                return;
            }

            var calculationParameter = (NumericParameter)((NumericParameter)sender).RelatedParameters.First(x => x.Id == EmitterParameterIds.P);
            if (!calculationParameter.RelatedParameters.Any(x => x.Id == EmitterParameterIds.U) && !calculationParameter.RelatedParameters.Any(x => x.Id == EmitterParameterIds.I))
            {
                return;
            }

            var ParamU = (NumericParameter)calculationParameter.RelatedParameters.First(x => x.Id == EmitterParameterIds.U);
            var ParamI = (NumericParameter)calculationParameter.RelatedParameters.First(x => x.Id == EmitterParameterIds.I);



            var ParamP = calculationParameter;


            // Multiplies the current values: U = 6 and I = 2 gives P = 12.
            ParamP.SetValue(ParamU.Value * ParamI.Value);
        }

        /// <summary>
        /// Computes the offset value from the offset setting, the channel gain setting and the
        /// per-detector calculation values. It runs when the offset changes and when
        /// CalculateGainParameter triggers it.
        /// </summary>
        private void CalculateOffsetParameter(object sender, ParameterValueUpdateEventArgs e)
        {
            if (sender == null)
            {
                return;
            }
            // The sender must be a numeric Id ending in "offset" (case-sensitive here) that has
            // both the computed-offset and a gain relation.
            if (!(sender is NumericParameter) || ((NumericParameter)sender).Id?.EndsWith("offset") != true || !((NumericParameter)sender).RelatedParameters.Any(x => x.Id == ChannelParameterIds.ComputedOffset) || !((NumericParameter)sender).RelatedParameters.Any(x => x.Id?.EndsWith("gain") ?? false))
            {
                return;
            }

            var calculationParameter = (NumericParameter)sender;

            var ParamOffsetCalculated = calculationParameter.RelatedParameters.First(x => x.Id == ChannelParameterIds.ComputedOffset);
            var ParamDeviceId = calculationParameter.RelatedParameters.First(x => x.Id == CommonParameterIds.DeviceId);
            var ParamGain = calculationParameter.RelatedParameters.First(x => x.Id?.EndsWith("gain") ?? false) as NumericParameter;


            // The detector type comes from the raw bytes of the device-id value; no match means no
            // calculation values, so the computed offset is left as is.
            var detectorType = DetectorTypeTools.GetByDeviceID(ParamDeviceId.GetBytesFromValue());

            if (!detectorType.HasValue || ParamGain == null)
            {
                return;
            }

            var calculationValues = _calculationValuesService.LoadCalculationValues(detectorType.Value);

            // The offset setting splits a 10-unit range between the two resistances. Offset 0
            // gives r10Calculated = R8 + 10 and r9Calculated = R7; offset 256 gives R8 and R7 +
            // 10.
            var r10Calculated = calculationValues.R8 + ((256 - calculationParameter.Value) / 256 * 10);
            var r9Calculated = calculationValues.R7 + (calculationParameter.Value / 256 * 10);

            // The gain setting moves gainResistance the same way: gain 0 adds 10 to R1, gain 256
            // adds nothing.
            var gainResistance = calculationValues.R1 + ((256 - ParamGain.Value) / 256 * 10);
            var referenceOffset = calculationValues.URef * -(calculationValues.R2 / gainResistance);
            var divider = r10Calculated / (r10Calculated + r9Calculated);
            var amplification = 1 + calculationValues.R2 / gainResistance;

            // The result is URefADC minus the reference offset plus the divided reference URef2
            // scaled by the amplification.
            double? offsetCalculated = calculationValues.URefADC - (referenceOffset + divider * amplification * calculationValues.URef2);


            ParamOffsetCalculated.SetValue(offsetCalculated);
        }

        /// <summary>
        /// Computes the gain value from the gain setting and the per-detector calculation values,
        /// then makes the offset recompute because the offset formula also depends on the gain.
        /// </summary>
        private void CalculateGainParameter(object sender, ParameterValueUpdateEventArgs e)
        {
            if (sender == null)
            {
                return;
            }
            // Only a numeric sender with an Id ending in "gain" and a computed-gain relation is
            // handled.
            if (!(sender is NumericParameter) || ((NumericParameter)sender).Id?.EndsWith("gain") != true || !((NumericParameter)sender).RelatedParameters.Any(x => x.Id == ChannelParameterIds.ComputedGain))
            {
                return;
            }

            var calculationParameter = (NumericParameter)sender;

            var ParamGainCalculated = calculationParameter.RelatedParameters.First(x => x.Id == ChannelParameterIds.ComputedGain);
            // First throws if no device-id relation is present; AddChannelCalculations always adds
            // one together with the computed gain.
            var detectorType = DetectorTypeTools.GetByDeviceID(calculationParameter.RelatedParameters.First(x => x.Id == CommonParameterIds.DeviceId).GetBytesFromValue());

            if (!detectorType.HasValue)
            {
                return;
            }

            var calculationValues = _calculationValuesService.LoadCalculationValues(detectorType.Value);

            // r10 here is the fixed factor 1 + R6 / R5, and r9 depends on the setting: gain 256
            // gives R1 + 0.075, gain 0 gives R1 + 10.075.
            var r10 = (1 + calculationValues.R6 / calculationValues.R5);
            var r9 = calculationValues.R1 + ((256 - calculationParameter.Value) / 256 * 10) + 0.075;
            var gainCalculated = r10 * (calculationValues.R2 / r9);

            ParamGainCalculated.SetValue(gainCalculated);

            //Trigger ValueUpdate for offset calculation
            var offsetParameter = calculationParameter.RelatedParameters.First(x => x.Id?.EndsWith("offset") ?? false) as NumericParameter;
            // Raising the offset's update runs CalculateOffsetParameter and every other
            // subscriber, including the write-back handler.
            offsetParameter?.TriggerValueUpdated();
        }

        /// <summary>
        /// Writes a changed parameter value back to the device, but only while a communicative
        /// device is connected.
        /// </summary>
        private async void AfterParameterValueUpdate(object sender, ParameterValueUpdateEventArgs args)
        {
            if (ConnectedDevice != null && ConnectedDevice.IsCommunicative && sender != null && sender is IBaseParameter)
            {
                var parameter = sender as IBaseParameter;
                var telegramService = ConnectedDevice.Telegram;
                // The unsaved flag is set before the write checks, so read-only, hidden or
                // address-less parameters also mark the state as changed.
                ServiceContext.HasUnsavedChanges = true;

                // Only addressed, writable, visible parameters are sent, using the parameter's own
                // byte conversion and length.
                if (parameter.CombinedAddress != null && !parameter.IsReadOnly && parameter.Visible)
                {
                    try
                    {
                        await telegramService.ExecuteAsync(new WriteDataTelegram(parameter.CombinedAddress, parameter.GetBytesFromValue(), parameter.Length));
                    }
                    catch (Exception)
                    {
                        // A write that fails (timeout, no answer) must not end the program; the polling notices a lost connection.
                    }
                }
            }
        }
    }
}
