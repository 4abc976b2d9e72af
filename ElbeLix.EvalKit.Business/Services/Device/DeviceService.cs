/*
 * Exposes the device held in ServiceContext.ConnectedDevice to callers: it collects nonzero error
 * codes, finds parameter groups and channel filter values, renames the device or a group, and
 * gathers parameters flagged for CSV saving. Every read goes through the context on each call, so
 * nothing about the device is cached here. The context's ErrorsChanged and ParameterHighlighted
 * events are re-raised as this service's own events. SetCoreBoardError changes a parameter and
 * then fires ErrorsChanged. HighlightErrorParameter searches Errors and fires
 * ParameterHighlighted, which returns through OnParameterHighlighted to this service's
 * subscribers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElbeLix.EvalKit.Business.Services.Device.Interfaces;
using ElbeLix.EvalKit.Business.Services.Device.Models;
using ElbeLix.EvalKit.Common.Utils.Enums;
using ElbeLix.EvalKit.Serial.Core;
using ElbeLix.EvalKit.Serial.Data;
using ElbeLix.EvalKit.Serial.Data.Parameters;
using static ElbeLix.EvalKit.Common.Utils.Enums.ParameterNameLists;

namespace ElbeLix.EvalKit.Business.Services.Device
{
    public class DeviceService : ServiceBase, IDeviceService
    {
        /// <summary>
        /// Device manager used only by ChangeDummyDetectorType; the connection service that follows
        /// is used by that method too, to add channel calculations afterwards.
        /// </summary>
        private ElbeLix.EvalKit.Serial.Core.IEvalKitDeviceManager _evalKitDeviceManager;
        private ElbeLix.EvalKit.Business.Services.Device.Interfaces.IDeviceConnectionService _deviceConnectionService;

        public DeviceService(ServiceBase.Args args,
			ElbeLix.EvalKit.Serial.Core.IEvalKitDeviceManager evalKitDeviceManager,
            ElbeLix.EvalKit.Business.Services.Device.Interfaces.IDeviceConnectionService deviceConnectionService) : base(args)
        {
            // Subscribing here lets consumers listen on this service instead of the context; the
            // handlers pass the original sender and arguments on unchanged.
            ServiceContext.ErrorsChanged += OnErrorsChanged;
            ServiceContext.ParameterHighlighted += OnParameterHighlighted;

            _evalKitDeviceManager = evalKitDeviceManager;
            _deviceConnectionService = deviceConnectionService;
        }

        public event EventHandler ErrorsChanged;
        public event EventHandler<ParameterHighlightEventArgs> ParameterHighlighted;

        /// <summary>
        /// Read from the context on every access, so a newly connected or disconnected device is
        /// seen at once.
        /// </summary>
        private IEvalKitDevice CurrentDevice => ServiceContext.ConnectedDevice;
        
        private void OnErrorsChanged(object sender, EventArgs e)
        {
            // The null check skips raising the event when nothing has subscribed.
            if (ErrorsChanged != null)
                ErrorsChanged(sender, e);
        }

        private void OnParameterHighlighted(object sender, ParameterHighlightEventArgs e)
        {
            if (ParameterHighlighted != null)
                ParameterHighlighted(sender, e);
        }

        public void HighlightErrorParameter(ParameterGroupType groupType)
        {
            // Errors is rebuilt on each access, and the first entry of the given type wins;
            // because the device-level entry is added first, asking for Core picks it over any
            // group typed Core.
            var highlightParam = Errors.FirstOrDefault(x => x.ErrorType == groupType)?.Parameter;
            if (highlightParam != null)
            {
                ServiceContext.TriggerParameterHighlighted(new ParameterHighlightEventArgs { Parameter = highlightParam });
            }
        }

        public void SetCoreBoardError()
        {
            var connectedDevice = this.GetConnectedDevice();
            if (connectedDevice != null)
            {
                // First throws if no parameter has this name, and the cast throws if that
                // parameter is not a StringParameter. The value toggles: null becomes the message,
                // and any other value becomes null.
                var coreBoardError = (StringParameter)connectedDevice.Parameters.First(x => x.Name == "Fehlermeldungen");
                if (coreBoardError.Value == null) //error
                    coreBoardError.Value = "Ein Fehler ist aufgetreten.";
                else
                    coreBoardError.Value = null; //reset

                ServiceContext.TriggerErrorsChanged();
            }
        }

        public List<ErrorModel> Errors
        {
            get
            {
                var errors = new List<ErrorModel>();
                var connectedDevice = this.GetConnectedDevice();
                if (connectedDevice != null)
                {
                    // The device-level error parameter is looked up by Id. A null or zero value
                    // means no error; for example, a value of 3 yields an entry whose description
                    // is "3".
                    var coreBoardError = connectedDevice.Parameters.FirstOrDefault(x => x.Id == ElbeLix.EvalKit.Common.Utils.Enums.ParameterNameLists.CommonParameterIds.Error);

                    if (coreBoardError != null)
                    {
                        // Throws InvalidCastException if the error parameter is not a
                        // NumericParameter; the same holds for the group parameters below.
                        var errorValue = ((NumericParameter)coreBoardError).Value;
                        if (errorValue != null && errorValue != 0)
                            errors.Add(new ErrorModel { Parameter = coreBoardError, ErrorDescription = errorValue.ToString(), ErrorType = ParameterGroupType.Core });
                    }

                    // Only active top-level groups are checked; their subgroups are not searched
                    // for errors.
                    foreach (var group in connectedDevice.ParameterGroups.Where(x => x.IsActive))
                    {
                        var iparam = group.Parameters.FirstOrDefault(x => x.Id == ElbeLix.EvalKit.Common.Utils.Enums.ParameterNameLists.CommonParameterIds.Error);
                        if (iparam != null)
                        {
                            var errorValue = ((NumericParameter)iparam).Value;
                            if (errorValue != null && errorValue != 0)
                                errors.Add(new ErrorModel { Parameter = iparam, ErrorDescription = errorValue.ToString(), ErrorType = group.ParameterGroupType });
                        }
                    }
                }

                return errors;
            }
        }

        public IEvalKitDevice GetConnectedDevice()
        {
            return CurrentDevice;
        }

        /// <summary>
        /// Flattens one level only, placing each group before its direct subgroups. For example, A
        /// with subgroups B and C, where C has subgroup D, gives [A, B, C], and D is left out.
        /// </summary>
        public List<ParameterGroup> FlattenParameterGroups(List<ParameterGroup> parameterGroups)
        {
            var groupsList = new List<ParameterGroup>();

            foreach (var group in parameterGroups)
            {
                groupsList.Add(group);

                if (group.ParameterSubGroups != null)
                    groupsList.AddRange(group.ParameterSubGroups);
            }

            return groupsList;
        }

        public void RenameParameterGroup(ParameterGroup parameterGroup, string newName)
        {
            if (ServiceContext.ConnectedDevice != null)
            {
                // A null group stands for the device itself, so the new name goes to the device's
                // DisplayName.
                if (parameterGroup == null)
                    ServiceContext.ConnectedDevice.DisplayName = newName;
                else
                    parameterGroup.CustomName = newName;

                // Both the device rename and the group rename mark the session as unsaved before
                // notifying listeners.
                ServiceContext.HasUnsavedChanges = true;
                ServiceContext.TriggerChannelRenamed();
            }
        }

        public List<ParameterGroup> GetAllParameterGroups()
        {
            if (ServiceContext.ConnectedDevice != null)
            {
                return FlattenParameterGroups(ServiceContext.ConnectedDevice.ParameterGroups);
            }

            //empty
            return new List<ParameterGroup>();
        }

        public double GetLowFreq(string channel)
        {
            // The channel string is matched against group Ids in the one-level flattened list. A
            // missing group, a missing parameter or a null value each return 1.
            var parameterGroup = GetAllParameterGroups().FirstOrDefault(x => x.Id == channel);
            var param = parameterGroup?.Parameters.FirstOrDefault(x => x.Id == ChannelParameterIds.LowerCutoffFrequency);
            double? value = ((ElbeLix.EvalKit.Serial.Data.Parameters.NumericParameter)param)?.Value;

            return value ?? 1;
        }

        public double GetHighFreq(string channel)
        {
            var parameterGroup = GetAllParameterGroups().FirstOrDefault(x => x.Id == channel);
            var param = parameterGroup?.Parameters.FirstOrDefault(x => x.Id == ChannelParameterIds.UpperCutoffFrequency);
            double? value = ((ElbeLix.EvalKit.Serial.Data.Parameters.NumericParameter)param)?.Value;

            return value ?? 1;
        }

        public FilterType? GetFilterType(string channel)
        {
            var parameterGroup = GetAllParameterGroups().FirstOrDefault(x => x.Id == channel);
            var param = parameterGroup?.Parameters.FirstOrDefault(x => x.Id == ChannelParameterIds.FilterType);
            // A non-null value is truncated to int and cast to FilterType; for example, 2.0
            // becomes 2. A value with no matching enum member is still returned as that number.
            double? value = ((ElbeLix.EvalKit.Serial.Data.Parameters.NumericDropdownParameter)param)?.Value;

            if (value == null)
                return null;
            else
                return (FilterType?)(int)value.Value;
        }

        public string GetParameterGroupName(ParameterGroup parameterGroup)
        {
            if (ServiceContext.ConnectedDevice != null)
            {
                if (parameterGroup == null)
                    return ServiceContext.ConnectedDevice.DisplayName;
                else
                    return parameterGroup.CustomName;
            }

            // Returns an empty string when no device is connected. A group's CustomName is
            // returned as is, even if it is null.
            return "";
        }

        public void ChangeDummyDetectorType(int channelCount, DetectorType detectorType, ParameterGroup parameterGroup)
        {
            if (this.CurrentDevice != null)
            {
                // The device manager changes the detector first, and channel calculations are
                // added afterwards. Nothing happens when no device is connected.
                _evalKitDeviceManager.ChangeDummyDetectorType(channelCount, detectorType, parameterGroup, this.CurrentDevice);
                _deviceConnectionService.AddChannelCalculations();
            }
        }

        public string GetEmitterVoltage()
        {
            // Takes the first active Emitter group in the flattened list. Returns null if there is
            // no such group or it lacks the SuppliedVoltage parameter.
            var emitterParameterGroup = GetAllParameterGroups().FirstOrDefault(x => x.ParameterGroupType == ElbeLix.EvalKit.Common.Utils.Enums.ParameterGroupType.Emitter && x.IsActive);
            var param = emitterParameterGroup?.Parameters.FirstOrDefault(x => x.Id == CommonParameterIds.SuppliedVoltage);

            return ((NumericParameter)param)?.StringValue;
        }

        public List<ElbeLix.EvalKit.Serial.Data.Parameters.IBaseParameter> GetAllParametersForCsvSave()
        {
            var allParameters = new List<ElbeLix.EvalKit.Serial.Data.Parameters.IBaseParameter>();

            if (this.ServiceContext.ConnectedDevice != null)
            {
                // Device-level parameters come first, followed by each top-level group's
                // parameters gathered through the recursive overload. Unlike
                // FlattenParameterGroups, that overload descends to every depth.
                allParameters.AddRange(ServiceContext.ConnectedDevice.Parameters.Where(x => x.SaveToCsvFile));

                foreach (var theGroup in ServiceContext.ConnectedDevice.ParameterGroups)
                {
                    allParameters.AddRange(GetAllParametersForCsvSave(theGroup));
                }

            }

            return allParameters;
        }

        public List<ElbeLix.EvalKit.Serial.Data.Parameters.IBaseParameter> GetAllParametersForCsvSave(ParameterGroup parameterGroup)
        {
            var allParameters = new List<ElbeLix.EvalKit.Serial.Data.Parameters.IBaseParameter>();
            // Depth-first: a group's own flagged parameters come before those of its subgroups.
            // The group argument must not be null.
            allParameters.AddRange(parameterGroup.Parameters.Where(x => x.SaveToCsvFile));

            if (parameterGroup.ParameterSubGroups != null)
            {
                foreach (var theGroup in parameterGroup.ParameterSubGroups)
                {
                    allParameters.AddRange(GetAllParametersForCsvSave(theGroup));
                }
            }

            return allParameters;
        }

        public void TriggerConnectionChanged()
        {
            // Lets callers fire the context's connection-changed notification without holding the
            // context.
            ServiceContext.TriggerConnectionChanged();
        }
    }
}
