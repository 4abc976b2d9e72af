/*
 * Holds the state side of the oscilloscope service and the evaluation of captured samples, working
 * largely on the shared ServiceContext. The constructor subscribes to ServiceContext events; most
 * handlers re-raise them as this service's own events, and a lost connection stops the capture.
 * Four settings models keep per-oscilloscope settings and formula results, and changing a formula
 * through SetOsciSettingsModel clears its results and recalculates them. CalculateExtraValuesAsync
 * takes the samples of the last chopper period from GetDataForNPeriods and writes peak-to-peak and
 * RMS for four channels onto the newest sample. StartAutoRange drives each active detector channel
 * through an auto-range sequence on background threads, tracked in
 * ServiceContext.AutoRangesRunning, and ClippingOccurs classifies raw values against two fixed
 * thresholds.
 */
using ElbeLix.EvalKit.Business.Services.Device.Interfaces;
using ElbeLix.EvalKit.Business.Services.Device.Models;
using ElbeLix.EvalKit.Business.Services.ProjectSettings.Models;
using ElbeLix.EvalKit.Common.Utils.Enums;
using ElbeLix.EvalKit.Serial.Data;
using ElbeLix.EvalKit.Serial.Data.Parameters;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.VisualStudio.Threading;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LanriRen.WindowsDesktop.App.Localization;
using static ElbeLix.EvalKit.Common.Utils.Enums.ParameterNameLists;

namespace ElbeLix.EvalKit.Business.Services.Device
{
    public partial class OscilloscopeService : ServiceBase, IOscilloscopeService
    {
        #region Properties

        private IDeviceService _deviceService;

        /// <summary>
        /// Number format settings
        /// </summary>
        private System.Globalization.NumberFormatInfo _numberFormatInfo = new System.Globalization.NumberFormatInfo();

        /// <summary>
        /// Localization service
        /// </summary>
        private readonly LanriRen.WindowsDesktop.App.Localization.ILocalizationService _localizationService;
        private readonly ICalculationValuesService _calculationValuesService;
        private readonly ICsvService _csvService;
        private bool _hasPTC;
        private bool _useAutomaticMode = true;
        /// <summary>
        /// Interval in microseconds for manual mode; 100000 us gives 10 samples per second through
        /// ValuesPerSec.
        /// </summary>
        private int _pollRate = 100000;
        /// <summary>
        /// Per-channel interval for automatic mode; PollRate multiplies it by _channelCount, so
        /// more channels mean a longer interval.
        /// </summary>
        private int _autoModePollRate = 1000;
        private byte _autoModeLength = 10;
        private object _lockObj = new();

        /// <summary>
        /// Poll rate depending on automatic mode or manual mode(us)
        /// </summary>
        public double PollRate
        {
            get
            {
                // Example: with _channelCount at 4, automatic mode gives 1000 * 4 = 4000 us;
                // manual mode ignores the channel count.
                return _useAutomaticMode
                         ? _autoModePollRate * _channelCount
                         : _pollRate;
            }
        }



        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="args">Base arguments</param>
        /// <param name="deviceService">Device service</param>
        /// <param name="csvService">Csv service</param>
        /// <param name="localizationService">Localization service</param>
        /// <param name="calculationValuesService">Calculation values service</param>
        public OscilloscopeService(
            ServiceBase.Args args,
            IDeviceService deviceService,
            ICsvService csvService,
            ILocalizationService localizationService,
            ICalculationValuesService calculationValuesService)
            : base(args)
        {
            _deviceService = deviceService;

            ServiceContext.OsciChanged -= OnOsciChanged;
            ServiceContext.ChannelRenamed -= OnChannelRenamed;
            ServiceContext.PollRateChanged -= OnPollRateChanged;
            ServiceContext.ConnectionLost -= OnConnectionLost;
            ServiceContext.AutoRangeRunning -= OnConnectionLost;

            ServiceContext.OsciChanged += OnOsciChanged;
            ServiceContext.ChannelRenamed += OnChannelRenamed;
            ServiceContext.PollRateChanged += OnPollRateChanged;
            ServiceContext.ConnectionLost += OnConnectionLost;
            ServiceContext.AutoRangeRunning += OnAutoRangeRunning;

            // Pins the decimal separator to a dot so numbers formatted or parsed with
            // _numberFormatInfo do not follow a culture that uses a comma.
            _numberFormatInfo.NumberDecimalSeparator = ".";
            _localizationService = localizationService;
            _calculationValuesService = calculationValuesService;
            _csvService = csvService;
        }

