/*
 * Models the evaluation-kit core board as a serial device and builds its parameter tree from XML
 * files and from replies read over the serial link. LoadInterfaceBoardsAsync probes four interface
 * addresses in turn. Each reply marks the slot as emitter, pyro detector, thermopile detector or
 * nothing. AddEmitter or AddDetectorAsync then builds ParameterGroup objects from deserialized
 * parameters and appends them to the shared ParameterGroups list. While building, the code
 * attaches AfterValueUpdated handlers to selected parameters so that later value changes adjust
 * related parameters and raise this device's events. The core Parameters list is loaded lazily on
 * first read.
 */
using ElbeLix.EvalKit.Common.Utils.Enums;
using ElbeLix.EvalKit.Serial.Data;
using ElbeLix.EvalKit.Serial.Data.Parameters;
using ElbeLix.EvalKit.Serial.Localization;
using ElbeLix.EvalKit.Serial.Telegrams;
using ElbeLix.EvalKit.Serial.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LanriRen.Serial.Devices.Implementation;
using LanriRen.Serial.Exceptions;
using LanriRen.Serial.Telegrams;
using LanriRen.WindowsDesktop.App.Localization;
using static ElbeLix.EvalKit.Common.Utils.Enums.ParameterNameLists;

namespace ElbeLix.EvalKit.Serial.Core
{
    /// <summary>
    /// Serial device for the core board that owns the parameter groups of every interface board
    /// detected behind it; it exposes change events that the parameter handlers wired up here
    /// raise.
    /// </summary>
    internal class EvalKitDevice : SerialDevice, IEvalKitDevice
    {
        /// <summary>
        /// Used for the display name, group translations and the reduced-power warning text, so it
        /// must be supplied before any group is built.
        /// </summary>
        protected readonly ILocalizationService _localizationService;

        /// <summary>
        /// Defaults to a lambda returning the CoreBoard name resource; callers may replace it.
        /// </summary>
        public Func<string> Translation { get; set; } = () => Names.CoreBoard;

        public EvalKitDevice(Args args, ILocalizationService localizationService) : base(args)
        {
            _localizationService = localizationService;
            // The display name is resolved once at construction, so it does not follow a later
            // language change unless reassigned.
            DisplayName = _localizationService.GetFormattedString(() => Names.CoreBoard);
        }

        /// <summary>
        /// Null until first read of Parameters, which then fills it from the core board XML.
        /// </summary>
        private List<IBaseParameter> _parameters;
        /// <summary>
        /// Filled by AddEmitter and AddDetectorAsync in probe order; starts empty rather than null
        /// so those methods can add to it directly.
        /// </summary>
        private List<ParameterGroup> _parameterGroups = new List<ParameterGroup>();

        public string DisplayName { get; set; }

        public List<IBaseParameter> Parameters
        {
            get
            {
                // Lazy load: the first read deserializes CoreBoardParameters.xml with the fixed
                // address { 0x00, 0x00 }, and later reads return the same list until the setter
                // replaces it.
                if (_parameters == null)
                {
                    _parameters = GetCoreBoardParameters(new byte[] { 0x00, 0x00 });
                }
                return _parameters;
            }
            set
            {
                _parameters = value;
            }
        }

        public List<ParameterGroup> ParameterGroups
        {
            get
            {
                return _parameterGroups;
            }
            set
            {
                _parameterGroups = value;
            }
        }

        /// <summary>
        /// The base implementation always reports true; derived devices may override it.
        /// </summary>
        public virtual bool IsCommunicative => true;

        /// <summary>
        /// Looks up the socket registered under this device's Name on every access; the cast throws
        /// if that socket does not implement IEvalKitSocket.
        /// </summary>
        public IEvalKitSocket Socket => (IEvalKitSocket)_socketManager.GetSocket(Name);

        /// <summary>
        /// Event for when a parameter value is changed.
        /// </summary>
        public event EventHandler<ParameterUpdateEventArgs> ParameterDataChanged;

        /// <summary>
        /// Event for when osci data has changed.
        /// </summary>
        public event EventHandler OsciDataChanged;

