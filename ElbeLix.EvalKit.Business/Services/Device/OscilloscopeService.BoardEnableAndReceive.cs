using ElbeLix.EvalKit.Business.Services.Device.Interfaces;
using ElbeLix.EvalKit.Business.Services.Device.Models;
using ElbeLix.EvalKit.Common.Utils.Enums;
using ElbeLix.EvalKit.Serial.Data;
using ElbeLix.EvalKit.Serial.Data.Parameters;
using ElbeLix.EvalKit.Serial.Telegrams;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ElbeLix.EvalKit.Serial.Core;

namespace ElbeLix.EvalKit.Business.Services.Device
{
    public partial class OscilloscopeService : ServiceBase, IOscilloscopeService
    {
        /// <summary>
        /// Returns without writing if the device is not communicative, the group or parameter is
        /// not found, or the parameter has no CombinedAddress.
        /// </summary>
        public async Task EnableInterfaceAsync(bool enable, byte enableValue, ParameterGroupType parameterGroupType, string enableParameterId)
        {
            if (!(ServiceContext.ConnectedDevice?.IsCommunicative ?? false))
                return;

            var parameterGroup = _deviceService.GetAllParameterGroups()
                .FirstOrDefault(x => x.ParameterGroupType == parameterGroupType && x.IsActive);

            if (parameterGroup == null && parameterGroupType != ParameterGroupType.Core)
                return;

            IBaseParameter? enableParameter = parameterGroup?.Parameters
                .FirstOrDefault(x => x.Id == enableParameterId);

            // For Core, the device-level parameter list replaces any group result, so the lookup
            // works even when no active Core group exists.
            if (parameterGroupType == ParameterGroupType.Core)
                enableParameter = ServiceContext.ConnectedDevice.Parameters.FirstOrDefault(x => x.Id == enableParameterId);            

            if (enableParameter == null)
                return;

            // Writes a single byte: enableValue when enabling, 0 when disabling.
            if (enableParameter.CombinedAddress != null)
                await ServiceContext.ConnectedDevice.Telegram.ExecuteAsync(new WriteDataTelegram(enableParameter.CombinedAddress, new byte[] { enable ? enableValue : (byte)0 }, 1));
        }