        /// <summary>
        /// Forwards the context's notification with the original sender, so listeners of this
        /// service need not subscribe to ServiceContext themselves.
        /// </summary>
        private void OnAutoRangeRunning(object sender, EventArgs e)
        {
            if (AutoRangeRunning != null)
            {
                AutoRangeRunning.Invoke(sender, e);
            }
        }

        /// <summary>
        /// An event handler, hence async void: the raiser does not wait, so the event returns
        /// before StopOsciDataAsync has finished.
        /// </summary>
        private async void OnConnectionLost(object sender, EventArgs e)
        {
            await StopOsciDataAsync();
        }

        /// <summary>
        /// Channel name changed outside cards.
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">Event args</param>
        private void OnChannelRenamed(object sender, EventArgs e)
        {
            if (ChannelRenamed != null)
            {
                ChannelRenamed.Invoke(sender, e);
            }
        }

        /// <summary>
        /// Passes the given sender on unchanged and supplies fresh empty EventArgs.
        /// </summary>
        private void OnAutoModeStopped(object sender)
        {
            if (AutoModeStopped != null)
            {
                AutoModeStopped.Invoke(sender, new EventArgs());
            }
        }

        /// <summary>
        /// Polling rate changed.
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="pollRateChangedEventArgs">Event args</param>
        private void OnPollRateChanged(object sender, Models.PollRateChangedEventArgs pollRateChangedEventArgs)
        {
            if (PollRateChanged != null)
            {
                PollRateChanged.Invoke(sender, pollRateChangedEventArgs);
            }
        }

        #region Events

        /// <summary>
        /// Oscilloscope settings changed event (usually own app form)
        /// </summary>
        public event EventHandler OsciChanged;

        /// <summary>
        /// One or more channels have been renamed.
        /// </summary>
        public event EventHandler ChannelRenamed;

        /// <summary>
        /// Auto measurement has been stopped.
        /// </summary>
        public event EventHandler AutoModeStopped;

        /// <summary>
        /// An auto range is running.
        /// </summary>
        public event EventHandler AutoRangeRunning;

        /// <summary>
        /// Polling rate change event.
        /// </summary>
        public event EventHandler<Models.PollRateChangedEventArgs> PollRateChanged;
        #endregion

        /// <summary>
        /// Backed by fields of the partial class; a setter swaps the whole model, while
        /// SetOsciSettingsModel edits the stored model in place.
        /// </summary>
        public OscilloscopeSettingsModel Osci1DataModel { get => _osci1DataModel; set => _osci1DataModel = value; }
        public OscilloscopeSettingsModel Osci2DataModel { get => _osci2DataModel; set => _osci2DataModel = value; }
        public OscilloscopeSettingsModel Osci3DataModel { get => _osci3DataModel; set => _osci3DataModel = value; }
        public OscilloscopeSettingsModel Osci4DataModel { get => _osci4DataModel; set => _osci4DataModel = value; }

        /// <summary>
        /// These read ServiceContext on each access rather than caching anything here.
        /// </summary>
        public bool OsciIsRunning => ServiceContext.OsciIsRunning;
        public bool DataIsPresent => ServiceContext.OsciData.Any();
        public bool IsAutoRecorderEnabled => ServiceContext.Settings.AutoRecorder;

