/*
 * Tunes a channel's gain and offset by sampling it until its raw values stop clipping, maps
 * channel ids to series of oscilloscope samples, lists the channel ids a detector offers, and
 * pumps received bytes while the oscilloscope runs. NextAutoRangeStep reads one period through
 * GetChannelRawValuesForOnePeriod, which takes _lockObj, and calls itself until no change is
 * needed. It then removes its id from ServiceContext.AutoRangesRunning and raises
 * TriggerAutoRangeRunning. The ids built by AvailableChannels are the keys GetValuesForChannel
 * switches on, so the two must change together.
 */
using ElbeLix.EvalKit.Business.Services.Device.Interfaces;
using ElbeLix.EvalKit.Business.Services.Device.Models;
using ElbeLix.EvalKit.Common.Utils.Enums;
using ElbeLix.EvalKit.Serial.Core;
using ElbeLix.EvalKit.Serial.Data;
using ElbeLix.EvalKit.Serial.Data.Parameters;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace ElbeLix.EvalKit.Business.Services.Device
{
    public partial class OscilloscopeService : ServiceBase, IOscilloscopeService
    {
        /// <summary>
        /// Blocks the calling thread for the whole search. Worked case: stepSize 8, last change
        /// OffsetIncreased, and the new sample clips at the top only, giving OffsetDecreased; that
        /// reverses direction, so stepSize becomes 4 and the offset drops by 4.
        /// </summary>
        public void NextAutoRangeStep(int stepSize, string channelName, NumericParameter gainParameter, NumericParameter offsetParameter, NumericParameter chopperFrequency, AutoRangeChange lastChange, string autoRangeId)
        {
            Thread.Sleep(200);
            var rawValues = new List<double>();

            // For 50 Hz the wait is 20 ms; for 3 Hz the ceiling of 333.3 gives 334 ms; any value
            // below 1 Hz is raised to 1 Hz, so 1000 ms.
            Thread.Sleep((int)Math.Ceiling(1.0 / Math.Max(chopperFrequency.Value ?? 1, 1) * 1000)); // a chopper at 0 Hz has no period: 1 Hz, as for no value
            rawValues = GetChannelRawValuesForOnePeriod(channelName);

            var change = AutoRangeChange.Unchanged;
            var clippingType = ClippingOccurs(rawValues);

            // Clipping on both sides means the signal is too large for any offset, so gain is
            // lowered; clipping on one side shifts the offset away from that side; no clipping
            // leaves the change Unchanged.
            if (clippingType == ClippingType.Both)
            {
                change = AutoRangeChange.GainDecreased;
            }
            else if (clippingType == ClippingType.Upper)
            {
                change = AutoRangeChange.OffsetDecreased;
            }
            else if (clippingType == ClippingType.Lower)
            {
                change = AutoRangeChange.OffsetIncreased;
            }

            // A reversal of offset direction between two steps means the step overshot, so the
            // step is narrowed instead of bouncing between the same two offsets.
            if (lastChange == AutoRangeChange.OffsetDecreased && change == AutoRangeChange.OffsetIncreased ||
                change == AutoRangeChange.OffsetDecreased && lastChange == AutoRangeChange.OffsetIncreased)
            {
                // Integer halving: 5 becomes 2, then 1; at 1 the step can't shrink, so gain is
                // lowered by 1 instead of moving the offset.
                if (stepSize > 1)
                {
                    stepSize /= 2;
                }
                else
                {
                    change = AutoRangeChange.GainDecreased;
                }
            }

            switch (change)
            {
                case AutoRangeChange.GainDecreased:
                    // Value is a nullable number, so if it is null the lifted arithmetic leaves it
                    // null.
                    gainParameter.Value -= stepSize;
                    break;
                case AutoRangeChange.GainIncreased:
                    gainParameter.Value += stepSize;
                    break;
                case AutoRangeChange.OffsetDecreased:
                    offsetParameter.Value -= stepSize;
                    break;
                case AutoRangeChange.OffsetIncreased:
                    offsetParameter.Value += stepSize;
                    break;
            }

            // The new change is passed on as lastChange along with the possibly halved stepSize,
            // so the next call can detect a reversal; the calls repeat until a sample shows no
            // clipping.
            if (change != AutoRangeChange.Unchanged)
            {
                NextAutoRangeStep(stepSize, channelName, gainParameter, offsetParameter, chopperFrequency, change, autoRangeId);
                return;
            }

            // Retries every millisecond until removal succeeds, so TriggerAutoRangeRunning fires
            // only after this id's entry is gone.
            while (!ServiceContext.AutoRangesRunning.TryRemove(autoRangeId, out _))
            {
                Thread.Sleep(1);
            }
            ServiceContext.TriggerAutoRangeRunning();
        }

        /// <summary>
        /// Picks the column by the first eight characters, so "channel3ptp" or "channel3rms" both
        /// yield channel 3 raw values. Data for one period is fetched under the lock before the id
        /// is checked; a null id, an id shorter than eight characters or an unmatched prefix gives
        /// an empty list.
        /// </summary>
        private List<double> GetChannelRawValuesForOnePeriod(string channel)
        {
            lock (_lockObj)
            {
                var dataModels = GetDataForNPeriods(1);
                if (channel == null || channel.Length < 8)
                {
                    return new List<double>();
                }
                switch (channel.Substring(0, 8))
                {
                    case "channel1":
                        return dataModels.Select(x => x.Channel1RawValue).ToList();
                    case "channel2":
                        return dataModels.Select(x => x.Channel2RawValue).ToList();
                    case "channel3":
                        return dataModels.Select(x => x.Channel3RawValue).ToList();
                    case "channel4":
                        return dataModels.Select(x => x.Channel4RawValue).ToList();
                }
                return new List<double>();
            }
        }

        /// <summary>
        /// Matches the whole id exactly, unlike GetChannelRawValuesForOnePeriod. The first skip
        /// entries of OsciData are dropped before selecting. Filter type and cut-off frequencies
        /// are read for the id before the switch, even for cases that don't use them; "ptc" is
        /// returned unfiltered, "Formula" goes to GetFormulaData, and any other id, including the
        /// empty placeholder id, gives an empty collection.
        /// </summary>
        public ObservableCollection<double> GetValuesForChannel(string channel, int osciNo, int formulaNo, int skip)
        {
            var lowFreq = _deviceService.GetLowFreq(channel);
            var highFreq = _deviceService.GetHighFreq(channel);
            var filterType = _deviceService.GetFilterType(channel);
            switch (channel)
            {
                case "channel1":
                    return GetChannelData(ServiceContext.OsciData.Skip(skip).Select(x => x.Channel1Value).ToList(), filterType, lowFreq, highFreq);
                case "channel2":
                    return GetChannelData(ServiceContext.OsciData.Skip(skip).Select(x => x.Channel2Value).ToList(), filterType, lowFreq, highFreq);
                case "channel3":
                    return GetChannelData(ServiceContext.OsciData.Skip(skip).Select(x => x.Channel3Value).ToList(), filterType, lowFreq, highFreq);
                case "channel4":
                    return GetChannelData(ServiceContext.OsciData.Skip(skip).Select(x => x.Channel4Value).ToList(), filterType, lowFreq, highFreq);
                case "channel1rms":
                    return GetChannelData(ServiceContext.OsciData.Skip(skip).Select(x => x.Channel1RMSValue).ToList(), filterType, lowFreq, highFreq);
                case "channel2rms":
                    return GetChannelData(ServiceContext.OsciData.Skip(skip).Select(x => x.Channel2RMSValue).ToList(), filterType, lowFreq, highFreq);
                case "channel3rms":
                    return GetChannelData(ServiceContext.OsciData.Skip(skip).Select(x => x.Channel3RMSValue).ToList(), filterType, lowFreq, highFreq);
                case "channel4rms":
                    return GetChannelData(ServiceContext.OsciData.Skip(skip).Select(x => x.Channel4RMSValue).ToList(), filterType, lowFreq, highFreq);
                case "channel1ptp":
                    return GetChannelData(ServiceContext.OsciData.Skip(skip).Select(x => x.Channel1PtPValue).ToList(), filterType, lowFreq, highFreq);
                case "channel2ptp":
                    return GetChannelData(ServiceContext.OsciData.Skip(skip).Select(x => x.Channel2PtPValue).ToList(), filterType, lowFreq, highFreq);
                case "channel3ptp":
                    return GetChannelData(ServiceContext.OsciData.Skip(skip).Select(x => x.Channel3PtPValue).ToList(), filterType, lowFreq, highFreq);
                case "channel4ptp":
                    return GetChannelData(ServiceContext.OsciData.Skip(skip).Select(x => x.Channel4PtPValue).ToList(), filterType, lowFreq, highFreq);
                case "i":
                    return GetChannelData(ServiceContext.OsciData.Skip(skip).Select(x => x.IValue).ToList(), filterType, lowFreq, highFreq);
                case "p":
                    return GetChannelData(ServiceContext.OsciData.Skip(skip).Select(x => x.PValue).ToList(), filterType, lowFreq, highFreq);
                case "u":
                    return GetChannelData(ServiceContext.OsciData.Skip(skip).Select(x => x.UValue).ToList(), filterType, lowFreq, highFreq);
                case "r":
                    return GetChannelData(ServiceContext.OsciData.Skip(skip).Select(x => x.RValue).ToList(), filterType, lowFreq, highFreq);
                case "ptc":
                    {
                        return new ObservableCollection<double>(ServiceContext.OsciData.Skip(skip).Select(x => x.PtcValue).ToList());
                    }
                case "Formula":
                    {
                        return GetFormulaData(osciNo, formulaNo, skip);
                    }
                default:
                    return new ObservableCollection<double>();
            }
        }

        /// <summary>
        /// Uses the first Detector group and its Channel and PTC subgroups; if any link in that
        /// chain is null the result is empty. Order: a "-" placeholder with an empty Id, the plain
        /// subgroups, their RMS and P2P forms, then U, I, P, R and Formula. With two subgroups that
        /// is 1 + 2 + 2 + 2 + 5 = 12 entries.
        /// </summary>
        public List<ChannelModel> AvailableChannels()
        {
            var parameterGroups = _deviceService.GetAllParameterGroups()?.FirstOrDefault(x => x.ParameterGroupType == ParameterGroupType.Detector)?.ParameterSubGroups?.Where(x =>
                x.ParameterGroupType == ParameterGroupType.Channel || x.ParameterGroupType == ParameterGroupType.PTC).ToList();
            if (parameterGroups == null)
            {
                return new List<ChannelModel>();
            }
            // Prepend returns a sequence, so the second ToList is needed to get a List for the
            // AddRange calls below.
            var availableChannels = parameterGroups
                .Select(x => new ChannelModel { Id = x.Id, Name = x.Name, Unit = "V" }).ToList()
                .Prepend(new ChannelModel { Id = "", Name = "-" }).ToList();
            // PTC subgroups get RMS and P2P entries too, all with unit V; the suffixed ids match
            // GetValuesForChannel cases only when a subgroup id is "channel1" to "channel4".
            availableChannels.AddRange(parameterGroups.Select(x => new ChannelModel { Id = $"{x.Id}rms", Name = $"{x.Name} RMS", Unit = "V" }));
            availableChannels.AddRange(parameterGroups.Select(x => new ChannelModel { Id = $"{x.Id}ptp", Name = $"{x.Name} P2P", Unit = "V" }));
            availableChannels.Add(new ChannelModel { Id = "u", Name = "U", Unit = "V" });
            availableChannels.Add(new ChannelModel { Id = "i", Name = "I", Unit = "A" });
            availableChannels.Add(new ChannelModel { Id = "p", Name = "P", Unit = "W" });
            availableChannels.Add(new ChannelModel { Id = "r", Name = "R", Unit = "Ω" });
            availableChannels.Add(new ChannelModel { Id = "Formula", Name = "Formula" });
            return availableChannels;
        }

        /// <summary>
        /// Returns at once when no device socket exists; the socket is cast to EvalKitSocket, which
        /// throws if it is another type. Each awaited call's exception is swallowed so the loop
        /// goes on, and OsciIsRunning is checked only between calls, so the loop ends after the
        /// current call finishes.
        /// </summary>
        private async Task ReadBytesAsync()
        {
            if (ServiceContext.ConnectedDevice?.Socket == null)
            {
                return;
            }
            var messageProcessor = new EvalKitMessageProcessor((EvalKitSocket)ServiceContext.ConnectedDevice.Socket);
            while (ServiceContext.OsciIsRunning)
            {
                try
                {
                    await messageProcessor.HandleReceivedByteAsync();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// The raw bytes become hyphen-separated hex pairs, e.g. 0x01, 0xAB gives "01-AB". One
        /// empty OsciParameterValueModel is added per entry of _osciParameters, so the error entry
        /// has as many parameter values as a normal entry would.
        /// </summary>
        private void AddError(List<byte> data, List<OsciDataModel> newEntries)
        {
            newEntries.Add(new OsciDataModel
            {
                IsError = true,
                ErrorMessage = BitConverter.ToString(data.ToArray()),
                OsciParameterValueModels = _osciParameters.Select(x => new OsciParameterValueModel()).ToList()
            });
        }
    }
}