        public async Task ReceiveDataAsync()
        {
            if (ServiceContext.ConnectedDevice is null || ServiceContext.ConnectedDevice.Socket is null)
                return;

            // The cast throws InvalidCastException if the socket is not an EvalKitSocket.
            EvalKitMessageProcessor messageProcessor = new EvalKitMessageProcessor((EvalKitSocket)ServiceContext.ConnectedDevice.Socket);
            // The smallest byte at index 3 across all start frames, or 0 when there are none; for
            // example, frames with 5 and 7 there give 5, so the last argument below becomes 4 + 5
            // + 2 = 11.
            int chars = messageProcessor.AutoModeStartFrames.Count != 0 ? messageProcessor.AutoModeStartFrames.Min(x => x[3]) : 0;
            using CancellationTokenSource cancellation = new CancellationTokenSource(5000);
            List<List<byte>> response = messageProcessor.ReadEventData(cancellation.Token, 4 + chars + 2); // 4 bytes command string + string + 1 byte state + 1 byte checksum

            List<ParameterGroup> groups = ServiceContext.ConnectedDevice.GetAllParameterGroups();
            ParameterGroup? emitterParameterGroup = groups.FirstOrDefault(x => x.ParameterGroupType == ParameterGroupType.Emitter && x.IsActive);

            ParameterGroup? detectorParameterGroup = ServiceContext.ConnectedDevice.GetAllParameterGroups().FirstOrDefault(x => x.ParameterGroupType == ParameterGroupType.Detector && x.IsActive);
            IBaseParameter? emitterCurrentParameter = emitterParameterGroup?.Parameters.FirstOrDefault(x => x.Id == ParameterNameLists.EmitterParameterIds.I);
            // These are direct casts, so a found parameter that is not a NumericParameter throws
            // here.
            NumericParameter? emitterCurrentValueParameter = (NumericParameter?)emitterCurrentParameter;
            IBaseParameter? emitterVoltageParameter = emitterParameterGroup?.Parameters.FirstOrDefault(x => x.Id == ParameterNameLists.EmitterParameterIds.U);
            NumericParameter? emitterVoltageValueParameter = (NumericParameter?)emitterVoltageParameter;
            double uRefAdc = GetUrefADC(detectorParameterGroup);

            List<OsciDataModel> osciData = new List<OsciDataModel>();
            List<OsciDataModel> osciErrors = new List<OsciDataModel>();

            foreach (List<byte> data in response)
            {
                // Frames are keyed by their first four bytes as hyphen-separated hex text from
                // BitConverter; frames with unknown headers are skipped.
                if (!_autoModeMessages.ContainsKey(BitConverter.ToString(data.Take(4).ToArray())))
                    continue;

                AutoModeMessageType type = _autoModeMessages[BitConverter.ToString(data.Take(4).ToArray())];

                switch (type)
                {
                    case AutoModeMessageType.Measurement:
                        double maxU = GetMaxValueFromPeriod(AutoModeMessageType.U);
                        double maxI = GetMaxValueFromPeriod(AutoModeMessageType.I);
                        AddDetectorData(data, uRefAdc, osciData, emitterVoltageValueParameter?.Value ?? 0, emitterCurrentValueParameter?.Value ?? 0, maxU, maxI);
                        break;
                    case AutoModeMessageType.U:
                        SetParameterValue(data, 4, 4, emitterVoltageValueParameter, true);
                        break;
                    case AutoModeMessageType.I:
                        SetParameterValue(data, 4, 4, emitterCurrentValueParameter, true);
                        break;
                    case AutoModeMessageType.Error:
                        AddError(data, osciErrors);
                        break;
                }
            }

            if (ServiceContext.OsciData.Count != 0)
            {
                DateTime preTimestamp = ServiceContext.OsciData.Last().Timestamp;
                TimeSpan timeDiff = DateTime.Now - preTimestamp;
                for (int i = 0; i < osciData.Count; i++)
                {
                    // Spreads the new samples evenly up to now: if the last stored sample is at
                    // 10.0 s and now is 10.3 s, three new samples get 10.1, 10.2 and 10.3 s.
                    osciData[i].Timestamp = preTimestamp + (timeDiff / osciData.Count * (i + 1));
                    ServiceContext.OsciData.Add(osciData[i]);
                    await CalculateExtraValuesAsync();

                    // Each sample is added before the calculations run, so Count - 1 indexes that
                    // sample.
                    CalculateAndAddFormulaValues(ServiceContext.OsciData.Count - 1);
                }
            }
            else if (osciData.Count > 0)
            {
                // With no earlier sample there is no start time, so only the last new sample is
                // kept, stamped now, and no extra or formula values are computed for it.
                osciData.Last().Timestamp = DateTime.Now;
                ServiceContext.OsciData.Add(osciData.Last());
            }
                

            // Called once per read, after the frame loop, with the active emitter group, which may
            // be null.
            SetPowerParameters(emitterParameterGroup);

            // Errors are timestamped and started the same way as samples.
            if (ServiceContext.OsciErrors.Count != 0)
            {
                DateTime preTimestamp = ServiceContext.OsciErrors.Last().Timestamp;
                TimeSpan timeDiff = DateTime.Now - preTimestamp;
                for (int i = 0; i < osciErrors.Count; i++)
                {
                    osciErrors[i].Timestamp = preTimestamp + (timeDiff / osciErrors.Count * (i + 1));
                    ServiceContext.OsciErrors.Add(osciErrors[i]);
                }
            }
            else if (osciErrors.Count > 0)
            {
                osciErrors.Last().Timestamp = DateTime.Now;
                ServiceContext.OsciErrors.Add(osciErrors.Last());
            }
        }
    }
}