        /// <summary>
        /// Counts errors less than one second older than the newest error, the newest included.
        /// Example: newest at 10.0 s; one at 9.2 s counts since 10.2 is later than 10.0, one at 8.9
        /// s does not since 9.9 is not.
        /// </summary>
        public int ErrorsPerSecond => ServiceContext.OsciErrors.Count(x => ServiceContext.OsciErrors.Last()?.Timestamp < x.Timestamp.AddSeconds(1));
        public int AutoRangesRunning => ServiceContext.AutoRangesRunning.Count;
        public int ValueCount => ServiceContext.OsciData.Count;
        /// <summary>
        /// Calculates all Formula values.
        /// </summary>
        private void CalculateAndAddFormulaValues(int index)
        {
            // While isCaluclating is set no formula gets a value for this index; otherwise every
            // non-empty formula of the four models gets one GetValue result appended, and an empty
            // formula adds nothing.
            if (!isCaluclating)
            {
                if (!string.IsNullOrEmpty(Osci1DataModel.Formula1))
                {
                    Osci1DataModel.Formula1Values.Add(GetValue(Osci1DataModel.Formula1, index, true));
                }
                if (!string.IsNullOrEmpty(Osci1DataModel.Formula2))
                {
                    Osci1DataModel.Formula2Values.Add(GetValue(Osci1DataModel.Formula2, index, true));
                }

                if (!string.IsNullOrEmpty(Osci2DataModel.Formula1))
                {
                    Osci2DataModel.Formula1Values.Add(GetValue(Osci2DataModel.Formula1, index, true));
                }
                if (!string.IsNullOrEmpty(Osci2DataModel.Formula2))
                {
                    Osci2DataModel.Formula2Values.Add(GetValue(Osci2DataModel.Formula2, index, true));
                }

                if (!string.IsNullOrEmpty(Osci3DataModel.Formula1))
                {
                    Osci3DataModel.Formula1Values.Add(GetValue(Osci3DataModel.Formula1, index, true));
                }
                if (!string.IsNullOrEmpty(Osci3DataModel.Formula2))
                {
                    Osci3DataModel.Formula2Values.Add(GetValue(Osci3DataModel.Formula2, index, true));
                }

                if (!string.IsNullOrEmpty(Osci4DataModel.Formula1))
                {
                    Osci4DataModel.Formula1Values.Add(GetValue(Osci4DataModel.Formula1, index, true));
                }
                if (!string.IsNullOrEmpty(Osci4DataModel.Formula2))
                {
                    Osci4DataModel.Formula2Values.Add(GetValue(Osci4DataModel.Formula2, index, true));
                }
            }
        }

        /// <summary>
        /// osciNo selects which stored model receives the values; for any other number the new
        /// instance created below takes them and is not kept, yet OsciChanged is still raised.
        /// </summary>
        public void SetOsciSettingsModel(OscilloscopeSettingsModel model, int osciNo)
        {
            OscilloscopeSettingsModel dataModel = new OscilloscopeSettingsModel();
            if (osciNo == 1)
            {
                dataModel = Osci1DataModel;
            }
            else if (osciNo == 2)
            {
                dataModel = Osci2DataModel;
            }
            else if (osciNo == 3)
            {
                dataModel = Osci3DataModel;
            }
            else if (osciNo == 4)
            {
                dataModel = Osci4DataModel;
            }

            // A changed formula gets an empty result list before CalculateAllFormulaData runs, so
            // recalculation starts from nothing; resubmitting identical text keeps the existing
            // values.
            if (dataModel.Formula1 != model.Formula1)
            {
                dataModel.Formula1 = model.Formula1;
                dataModel.Formula1Values = new ObservableCollection<double>();
                CalculateAllFormulaData();
            }

            // If both formulas changed, recalculation runs a second time here, after Formula2 has
            // been replaced too.
            if (dataModel.Formula2 != model.Formula2)
            {
                dataModel.Formula2 = model.Formula2;
                dataModel.Formula2Values = new ObservableCollection<double>();
                CalculateAllFormulaData();
            }

            // The remaining settings are copied on every call, whether or not they differ.
            dataModel.Channel1Offset = model.Channel1Offset;
            dataModel.Channel2Offset = model.Channel2Offset;
            dataModel.SelectedChannel1 = model.SelectedChannel1;
            dataModel.SelectedChannel2 = model.SelectedChannel2;
            dataModel.ValueScale = model.ValueScale;
            dataModel.ValueCount = model.ValueCount;
            dataModel.TimeVisible = model.TimeVisible;
            dataModel.TriggerLevel = model.TriggerLevel;
            dataModel.TriggerPosition = model.TriggerPosition;
            dataModel.UseTrigger = model.UseTrigger;

            // Goes through the same method that forwards ServiceContext.OsciChanged, so local
            // edits and context changes reach the same listeners.
            OnOsciChanged(this, new EventArgs());
        }

        private void OnOsciChanged(object sender, EventArgs e)
        {
            if (OsciChanged != null)
            {
                OsciChanged.Invoke(sender, e);
            }
        }

        /// <summary>
        /// Samples per second for the current interval, floored: 100000 us gives 10, 4000 us gives
        /// 250, and an interval above 1000000 us gives 0, which GetDataForNPeriods replaces with 1.
        /// </summary>
        private int ValuesPerSec => (int)Math.Floor(1000000.0 / PollRate);