        /// <summary>
        /// Calls the OsciDataChanged event.
        /// </summary>
        private void OnOsciDataChanged()
        {
            OsciDataChanged?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Relays parameter changes to ParameterDataChanged subscribers, and does nothing when
        /// there are none.
        /// </summary>
        public void OnParameterDataChanged(object sender, ParameterUpdateEventArgs args)
        {
            if (ParameterDataChanged != null)
            {
                // When a parameter raises the change, it stays the sender and its args are passed
                // through unchanged, even if null.
                if (sender != null && sender is IBaseParameter)
                {
                    ParameterDataChanged(sender ?? this, args);
                }
                else
                {
                    // Otherwise the device becomes the sender and null args are replaced by empty
                    // ones; the handlers in this class call it with a null sender for exactly this
                    // reason.
                    ParameterDataChanged(sender ?? this, args ?? new ParameterUpdateEventArgs());
                }
            }
        }

        /// <summary>
        /// Event for when DetectorType is changed via client.
        /// </summary>
        public event EventHandler DetectorTypeChanged;

        /// <summary>
        /// Event for when EmitterType is changed via client.
        /// </summary>
        public event EventHandler EmitterTypeChanged;

        /// <summary>
        /// Calls the DetectorTypeChanged event.
        /// </summary>
        private void OnDetectorTypeChanged(object sender, ParameterValueUpdateEventArgs args)
        {
            // The parameter args are dropped; subscribers only learn that the type changed and
            // must read the new value from the sender.
            if (DetectorTypeChanged != null)
            {
                DetectorTypeChanged(sender, new EventArgs());
            }
        }

        /// <summary>
        /// Calls the EmitterTypeChanged event.
        /// </summary>
        private void OnEmitterTypeChanged(object sender, ParameterValueUpdateEventArgs args)
        {
            if (EmitterTypeChanged != null)
            {
                EmitterTypeChanged(sender, new EventArgs());
            }
        }

        #region Validation

        /// <summary>
        /// Validation only needs the read telegram to complete; the returned bytes are discarded,
        /// so a failure surfaces as an exception from ExecuteAsync.
        /// </summary>
        protected override async Task CoreValidateAsync(CancellationToken cancellationToken = default)
        {
            // Reads four bytes from the fixed address { 0x80, 0x00 }, honouring the caller's
            // cancellation token.
            await Telegram.ExecuteAsync(new ReadDataTelegram(new byte[] { 0x80, 0x00 }, new byte[] { 0x04 }, 4), cancellationToken);
        }

        #endregion Validation

        #region Closing

        /// <summary>
        /// Adds nothing to the base close; kept as an explicit override point.
        /// </summary>
        protected override Task CoreCloseAsync()
        {
            return base.CoreCloseAsync();
        }

        #endregion Closing

        /// <summary>
        /// Gets the full path of the given file in the directory of the executable.
        /// </summary>
        /// <param name="fileName">The file name.</param>
        /// <returns>The combined path.</returns>
        private string GetDirectoryAndFileName(string fileName)
        {
            // The XML definition files are resolved next to the executable, not relative to the
            // current working directory.
            return Path.Combine(AppContext.BaseDirectory, fileName);
        }

        /// <summary>
        /// Gets the core board parameters (Parameter Groups).
        /// </summary>
        /// <param name="address">The address.</param>
        /// <returns>A list of Parameters.</returns>
        public List<IBaseParameter> GetCoreBoardParameters(byte[] address)
        {
            // The address is handed to the deserializer together with the file path, so each
            // parameter list is built for the address it will be read from.
            return XMLSerializer.ParameterXMLSerializer.DeserializeParameters(GetDirectoryAndFileName("CoreBoardParameters.xml"), address);
        }

        #region Add Additional Parameter Dependencies

        /// <summary>
        /// Links the supplied-voltage parameter to the max-power and power parameters so that a low
        /// supply voltage can limit them; does nothing if the voltage parameter is absent.
        /// </summary>
        public void AddAdditionalParameterDependencies(List<IBaseParameter> emitterParameters)
        {
            IBaseParameter suppliedVoltageParameter = emitterParameters.FirstOrDefault(x => x.Id == CommonParameterIds.SuppliedVoltage);
            if (suppliedVoltageParameter != null)
            {
                IBaseParameter maxPowerParameter = emitterParameters.FirstOrDefault(x => x.Id == EmitterParameterIds.MaxPower);
                IBaseParameter powerParameter = emitterParameters.FirstOrDefault(x => x.Id == EmitterParameterIds.Power);

                if (maxPowerParameter != null)
                {
                    suppliedVoltageParameter.RelatedParameters.Add(maxPowerParameter);
                }
                if (powerParameter != null)
                {
                    suppliedVoltageParameter.RelatedParameters.Add(powerParameter);
                }

                // The handler is attached only when at least one dependent parameter was found,
                // because with neither present it would have nothing to adjust.
                if (powerParameter != null || maxPowerParameter != null)
                {
                    suppliedVoltageParameter.AfterValueUpdated += OnSuppliedVoltageChanged;
                }
            }
        }

        /// <summary>
        /// Event functionality when the supplied voltage parameter changes
        /// </summary>
        /// <param name="sender">the sender object</param>
        /// <param name="e">the corresponding event arguments for the command</param>
        private void OnSuppliedVoltageChanged(object sender, ParameterValueUpdateEventArgs e)
        {
            // Exact type check: a subclass of NumericParameter is ignored as well, and so is a
            // null sender.
            if (sender == null || sender.GetType() != typeof(NumericParameter))
            {
                return;
            }
            NumericParameter suppliedVoltageParameter = sender as NumericParameter;

            var maxPowerParameter = suppliedVoltageParameter?.RelatedParameters.FirstOrDefault(x => x.Id == EmitterParameterIds.MaxPower) as NumericParameter;
            var powerParameter = suppliedVoltageParameter?.RelatedParameters.FirstOrDefault(x => x.Id == EmitterParameterIds.Power) as NumericParameter;

            // Example: a supply voltage of 9 enters the reduced-power branch; 10 or more takes the
            // recovery branch.
            if (suppliedVoltageParameter.Value < 10)
            {
                // A null WarningMessage acts as the "not yet reduced" flag, so max power is forced
                // to 500 only on the first low reading and not on every later update.
                if (maxPowerParameter != null && maxPowerParameter.WarningMessage == null)
                {
                    maxPowerParameter.WarningMessage = _localizationService.GetString(() => Warnings.ReducedPowerMode);
                    maxPowerParameter.Value = 500;
                    OnParameterDataChanged(null, new ParameterUpdateEventArgs() { Parameter = maxPowerParameter });
                }
                // Caps the power limit at 0.5 and clamps the current value down to it. Example:
                // Max 1.0 and Value 0.8 become Max 0.5 and Value 0.5, while a Max already at 0.5
                // skips the block.
                if (powerParameter != null && powerParameter.Max > 0.5)
                {
                    powerParameter.Max = 0.5;
                    if (powerParameter.Value > 0.5)
                    {
                        powerParameter.Value = 0.5;
                    }
                    OnParameterDataChanged(null, new ParameterUpdateEventArgs() { Parameter = powerParameter });
                }
            }
            else if (maxPowerParameter != null && maxPowerParameter.WarningMessage != null)
            {
                // Recovery clears only the warning and leaves the power parameter's Max unchanged
                // here; it then raises EmitterTypeChanged with the voltage parameter as sender.
                maxPowerParameter.WarningMessage = null;
                OnEmitterTypeChanged(sender, e);
            }
        }

        #endregion Add Additional Parameter Dependencies

        /// <summary>
        /// Gets the detector parameters (Parameter Groups).
        /// </summary>
        /// <param name="address">The address.</param>
        /// <returns>A list of Parameters.</returns>
        public List<IBaseParameter> GetDetectorParameters(byte[] address)
        {
            // Subscribes to the detector-type parameter, when present, so a client change to it
            // raises DetectorTypeChanged.
            List<IBaseParameter> detectorParameters = XMLSerializer.ParameterXMLSerializer.DeserializeParameters(GetDirectoryAndFileName("DetectorParameters.xml"), address);

            IBaseParameter detectorTypeParameter = detectorParameters.FirstOrDefault(x => x.Id == DetectorParameterIds.DetectorType);
            if (detectorTypeParameter != null)
            {
                detectorTypeParameter.AfterValueUpdated += OnDetectorTypeChanged;
            }

            return detectorParameters;
        }

        /// <summary>
        /// Gets the channel parameters (Parameter Groups).
        /// </summary>
        /// <param name="address">The address.</param>
        /// <param name="additionalChannelParameters">The channel specific parameters of the detector.</param>
        /// <returns>A list of Parameters.</returns>
        public List<IBaseParameter> GetCHParameters(byte[] address, List<IBaseParameter> additionalChannelParameters)
        {
            // The XML parameters are copied into a new list because detector-specific entries are
            // inserted into it below.
            List<IBaseParameter> chParameters = new List<IBaseParameter>();
            chParameters.AddRange(XMLSerializer.ParameterXMLSerializer.DeserializeParameters(GetDirectoryAndFileName("ChannelParameters.xml"), address));

            // The first detector channel parameter whose Id ends in "gain" replaces the position
            // of the ComputedGain entry; the entry is inserted before it, which pushes
            // ComputedGain one slot down.
            IBaseParameter computedGainParameter = additionalChannelParameters.FirstOrDefault(x => x.Id?.EndsWith("gain") ?? false);
            int computedGainIndex = chParameters.FindIndex(x => x.Id == ChannelParameterIds.ComputedGain);
            if (computedGainParameter != null && computedGainIndex > -1)
            {
                chParameters.Insert(computedGainIndex, computedGainParameter);
                // Removing it from the caller's list keeps it from being inserted a second time
                // below; the caller's list is changed by this call.
                additionalChannelParameters.Remove(computedGainParameter);
            }

            // The offset index is searched after the gain insert, so it already reflects the
            // shift. Example: [A, ComputedGain, ComputedOffset, Divider] becomes [A, gain,
            // ComputedGain, ComputedOffset, Divider], and the offset goes in at index 3.
            IBaseParameter computedOffsetParameter = additionalChannelParameters.FirstOrDefault(x => x.Id?.EndsWith("offset") ?? false);
            int computedOffsetIndex = chParameters.FindIndex(x => x.Id == ChannelParameterIds.ComputedOffset);
            if (computedOffsetParameter != null && computedOffsetIndex > -1)
            {
                chParameters.Insert(computedOffsetIndex, computedOffsetParameter);
                additionalChannelParameters.Remove(computedOffsetParameter);
            }

            if (additionalChannelParameters.Any())
            {
                // Remaining detector parameters go right after the first DividerParameter. If
                // there is no divider, FindIndex returns -1 and they are inserted at index 0.
                int lastVisibleParameterIndex = chParameters.FindIndex(x => x is DividerParameter);
                chParameters.InsertRange(lastVisibleParameterIndex + 1, additionalChannelParameters);
            }

            IBaseParameter filterTypeParameter = chParameters.FirstOrDefault(x => x.Id == ChannelParameterIds.FilterType);
            if (filterTypeParameter != null)
            {
                IBaseParameter lowerCutoffFrequencyParameter = chParameters.FirstOrDefault(x => x.Id == ChannelParameterIds.LowerCutoffFrequency);
                IBaseParameter upperCutoffFrequencyParameter = chParameters.FirstOrDefault(x => x.Id == ChannelParameterIds.UpperCutoffFrequency);
                // A filter-type parameter without both cutoff parameters is treated as a broken
                // definition and aborts building the channel.
                if (lowerCutoffFrequencyParameter == null || upperCutoffFrequencyParameter == null)
                {
                    throw new Exception("lowerCutoffFrequency or upperCutoffFrequency Parameter not found");
                }
                filterTypeParameter.RelatedParameters.Add(lowerCutoffFrequencyParameter);
                filterTypeParameter.RelatedParameters.Add(upperCutoffFrequencyParameter);

                // Subscribes for later changes, and the direct call below applies the initial
                // visibility straight away.
                filterTypeParameter.AfterValueUpdated += OnUpdateFilterCutoffVisibility;
                UpdateFilterCutoffVisibility(lowerCutoffFrequencyParameter, upperCutoffFrequencyParameter, filterTypeParameter);
            }

            return chParameters;
        }

        private void OnUpdateFilterCutoffVisibility(object sender, ParameterValueUpdateEventArgs args)
        {
            // Only an exact NumericDropdownParameter sender is handled; the cutoff parameters are
            // found again through RelatedParameters, which GetCHParameters filled.
            if (sender == null || sender.GetType() != typeof(NumericDropdownParameter))
            {
                return;
            }
            var filterTypeParameter = sender as IBaseParameter;
            var lowerCutoffFrequencyParameter = filterTypeParameter?.RelatedParameters.FirstOrDefault(x => x.Id == ChannelParameterIds.LowerCutoffFrequency);
            var upperCutoffFrequencyParameter = filterTypeParameter?.RelatedParameters.FirstOrDefault(x => x.Id == ChannelParameterIds.UpperCutoffFrequency);
            if (filterTypeParameter == null || lowerCutoffFrequencyParameter == null || upperCutoffFrequencyParameter == null)
            {
                throw new Exception("filtertype, lowerCutoffFrequency or upperCutoffFrequency Parameter not found");
            }
            UpdateFilterCutoffVisibility(lowerCutoffFrequencyParameter, upperCutoffFrequencyParameter, filterTypeParameter);
        }

        /// <summary>
        /// Updates the visibility of the given parameters lowerCutoffFrequency & upperCutoffFrequency dependent on the filterType value.
        /// </summary>
        /// <param name="lowerCutoffFrequencyParameter">The lower cutoff frequency parameter.</param>
        /// <param name="upperCutoffFrequencyParameter">The upper cutoff frequency parameter.</param>
        /// <param name="filterTypeParameter">The filter type parameter.</param>
        private void UpdateFilterCutoffVisibility(IBaseParameter lowerCutoffFrequencyParameter, IBaseParameter upperCutoffFrequencyParameter, IBaseParameter filterTypeParameter)
        {
            // Maps the numeric filter type to cutoff visibility: -1 hides both, 0 shows only the
            // lower, 1 shows only the upper, and 2 or 3 show both. A null or any other value
            // leaves visibility unchanged.
            double? filterType = filterTypeParameter.GetValue();
            switch (filterType)
            {
                case -1: // off
                    lowerCutoffFrequencyParameter.Visible = false;
                    upperCutoffFrequencyParameter.Visible = false;
                    break;
                case 0: // lowpass
                    lowerCutoffFrequencyParameter.Visible = true;
                    upperCutoffFrequencyParameter.Visible = false;
                    break;
                case 1: // highpass
                    lowerCutoffFrequencyParameter.Visible = false;
                    upperCutoffFrequencyParameter.Visible = true;
                    break;
                case 2: // bandpass
                case 3: // calculated
                    lowerCutoffFrequencyParameter.Visible = true;
                    upperCutoffFrequencyParameter.Visible = true;
                    break;
            }
            // Raised with a null sender and empty args, so subscribers get the device as sender
            // and no specific parameter, which lets them refresh everything.
            OnParameterDataChanged(null, new ParameterUpdateEventArgs());
        }

        /// <summary>
        /// Gets the PTC parameters (Parameter Groups).
        /// </summary>
        /// <param name="address">The address.</param>
        /// <returns>A list of Parameters.</returns>
        public List<IBaseParameter> GetPTCParameters(byte[] address)
        {
            return XMLSerializer.ParameterXMLSerializer.DeserializeParameters(GetDirectoryAndFileName("PTCParameters.xml"), address);
        }

        /// <summary>
        /// Gets the emitter parameters (Parameter Groups).
        /// </summary>
        /// <param name="address">The address.</param>
        /// <returns>A list of Parameters.</returns>
        public List<IBaseParameter> GetEmitterParameters(byte[] address)
        {
            List<IBaseParameter> emitterParameters = XMLSerializer.ParameterXMLSerializer.DeserializeParameters(GetDirectoryAndFileName("EmitterParameters.xml"), address);
            // The direct cast throws if the emitter-type entry is not a
            // StringValueDropdownParameter; a missing entry stays null and is skipped.
            StringValueDropdownParameter emitterTypeParameter = (StringValueDropdownParameter)emitterParameters.FirstOrDefault(x => x.Id == EmitterParameterIds.EmitterType);
            if (emitterTypeParameter != null)
            {
                emitterTypeParameter.AfterValueUpdated += OnEmitterTypeChanged;
            }

            return emitterParameters;
        }

        #region Parameter Groups

        /// <summary>
        /// Gets all main and sub parameter groups.
        /// </summary>
        public List<ParameterGroup> GetAllParameterGroups()
        {
            // Depth-first pre-order flattening. Example: [Detector{Ch1, Ch2, PTC}, Emitter] yields
            // [Detector, Ch1, Ch2, PTC, Emitter].
            List<ParameterGroup> allParameterGroups = new List<ParameterGroup>();

            foreach (ParameterGroup parameterGroup in ParameterGroups)
            {
                allParameterGroups.Add(parameterGroup);

                if (parameterGroup.ParameterSubGroups != null)
                {
                    allParameterGroups.AddRange(GetAllParameterGroups(parameterGroup.ParameterSubGroups));
                }
            }

            return allParameterGroups;
        }

        /// <summary>
        /// Gets all sub parameter groups recursively.
        /// </summary>
        /// <param name="parameterGroups">The parameter sub groups to extract sub parameter groups.</param>
        public List<ParameterGroup> GetAllParameterGroups(List<ParameterGroup> parameterGroups)
        {
            // Same traversal as the parameterless overload, starting from the given list; it
            // recurses through each ParameterSubGroups that is not null.
            List<ParameterGroup> allSubParameterGroups = new List<ParameterGroup>();

            foreach (ParameterGroup parameterGroup in parameterGroups)
            {
                allSubParameterGroups.Add(parameterGroup);

                if (parameterGroup.ParameterSubGroups != null)
                {
                    allSubParameterGroups.AddRange(GetAllParameterGroups(parameterGroup.ParameterSubGroups));
                }
            }
            return allSubParameterGroups;
        }

        /// <summary>
        /// Loads all static devices.
        /// </summary>
        public virtual async Task LoadInterfaceBoardsAsync()
        {
            // Collects one text line per probed interface, in probe order, for the
            // ConnectedDevices parameter.
            var connectedDevices = new List<string>();
            // Interfaces are probed one after another, so the groups appear in ParameterGroups in
            // interface order 1 to 4. The lines are later joined with "\n\r" into the
            // ConnectedDevices StringParameter, and that lookup throws if the parameter is missing
            // or of another type.
            await LoadInterfaceBoardAsync(new byte[] { 0x10, 0x00 }, connectedDevices);
            await LoadInterfaceBoardAsync(new byte[] { 0x20, 0x00 }, connectedDevices);
            await LoadInterfaceBoardAsync(new byte[] { 0x30, 0x00 }, connectedDevices);
            await LoadInterfaceBoardAsync(new byte[] { 0x40, 0x00 }, connectedDevices);
            ((StringParameter)Parameters.First(x => x.Id == CoreParameterIds.ConnectedDevices)).Value = string.Join("\n\r", connectedDevices);

            // Flattened before activation so that channel and PTC subgroups are included in the
            // search below.
            var allParameterGroups = GetAllParameterGroups();

            // Only top-level groups are reset to inactive; emitter groups also get their
            // supply-voltage dependencies wired here.
            foreach (var parameterGroup in ParameterGroups)
            {
                parameterGroup.IsActive = false;
                if (parameterGroup.ParameterGroupType == ParameterGroupType.Emitter)
                {
                    AddAdditionalParameterDependencies(parameterGroup?.Parameters ?? new List<IBaseParameter>());
                }
            }
            // The first emitter and the first detector in flattened order are activated, so with
            // two detectors only the lower-numbered interface's detector starts active.
            if (allParameterGroups.Any(x => x.ParameterGroupType == ParameterGroupType.Emitter))
            {
                //select emitter/led group by default
                allParameterGroups.First(x => x.ParameterGroupType == ParameterGroupType.Emitter).IsActive = true;
            }
            if (allParameterGroups.Any(x => x.ParameterGroupType == ParameterGroupType.Detector))
            {
                //select other parameter group (eg. detector)
                allParameterGroups.First(x => x.ParameterGroupType == ParameterGroupType.Detector).IsActive = true;
            }
        }

        private async Task LoadInterfaceBoardAsync(byte[] address, List<string> connectedDevices)
        {
            // Stays "-" when the reply matches no known board or the probe throws.
            var connectedDevice = "-";
            try
            {
                // Reads four identification bytes from the interface's base address without a
                // cancellation token.
                byte[] response = await Telegram.ExecuteAsync(new ReadDataTelegram(address, new byte[] { 0x04 }, 4));
                // The reply is reversed before inspection, so index 0 holds the last byte
                // received.
                response = response.Reverse().ToArray();
                bool isInBootloader = false;
                // A first byte of 0x80 in reversed order marks the board as being in its
                // bootloader; the flag is passed on to the group that gets created.
                if (response.Length > 0 && response[0] == 0x80)
                {
                    isInBootloader = true;
                }
                // Board kind is taken from reversed bytes 1 and 2: 0x20 0x01 is an emitter, 0x20
                // 0x02 a pyro detector and 0x20 0x03 a thermopile detector. Any other reply adds
                // no group.
                if (response.Length == 4 && response[1] == 0x20 && response[2] == 0x01)
                {
                    AddEmitter(address, isInBootloader);
                    connectedDevice = "Emitter";
                }
                else if (response.Length == 4 && response[1] == 0x20 && response[2] == 0x02)
                {
                    await AddDetectorAsync(address, DetectorType.Pyro, isInBootloader);
                    connectedDevice = "Pyro";
                }
                else if (response.Length == 4 && response[1] == 0x20 && response[2] == 0x03)
                {
                    await AddDetectorAsync(address, DetectorType.Thermopile, isInBootloader);
                    connectedDevice = "Thermopile";
                }

            }
            catch (InvalidSerialResponseException)
            {
            }
            catch (Exception)
            {
            }
            // Every failure is caught, so each probed interface still yields a line, e.g. "Emitter
            // : Interface 1" or "- : Interface 3".
            connectedDevices.Add($"{connectedDevice} : Interface {GetInterfaceFromAddress(address)}");
        }

        /// <summary>
        /// Maps the first address byte to an interface number: 0x10 to 1, 0x20 to 2, 0x30 to 3,
        /// 0x40 to 4. An empty address or any other first byte gives 0.
        /// </summary>
        private int GetInterfaceFromAddress(byte[] address)
        {
            int interfaceFromAddress = 0;

            if (address.Length == 0)
            {
                return 0;
            }

            if (address[0] == 0x10)
            {
                interfaceFromAddress = 1;
            }
            else if (address[0] == 0x20)
            {
                interfaceFromAddress = 2;
            }
            else if (address[0] == 0x30)
            {
                interfaceFromAddress = 3;
            }
            else if (address[0] == 0x40)
            {
                interfaceFromAddress = 4;
            }

            return interfaceFromAddress;
        }

        protected void AddEmitter(byte[] address, bool isInBootloader)
        {
            // The emitter group uses the interface base address for its parameters; its
            // translation is a lambda, so the name is looked up each time it is shown.
            ParameterGroup emitter = new ParameterGroup
            {
                Address = address,
                Id = "emitter",
                Translation = () => _localizationService.GetString(() => Names.Emitter),
                ParameterGroupType = ParameterGroupType.Emitter,
                Parameters = GetEmitterParameters(address),
                IsInBootloader = isInBootloader
            };

            // Each parameter gets a back-reference to its owning group before the group is
            // published in ParameterGroups.
            emitter.Parameters.ForEach(x => x.ParentParameterGroup = emitter);
            emitter.InterfaceNumber = GetInterfaceFromAddress(address);
            ParameterGroups.Add(emitter);
        }

        protected async Task AddDetectorAsync(byte[] address, DetectorType detectorType, bool isInBootloader)
        {
            // Detector parameters are loaded once and then split. The detector group keeps
            // everything except Ids starting with "channel", apart from ChannelCount, and each
            // channel subgroup takes the ones with its own prefix.
            var detectorParameters = GetDetectorParameters(address);
            ParameterGroup detector = new ParameterGroup
            {
                Address = address,
                Id = "detector",
                Translation = () => _localizationService.GetString(() => Names.Detector),
                ParameterGroupType = ParameterGroupType.Detector,
                Parameters = detectorParameters.Where(x => !x.Id.StartsWith("channel") || x.Id == DetectorParameterIds.ChannelCount).ToList(),
                ParameterSubGroups = new List<ParameterGroup>(),
                IsInBootloader = isInBootloader
            };

            detector.Parameters.ForEach(x => x.ParentParameterGroup = detector);

            #region channel group

            // Reads one byte holding the channel count from the detector's base address combined
            // with { 0x00, 0xB0 }.
            byte[] channelCount = await Telegram.ExecuteAsync(new ReadDataTelegram(AdressCombiner.Combine(address, new byte[] { 0x00, 0xB0 }), new byte[] { 0x01 }, 1));

            // The detector group, including its channel and PTC subgroups, is added only when
            // exactly one byte comes back; any other reply length drops the detector entirely.
            if (channelCount.Length == 1)
            {
                // Channels are added cumulatively. Example: a count of 2 creates channel1 and
                // channel2, a count of 0 creates none, and counts above 4 still stop at channel4.
                if (channelCount[0] >= 1)
                {
                    List<IBaseParameter> channel1Parameters = detectorParameters.Where(x => x.Id.StartsWith("channel1")).ToList();

                    ParameterGroup channel1 = new ParameterGroup
                    {
                        Address = address,
                        Id = "channel1",
                        Translation = () => _localizationService.GetString(() => Names.Channel1),
                        ParameterGroupType = ParameterGroupType.Channel,
                        Parameters = GetCHParameters(address, channel1Parameters)
                    };
                    channel1.Parameters.ForEach(x => x.ParentParameterGroup = channel1);

                    detector.ParameterSubGroups.Add(channel1);

                }
                // Each channel group calls GetCHParameters, which merges that channel's detector
                // parameters into the shared channel template and removes the merged gain and
                // offset entries from the channel's list.
                if (channelCount[0] >= 2)
                {
                    List<IBaseParameter> channel2Parameters = detectorParameters.Where(x => x.Id.StartsWith("channel2")).ToList();

                    ParameterGroup channel2 = new ParameterGroup
                    {
                        Address = address,
                        Id = "channel2",
                        Translation = () => _localizationService.GetString(() => Names.Channel2),
                        ParameterGroupType = ParameterGroupType.Channel,
                        Parameters = GetCHParameters(address, channel2Parameters)
                    };
                    channel2.Parameters.ForEach(x => x.ParentParameterGroup = channel2);

                    detector.ParameterSubGroups.Add(channel2);
                }
                if (channelCount[0] >= 3)
                {
                    List<IBaseParameter> channel3Parameters = detectorParameters.Where(x => x.Id.StartsWith("channel3")).ToList();

                    ParameterGroup channel3 = new ParameterGroup
                    {
                        Address = address,
                        Id = "channel3",
                        Translation = () => _localizationService.GetString(() => Names.Channel3),
                        ParameterGroupType = ParameterGroupType.Channel,
                        Parameters = GetCHParameters(address, channel3Parameters)
                    };
                    channel3.Parameters.ForEach(x => x.ParentParameterGroup = channel3);

                    detector.ParameterSubGroups.Add(channel3);
                }
                if (channelCount[0] >= 4)
                {
                    List<IBaseParameter> channel4Parameters = detectorParameters.Where(x => x.Id.StartsWith("channel4")).ToList();

                    ParameterGroup channel4 = new ParameterGroup
                    {
                        Address = address,
                        Id = "channel4",
                        Translation = () => _localizationService.GetString(() => Names.Channel4),
                        ParameterGroupType = ParameterGroupType.Channel,
                        Parameters = GetCHParameters(address, channel4Parameters)
                    };
                    channel4.Parameters.ForEach(x => x.ParentParameterGroup = channel4);

                    detector.ParameterSubGroups.Add(channel4);
                }

                // Only thermopile detectors get a PTC subgroup, added after the channel subgroups.
                if (detectorType == DetectorType.Thermopile)
                {
                    #region PTC group

                    ParameterGroup PTC = new ParameterGroup
                    {
                        Address = address,
                        Id = "ptc",
                        Translation = () => _localizationService.GetString(() => Names.PTC),
                        ParameterGroupType = ParameterGroupType.PTC,
                        Parameters = GetPTCParameters(address)
                    };
                    PTC.Parameters.ForEach(x => x.ParentParameterGroup = PTC);

                    detector.ParameterSubGroups.Add(PTC);

                    #endregion PTC group
                }

                // Set from the same address mapping used for the connected-devices text, so the
                // two numbers always agree.
                detector.InterfaceNumber = GetInterfaceFromAddress(address);
                ParameterGroups.Add(detector);

                #endregion channel group
            }
        }
        #endregion Parameter Groups
    }

}
