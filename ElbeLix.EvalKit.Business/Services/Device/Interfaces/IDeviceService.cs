/*
 * Works on the connected device's parameter groups and errors: lists, flattens and renames groups,
 * reads a channel's filter settings, and collects the parameters for the CSV export. Its two
 * events carry the same names and argument types as those of IServiceContext.
 */
using ElbeLix.EvalKit.Business.Services.Device.Models;
using ElbeLix.EvalKit.Common.Utils.Enums;
using ElbeLix.EvalKit.Serial.Data;
using ElbeLix.EvalKit.Serial.Data.Parameters;
using ElbeLix.EvalKit.Serial.Core;

namespace ElbeLix.EvalKit.Business.Services.Device.Interfaces
{
    public interface IDeviceService
    {
        event EventHandler ErrorsChanged;
        event EventHandler<ParameterHighlightEventArgs> ParameterHighlighted;

        List<ErrorModel> Errors { get; }
        void HighlightErrorParameter(ParameterGroupType groupType);
        void SetCoreBoardError();
        IEvalKitDevice GetConnectedDevice();
        List<ParameterGroup> FlattenParameterGroups(List<ParameterGroup> parameterGroups);
        void RenameParameterGroup(ParameterGroup parameterGroup, string newName);
        List<ParameterGroup> GetAllParameterGroups();
        double GetLowFreq(string channel);
        double GetHighFreq(string channel);
        /// <summary>
        /// May be null, as FilterType has no member for the off value -1 of the filter dropdown.
        /// </summary>
        FilterType? GetFilterType(string channel);
        string GetParameterGroupName(ParameterGroup parameterGroup);
        void ChangeDummyDetectorType(int channelCount, DetectorType detectorType, ParameterGroup parameterGroup);
        string GetEmitterVoltage();
        List<IBaseParameter> GetAllParametersForCsvSave();
        void TriggerConnectionChanged();
    }
}