        /// <summary>
        /// Returns the trailing samples lying within numberOfPeriods chopper periods of the newest
        /// sample, or an empty list when no active emitter group has a ChopperFrequency parameter
        /// or there is no data.
        /// </summary>
        private List<Models.OsciDataModel> GetDataForNPeriods(int numberOfPeriods = 1)
        {
            var hw = ServiceContext.ConnectedDevice;
            var detectorGroup = hw?.GetAllParameterGroups().FirstOrDefault(x => x.ParameterGroupType == ParameterGroupType.Detector && x.IsActive);
            var chopperFrequency = hw?.GetAllParameterGroups().FirstOrDefault(x => x.ParameterGroupType == ParameterGroupType.Emitter && x.IsActive)?.Parameters.FirstOrDefault(x => x.Id == EmitterParameterIds.ChopperFrequency);
            // The explicit cast throws InvalidCastException if the match is another parameter
            // type; a null match stays null and yields the empty result below.
            NumericParameter chopperFrequencyParameter = (NumericParameter)chopperFrequency;
            if (chopperFrequencyParameter == null || ServiceContext.OsciData == null || !ServiceContext.OsciData.Any())
            {
                return new();
            }

            var lastItem = ServiceContext.OsciData.Last();
            double period = 1.0 / Math.Max(chopperFrequencyParameter.Value ?? 1, 1); // a chopper at 0 Hz has no period: 1 Hz, as for no value

            int valuesPreSec = ValuesPerSec == 0 ? 1 : ValuesPerSec;
            int time2Check = (int)(valuesPreSec / (chopperFrequencyParameter.Value ?? 1) * numberOfPeriods);
            time2Check = (time2Check > 6) ? (time2Check -7) : time2Check;
            time2Check = 1;
            var startIndex = 0;
            double timeToCheck = period * numberOfPeriods;

            // Walks back from the newest sample down to index 1 and stops at the first sample at
            // least timeToCheck older than the newest; the window begins just after it. Example:
            // chopper 2 Hz, period 0.5 s, samples every 0.1 s, newest at 10.0 s: 9.9 to 9.6 are
            // skipped, 9.5 plus 0.5 is not later than 10.0, so the window starts at 9.6 and holds
            // five samples. If no sample is old enough, startIndex stays 0 and all data is
            // returned.
            for (int i = ServiceContext.OsciData.Count - time2Check; i > 0; i--)
            {
                if (ServiceContext.OsciData[i].Timestamp.AddSeconds(timeToCheck) > lastItem.Timestamp)
                    continue;

                startIndex = i + 1;
                break;
            }

            // Taking Count minus startIndex from the end yields the samples from startIndex onward
            // in stored order.
            return ServiceContext.OsciData.TakeLast(ServiceContext.OsciData.Count - startIndex).ToList();
        }

        /// <summary>
        /// Results are stored on the newest sample of the window, not returned; nothing happens
        /// without a connected device or when the window is empty.
        /// </summary>
        private async Task CalculateExtraValuesAsync()
        {
            var hw = ServiceContext.ConnectedDevice;
            if (hw != null)
            {
                var items = GetDataForNPeriods(numberOfPeriods: 1);
                if (items.Count == 0)
                    return;

                var lastItem = items.Last();

                // The eight calculations run in parallel on pool threads; they only read items,
                // and each writes a different property of lastItem.
                var ptpCh1 = Task.Run(() => CalculatePeakToPeakFor(items, lastItem, Channels.Channel1));
                var ptpCh2 = Task.Run(() => CalculatePeakToPeakFor(items, lastItem, Channels.Channel2));
                var ptpCh3 = Task.Run(() => CalculatePeakToPeakFor(items, lastItem, Channels.Channel3));
                var ptpCh4 = Task.Run(() => CalculatePeakToPeakFor(items, lastItem, Channels.Channel4));

                var rmsCh1 = Task.Run(() => CalculateRMSFor(items, lastItem, Channels.Channel1));
                var rmsCh2 = Task.Run(() => CalculateRMSFor(items, lastItem, Channels.Channel2));
                var rmsCh3 = Task.Run(() => CalculateRMSFor(items, lastItem, Channels.Channel3));
                var rmsCh4 = Task.Run(() => CalculateRMSFor(items, lastItem, Channels.Channel4));

                await Task.WhenAll(ptpCh1, ptpCh2, ptpCh3, ptpCh4, rmsCh1, rmsCh2, rmsCh3, rmsCh4);
            }
        }

        /// <summary>
        /// The peak-to-peak value returned by CalculateCrudePtP is discarded here; callers see it
        /// only through the property set on item.
        /// </summary>
        private void CalculatePeakToPeakFor(
            List<Models.OsciDataModel> valueModels,
            Models.OsciDataModel item,
            Channels channel)
        {

            var values = GetValuesFromChannelType(valueModels, channel);
            CalculateCrudePtP(values, item, channel);
        }



        /// <summary>
        /// Calculates the Peak to Peak value for the current channel using the current datas min value and max value.
        /// </summary>
        /// <param name="values"></param>
        /// <param name="item"></param>
        /// <param name="channel"></param>
        /// <returns></returns>
        private double CalculateCrudePtP(List<double> values, Models.OsciDataModel item, Channels channel)
        {
            // Starting at opposite extremes lets the first value replace both. Example: 1.2, 3.5,
            // 0.7 give max 3.5, min 0.7, peak-to-peak 2.8. An empty list leaves both untouched and
            // yields negative infinity; CalculateExtraValuesAsync returns before calling with an
            // empty window.
            double min = double.MaxValue;
            double max = double.MinValue;

            for (int i = 0; i < values.Count; i++)
            {
                if (values[i] < min)
                    min = values[i];

                if (values[i] > max)
                    max = values[i];
            }

            double ptpValue = max - min;
            // A channel outside these four cases stores nothing, but the value is still returned.
            switch (channel)
            {
                case Channels.Channel1:
                    item.Channel1PtPValue = ptpValue;
                    break;
                case Channels.Channel2:
                    item.Channel2PtPValue = ptpValue;
                    break;
                case Channels.Channel3:
                    item.Channel3PtPValue = ptpValue;
                    break;
                case Channels.Channel4:
                    item.Channel4PtPValue = ptpValue;
                    break;
            }

            return ptpValue;
        }

        /// <summary>
        /// Computes the square root of the mean square minus the squared mean, the population
        /// standard deviation: RMS of the signal with its mean removed, so a constant offset adds
        /// nothing. Example: 1 and 3 give mean 2, mean square 5, 5 - 4 = 1, RMS 1. An empty list
        /// leaves both sums at 0 and stores 0.
        /// </summary>
        private void CalculateRMSFor(
            List<Models.OsciDataModel> valueModels,
            Models.OsciDataModel item,
            Channels channel)

        {
            var values = GetValuesFromChannelType(valueModels, channel);

            double mean = 0;
            double sqrMean = 0;
            for (int i = 0; i < values.Count; i++)
            {
                // Each term is weighted by 1/Count as it is added, so both sums are already means
                // when the loop ends.
                mean += (1.0 / values.Count) * values[i];
                sqrMean += (1.0 / values.Count) * Math.Pow(values[i], 2);
            }

            double mean_sqr = Math.Pow(mean, 2);
            var rmsValue = Math.Sqrt(Math.Max(0, sqrMean - mean_sqr)); // a constant signal can round to slightly below 0

            switch (channel)
            {
                case Channels.Channel1:
                    item.Channel1RMSValue = rmsValue;
                    break;

                case Channels.Channel2:
                    item.Channel2RMSValue = rmsValue;
                    break;

                case Channels.Channel3:
                    item.Channel3RMSValue = rmsValue;
                    break;

                case Channels.Channel4:
                    item.Channel4RMSValue = rmsValue;
                    break;
            }

        }

        /// <summary>
        /// Projects the chosen channel's value from each sample, keeping sample order; a channel
        /// outside the four cases yields an empty list.
        /// </summary>
        private List<double> GetValuesFromChannelType(List<Models.OsciDataModel> valueModels, Channels channel)
        {
            List<double> values = new();
            switch (channel)
            {
                case Channels.Channel1:
                values = valueModels.Select(x => x.Channel1Value).ToList();
                break;
                case Channels.Channel2:
                values = valueModels.Select(x => x.Channel2Value).ToList();
                break;
                case Channels.Channel3:
                values = valueModels.Select(x => x.Channel3Value).ToList();
                break;
                case Channels.Channel4:
                values = valueModels.Select(x => x.Channel4Value).ToList();
                break;
            }

            return values;
        }

        /// <summary>
        /// Returns at once, with the per-channel work on a background task; nothing happens without
        /// a connected device, an active detector group and channel subgroups. Without a chopper
        /// frequency every channel is registered and removed again without a step.
        /// </summary>
        public void StartAutoRange()
        {
            var hw = ServiceContext.ConnectedDevice;
            if (hw != null)
            {
                var analysisGroup = hw.GetAllParameterGroups().FirstOrDefault(x => x.ParameterGroupType == ParameterGroupType.Detector && x.IsActive);
                var channels = analysisGroup?.ParameterSubGroups?.Where(x => x.ParameterGroupType == ParameterGroupType.Channel).ToList();
                var detectorGroup = hw.GetAllParameterGroups().FirstOrDefault(x => x.ParameterGroupType == ParameterGroupType.Detector && x.IsActive);
                if (detectorGroup != null && channels != null)
                {
                    var chopperFrequency = hw.GetAllParameterGroups().FirstOrDefault(x => x.ParameterGroupType == ParameterGroupType.Emitter && x.IsActive)?.Parameters.FirstOrDefault(x => x.Id == EmitterParameterIds.ChopperFrequency);
                    NumericParameter chopperFrequencyParameter = (NumericParameter)chopperFrequency;

                    // Channels are handled one after another on this task, but each started step
                    // runs on its own thread and is not awaited, so several channels can be
                    // auto-ranging at once, staggered by the sleeps.
                    _ = Task.Run(() =>
                    {
                        foreach (var channel in channels)
                        {
                            //Let the hardware breath in between the channels.
                            Thread.Sleep(10);
                            // Each run is keyed by a fresh GUID in the concurrent
                            // AutoRangesRunning map, whose size AutoRangesRunning reports; TryAdd
                            // fails only for a key already present, and then it retries after 1
                            // ms.
                            var autoRangeId = Guid.NewGuid().ToString();
                            while (!ServiceContext.AutoRangesRunning.TryAdd(autoRangeId, true))
                            {
                                Thread.Sleep(1);
                            }

                            // Gain and offset are matched by an Id ending in gain or offset,
                            // compared in lower case; if either is missing the channel takes the
                            // else branch.
                            var gainParameter = (NumericParameter)channel.Parameters.FirstOrDefault(x => x.Id?.ToLower()?.EndsWith("gain") ?? false);
                            var offsetParameter = (NumericParameter)channel.Parameters.FirstOrDefault(x => x.Id?.ToLower()?.EndsWith("offset") ?? false);

                            if (gainParameter != null && offsetParameter != null && chopperFrequencyParameter != null)
                            {
                                // Both start at their maximum, with 30 ms pauses between writes,
                                // before NextAutoRangeStep continues from that state with the
                                // channel id and this run's key.
                                gainParameter.Value = gainParameter.Max;
                                Thread.Sleep(30);
                                offsetParameter.Value = offsetParameter.Max;
                                Thread.Sleep(30);
                                _ = Task.Factory.StartNew(() =>
                                {
                                    NextAutoRangeStep(10, channel.Id, gainParameter, offsetParameter, chopperFrequencyParameter, AutoRangeChange.Unchanged, autoRangeId);
                                }, TaskCreationOptions.LongRunning); // on its own thread: a step sleeps 200 ms + a period, which on a pool thread starves the pool that reads the values it waits for
                            }
                            else
                            {
                                // Unregisters at once when no step is started, so a skipped
                                // channel does not stay counted in AutoRangesRunning.
                                ServiceContext.AutoRangesRunning.TryRemove(autoRangeId, out _);
                            }
                        }

                    });
                }
            }


        }

        public ClippingType ClippingOccurs(string channelName)
        {
            // Raw values for one period come from GetChannelRawValuesForOnePeriod and are
            // classified by the overload below.
            var rawValues = GetChannelRawValuesForOnePeriod(channelName);
            return ClippingOccurs(rawValues);
        }

        public ClippingType ClippingOccurs(List<double> rawValues)
        {
            // The combined case is checked first because a set crossing both thresholds would
            // otherwise be reported as Upper; comparisons are strict, so a value equal to a
            // threshold is not clipping. Example: 4000 and 100 give Both, 100 and 2000 give Lower,
            // an empty list gives None.
            if (rawValues.Any(x => x > 3890.25))
            {
                if (rawValues.Any(x => x < 204.75))
                {
                    return ClippingType.Both;
                }
            }

            if (rawValues.Any(x => x > 3890.25))
            {
                return ClippingType.Upper;
            }

            if (rawValues.Any(x => x < 204.75))
            {
                return ClippingType.Lower;
            }

            return ClippingType.None;
        }
    }
}
