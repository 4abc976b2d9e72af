/*
 * Acquires oscilloscope samples from the connected device in one of two modes. In automatic mode,
 * StartOsciDataAsync enables auto mode, runs ReadBytesAsync off a new thread, and uses a 16 ms
 * timer that calls ReceiveDataAsync and raises the change notification; otherwise a PollRate timer
 * reads four channel registers per tick and appends one OsciDataModel. Auto-mode frames become
 * samples in AddDetectorData, which scales 12-bit ADC words by the reference from GetUrefADC and
 * stamps each sample with current parameter values. ServiceContext holds the shared state:
 * OsciData, OsciIsRunning and the last high U and I. Stop turns auto mode off and clears listening
 * before switching the interfaces off.
 */
using ElbeLix.EvalKit.Business.Services.Device.Interfaces;
using ElbeLix.EvalKit.Business.Services.Device.Models;
using ElbeLix.EvalKit.Business.Services.ProjectSettings.Models;
using ElbeLix.EvalKit.Common.Utils;
using ElbeLix.EvalKit.Common.Utils.Enums;
using ElbeLix.EvalKit.Common.Utils.Utilities;
using ElbeLix.EvalKit.Serial.Core;
using ElbeLix.EvalKit.Serial.Data;
using ElbeLix.EvalKit.Serial.Data.Parameters;
using ElbeLix.EvalKit.Serial.Telegrams;
using Microsoft.VisualStudio.Threading;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using LanriRen.Serial.Telegrams;

namespace ElbeLix.EvalKit.Business.Services.Device
{
    public partial class OscilloscopeService : ServiceBase, IOscilloscopeService
    {
        #region General Osci

        #region private Methods

        private void SetPowerParameters(ParameterGroup emitter)
        {
            double voltage = GetNewestFilteredValue(AutoModeMessageType.U, emitter);
            double current = GetNewestFilteredValue(AutoModeMessageType.I, emitter);
            // An explicit cast yields null for a missing entry but throws InvalidCastException if
            // the entry with this Id is not a NumericParameter.
            var iHigh = (NumericParameter)emitter?.Parameters.FirstOrDefault(x => x.Id == ParameterNameLists.EmitterParameterIds.IHigh);
            var uHigh = (NumericParameter)emitter?.Parameters.FirstOrDefault(x => x.Id == ParameterNameLists.EmitterParameterIds.UHigh);
            var pHigh = (NumericParameter)emitter?.Parameters.FirstOrDefault(x => x.Id == ParameterNameLists.EmitterParameterIds.PHigh);
            var rHigh = (NumericParameter)emitter?.Parameters.FirstOrDefault(x => x.Id == ParameterNameLists.EmitterParameterIds.RHigh);
            if (iHigh != null)
            {
                iHigh.Value = current;
            }
            if (uHigh != null)
            {
                uHigh.Value = voltage;
            }
            if (pHigh != null)
            {
                pHigh.Value = voltage * current;
            }
            if (rHigh != null)
            {
                // A zero current is replaced by 1, so resistance then equals the voltage instead
                // of dividing by zero.
                rHigh.Value = voltage / (current != 0 ? current : 1);
            }
        }

        private double GetMaxValueFromPeriod(AutoModeMessageType type)
        {
            var dataForOnePeriod = GetDataForNPeriods(1);
            if (type == AutoModeMessageType.U)
            {
                return dataForOnePeriod.Select(x => x.UValue).DefaultIfEmpty(0).Max();
            }
            if (type == AutoModeMessageType.I)
            {
                return dataForOnePeriod.Select(x => x.IValue).DefaultIfEmpty(0).Max();
            }
            return 0;
        }

        /// <summary>
        /// Averages the held high values (UHigh or IHigh, not the raw U or I) over a number of
        /// periods derived from the chopper frequency. It returns 0 when the emitter has no chopper
        /// frequency, when OsciData is null or empty, when the type is neither U nor I, or when the
        /// selected data is empty.
        /// </summary>
        private double GetNewestFilteredValue(AutoModeMessageType type, ParameterGroup emitter)
        {
            var chopperFrequency = (NumericParameter)emitter?.Parameters.FirstOrDefault(x => x.Id == ParameterNameLists.EmitterParameterIds.ChopperFrequency);
            if (chopperFrequency == null || ServiceContext.OsciData == null || ServiceContext.OsciData.Count == 0)
            {
                return 0;
            }
            // The period count is the chopper frequency rounded up, and a null value counts as 1.
            // For example, 2.3 gives 3 periods.
            var dataForAveragePeriods = GetDataForNPeriods((int)Math.Ceiling(chopperFrequency.Value.GetValueOrDefault(1)));
            var values = new List<double>();
            if (type == AutoModeMessageType.U)
            {
                values = dataForAveragePeriods.Select(x => x.UHigh).ToList();
            }
            else if (type == AutoModeMessageType.I)
            {
                values = dataForAveragePeriods.Select(x => x.IHigh).ToList();
            }
            return values.Count != 0 ? values.Average() : 0;
        }

        #endregion private Methods

        #region Auto Mode

        /// <summary>
        /// Decodes bytes skipItems to skipItems+takeItems-1 of a frame into the parameter. The byte
        /// right after that slice is the checksum, so the frame must hold skipItems+takeItems+1
        /// bytes, otherwise nothing happens. The checksum covers bytes 1 through
        /// skipItems+takeItems-1, leaving out byte 0. For example, skip 4 and take 2 checks bytes 1
        /// to 5 against byte 6 and needs at least 7 bytes. A failed check leaves the parameter
        /// unchanged.
        /// </summary>
        private void SetParameterValue(List<byte> dataEntry, int skipItems, int takeItems, IBaseParameter parameter, bool checkChecksum)
        {
            if (parameter == null || skipItems + takeItems + 1 > dataEntry.Count)
            {
                return;
            }
            if (!checkChecksum || Checksum.Check(dataEntry.Skip(1).Take(skipItems + takeItems - 1).ToArray(), dataEntry[skipItems + takeItems]))
            {
                parameter.SetValueFromBytes(dataEntry.Skip(skipItems).Take(takeItems).ToArray());
            }
        }

        /// <summary>
        /// Turns one auto-mode frame into a sample appended to newEntries. Shorter frames are
        /// dropped silently. The payload starts after a 4-byte header and holds two-byte words:
        /// channels at payload offsets 0, 2, 4 and 6, then the PTC word at offset
        /// messageLenWithoutPTC. Channel 3 is read only when that length exceeds 5 and channel 4
        /// only when it exceeds 7; otherwise they are 0. For example, _autoModeLength 10 with PTC
        /// gives 8, so all four channels are read and PTC is at offset 8.
        /// </summary>
        private void AddDetectorData(List<byte> dataEntry, double urefADC, List<OsciDataModel> newEntries, double u, double i, double maxU, double maxI)
        {
            // A usable frame needs 4 header bytes, _autoModeLength payload bytes and 2 further
            // bytes.
            if (dataEntry.Count < 4 + _autoModeLength + 2)
            {
                return;
            }
            var data = dataEntry.Skip(4).ToList();
            var messageLenWithoutPTC = _autoModeLength - (_hasPTC ? 2 : 0);
            var channel1 = GetValueFromByteArray(data.Take(2).ToArray());
            var channel2 = GetValueFromByteArray(data.Skip(2).Take(2).ToArray());
            var channel3 = messageLenWithoutPTC > 5 ? GetValueFromByteArray(data.Skip(4).Take(2).ToArray()) : 0;
            var channel4 = messageLenWithoutPTC > 7 ? GetValueFromByteArray(data.Skip(6).Take(2).ToArray()) : 0;
            var ptcValue = _hasPTC ? GetValueFromByteArray(data.Skip(messageLenWithoutPTC).Take(2).ToArray()) : 0;
            var convertedPTCValue = ptcValue / 100;
            // Only a current above 0.01 refreshes the held high U and I. Samples from the low
            // phase, such as i = 0.005, therefore keep the previous high values, and this sample's
            // UHigh, IHigh and RValue come from those held values.
            if (i > 0.01)
            {
                ServiceContext.LastHighI = i;
                ServiceContext.LastHighU = u;
            }
            // Each raw channel word is scaled by urefADC / 4095. With 3.3 V, a raw 4095 gives 3.3
            // and a raw 2048 gives about 1.65.
            var osciDataEntry = new OsciDataModel
            {
                #region Convert Channel values to respective parameter
                //Convert Adc Values to respective Voltage/Current values
                Channel1Value = urefADC / (Math.Pow(2, 12) - 1) * channel1,
                Channel2Value = urefADC / (Math.Pow(2, 12) - 1) * channel2,
                Channel3Value = urefADC / (Math.Pow(2, 12) - 1) * channel3,
                Channel4Value = urefADC / (Math.Pow(2, 12) - 1) * channel4,
                Channel1RawValue = channel1,
                Channel2RawValue = channel2,
                Channel3RawValue = channel3,
                Channel4RawValue = channel4,
                #endregion Convert Channel values to respective parameter
                UHigh = ServiceContext.LastHighU,
                IHigh = ServiceContext.LastHighI,
                UValue = u,
                IValue = i,
                PValue = u * i,
                RValue = ServiceContext.LastHighU / (ServiceContext.LastHighI != 0 ? ServiceContext.LastHighI : 1),
                PtcValue = convertedPTCValue
            };
            // Every sample records the current value of each parameter collected when acquisition
            // started. Dropdown parameters store their display string, and a null Id is stored as
            // an empty string.
            foreach (var osciParameter in _osciParameters)
            {
                object val;
                if (osciParameter is NumericDropdownParameter)
                {
                    val = ((NumericDropdownParameter)osciParameter).GetStringValue();
                }
                else
                {
                    val = osciParameter.GetValue();
                }
                osciDataEntry.OsciParameterValueModels.Add(new OsciParameterValueModel { Id = osciParameter.Id ?? "", Value = val });
            }
            newEntries.Add(osciDataEntry);
        }
        /// <summary>
        /// Finds the ADC reference voltage for the connected detector type, falling back to 3.3
        /// when the device id is absent, the detector type is unknown or no calculation values are
        /// stored. A null detector reaches the default. A non-null detector without a DeviceId
        /// parameter makes First throw InvalidOperationException.
        /// </summary>
        private double GetUrefADC(ParameterGroup detector)
        {
            var deviceId = detector?.Parameters.First(x => x.Id == ParameterNameLists.CommonParameterIds.DeviceId);
            double urefADC = 3.3;
            if (deviceId != null)
            {
                var type = DetectorTypeTools.GetByDeviceID(deviceId.GetBytesFromValue());
                if (type != null)
                {
                    var calcValues = _calculationValuesService.LoadCalculationValues((DetectorType)type);
                    if (calcValues != null)
                    {
                        urefADC = calcValues.URefADC;
                    }
                }
            }
            return urefADC;
        }
        #endregion

        /// <summary>
        /// Does nothing if the poll timer is enabled or auto mode is flagged as running. Otherwise
        /// it takes the parameter list for each sample, enables the emitter, its
        /// alternating-current mode and the detector, and clears old data before either mode
        /// starts.
        /// </summary>
        public async Task StartOsciDataAsync()
        {
            if (!_osciTimer.Enabled && !ServiceContext.OsciIsRunning)
            {
                _osciParameters = _deviceService.GetAllParametersForCsvSave();
                await EnableInterfaceAsync(true, 129, ParameterGroupType.Emitter, ParameterNameLists.EmitterParameterIds.Enable);
                await EnableInterfaceAsync(true, 1, ParameterGroupType.Emitter, ParameterNameLists.EmitterParameterIds.AlternatingCurrentMode);
                await EnableInterfaceAsync(true, 1, ParameterGroupType.Detector, ParameterNameLists.DetectorParameterIds.Enable);
                ClearOsciData();
                if (_useAutomaticMode)
                {
                    await EnableAutoModeAsync();
                    // The running flag is set before the read thread starts. StopOsciDataAsync
                    // checks this flag to recognise a running auto mode, because in that mode the
                    // poll timer stays disabled.
                    ServiceContext.OsciIsRunning = true;
                    // Task.Run queues ReadBytesAsync to the thread pool, and the new thread ends
                    // right after queuing it. Forget drops the returned task, so errors in the
                    // read loop are not observed here.
                    var readThread = new Thread(() => { Task.Run(() => ReadBytesAsync()).Forget(); })
                    {
                        Priority = ThreadPriority.AboveNormal
                    };
                    readThread.Start();
                    _osciUpdateTimer.Interval = 16; //60Hz
                    // StopOsciDataAsync detaches this same handler, so each start and stop pair
                    // leaves no handler attached.
                    _osciUpdateTimer.Elapsed += OsciUpdateElapsed;
                    _osciUpdateTimer.Start();
                }
                else
                {
                    _osciTimer.Interval = PollRate;
                    _osciTimer.Elapsed += OsciDataElapsed;
                    _osciTimer.Start();
                }
            }
        }
        /// <summary>
        /// Stops whichever mode is active. In auto mode the device is told to stop sending first,
        /// then the start frames and buffer are cleared, the handler is removed and the flag is
        /// reset. Afterwards the emitter, its alternating-current mode and the detector are
        /// disabled. OnAutoModeStopped is raised even when nothing was running.
        /// </summary>
        public async Task StopOsciDataAsync()
        {
            if (_osciTimer.Enabled || ServiceContext.OsciIsRunning)
            {
                if (_useAutomaticMode)
                {
                    await DisableAutoModeAsync();
                    await DisableListeningToAutoModeAsync();
                    _osciUpdateTimer.Elapsed -= OsciUpdateElapsed;
                    ServiceContext.OsciIsRunning = false;
                    _osciUpdateTimer.Stop();
                }
                else
                {
                    _osciTimer.Elapsed -= OsciDataElapsed;
                    _osciTimer.Stop();
                }
                await EnableInterfaceAsync(false, 129, ParameterGroupType.Emitter, ParameterNameLists.EmitterParameterIds.Enable);
                await EnableInterfaceAsync(false, 1, ParameterGroupType.Emitter, ParameterNameLists.EmitterParameterIds.AlternatingCurrentMode);
                await EnableInterfaceAsync(false, 1, ParameterGroupType.Detector, ParameterNameLists.DetectorParameterIds.Enable);
            }
            OnAutoModeStopped(this);
        }

        /// <summary>
        /// Writes 0x00 to the auto-mode enable address. Every exception is swallowed, and the write
        /// is repeated at once, with no delay, until it succeeds.
        /// </summary>
        protected async Task DisableAutoModeAsync()
        {
            if (ServiceContext.ConnectedDevice != null)
            {
                var telegramService = ServiceContext.ConnectedDevice.Telegram;
                byte[] autoModeEnableAddress = new byte[] { 0x00, 0x2b };
                bool success = false;
                do
                {
                    try
                    {
                        _ = await telegramService.ExecuteAsync<byte[]>(new WriteDataTelegram(autoModeEnableAddress, new byte[] { 0x00 }, 0x01));
                        success = true;
                    }
                    catch (Exception)
                    {

                    }
                } while (!success && (ServiceContext.ConnectedDevice?.IsCommunicative ?? false)); // retried while connected: a lost connection leaves the offline device
            }
        }
        /// <summary>
        /// Wraps the device socket in a new message processor, gives it an empty list of auto-mode
        /// start frames and clears its buffer, ignoring any error from the clear. The cast throws
        /// if the socket is not an EvalKitSocket.
        /// </summary>
        protected async Task DisableListeningToAutoModeAsync()
        {
            if (ServiceContext.ConnectedDevice != null && ServiceContext.ConnectedDevice.Socket != null)
            {
                var evalKitMessageProcessor = new EvalKitMessageProcessor((EvalKitSocket)ServiceContext.ConnectedDevice.Socket);
                evalKitMessageProcessor.SetAutoModeStartFrames(new List<byte[]>());
                try
                {
                    await evalKitMessageProcessor.ClearBufferAsync();
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// The tick hands the read to the thread pool without waiting, so the next tick fires on
        /// schedule whether or not the previous read has finished.
        /// </summary>
        private void OsciDataElapsed(object sender, ElapsedEventArgs e)
        {
            Task.Run(async () =>
            {
                await GetAllOsciDataAsync();
            }).Forget();
        }
        /// <summary>
        /// The timer is stopped while a batch is received and restarted afterwards, so ticks of
        /// this handler never overlap even when a batch takes longer than 16 ms. The change
        /// notification is skipped while isCaluclating is set.
        /// </summary>
        private async void OsciUpdateElapsed(object sender, ElapsedEventArgs e)
        {
            _osciUpdateTimer.Stop();
            await ReceiveDataAsync();
            if (!isCaluclating)
            {
                ServiceContext.TriggerOsciChanged();
            }
            _osciUpdateTimer.Start();
        }

        /// <summary>
        /// Polls one sample per call. It needs a connected device and an oscilloscope parameter
        /// group, otherwise it returns without adding data. The four reads run one after another
        /// and the timestamp is taken after the last one. Values are stored unscaled, unlike
        /// auto-mode samples. Formulas are computed for the new last index before listeners are
        /// notified.
        /// </summary>
        private async Task GetAllOsciDataAsync()
        {
            if (ServiceContext.ConnectedDevice != null)
            {
                iterator++;
                var parameterGroups = _deviceService.GetAllParameterGroups();

                var address = parameterGroups.FirstOrDefault(x => x.ParameterGroupType == ParameterGroupType.Oscilloscope)?.Address;
                if (address == null)
                {
                    return;
                }
                // Channel registers share the high byte of the group address, and their low bytes
                // run from 0xc2 to 0xc8 in steps of two.
                var channel1Address = new byte[] { address[0], 0xc2 };
                var channel2Address = new byte[] { address[0], 0xc4 };
                var channel3Address = new byte[] { address[0], 0xc6 };
                var channel4Address = new byte[] { address[0], 0xc8 };

                var telegramService = ServiceContext.ConnectedDevice.Telegram;
                var result1 = await telegramService.ExecuteAsync<byte[]>(new ReadDataTelegram(channel1Address, new byte[] { 0x02 }, 0x02));
                var result2 = await telegramService.ExecuteAsync<byte[]>(new ReadDataTelegram(channel2Address, new byte[] { 0x02 }, 0x02));
                var result3 = await telegramService.ExecuteAsync<byte[]>(new ReadDataTelegram(channel3Address, new byte[] { 0x02 }, 0x02));
                var result4 = await telegramService.ExecuteAsync<byte[]>(new ReadDataTelegram(channel4Address, new byte[] { 0x02 }, 0x02));
                var timestamp = DateTime.Now;

                var channel1Value = GetValueFromByteArray(result1);
                var channel2Value = GetValueFromByteArray(result2);
                var channel3Value = GetValueFromByteArray(result3);
                var channel4Value = GetValueFromByteArray(result4);
                var osciDataEntry = new OsciDataModel
                {
                    Channel1Value = channel1Value,
                    Channel2Value = channel2Value,
                    Channel3Value = channel3Value,
                    Channel4Value = channel4Value,
                    Timestamp = timestamp,
                };
                ServiceContext.OsciData.Add(osciDataEntry);
                CalculateAndAddFormulaValues(ServiceContext.OsciData.Count - 1);
                ServiceContext.TriggerOsciChanged();
            }
        }
        #endregion
        #region Filter

        /// <summary>
        /// Applies the selected biquad filter with a sample rate of 1000000 / PollRate; for
        /// example, PollRate 500 gives 2000. Lowpass uses freq1 and highpass uses freq2, while
        /// bandpass and bandstop use both. A null or other filter type returns the data unfiltered
        /// in a new collection.
        /// </summary>
        private ObservableCollection<double> GetChannelData(List<double> channelData, FilterType? filterType, double freq1, double freq2)
        {
            BiQuadFilter? filter = null;
            if (filterType == FilterType.Lowpass)
            {
                filter = BiQuadFilter.GetLowpassFilter(freq1, (1000000 / PollRate));
            }
            else if (filterType == FilterType.Highpass)
            {
                filter = BiQuadFilter.GetHighpassFilter(freq2, (1000000 / PollRate));
            }
            else if (filterType == FilterType.Bandpass)
            {
                filter = BiQuadFilter.GetBandpassFilter(freq1, freq2, (1000000 / PollRate));
            }
            else if (filterType == FilterType.Bandstop)
            {
                filter = BiQuadFilter.GetBandstopFilter(freq1, freq2, (1000000 / PollRate));
            }

            if (filter != null)
            {
                return new ObservableCollection<double>(filter.Apply(channelData.ToArray()));
            }
            return new ObservableCollection<double>(channelData);
        }
        #endregion
        #region Formula
        /// <summary>
        /// Runs cheap structural checks before the token regex. Only the counts of brackets are
        /// compared, not their nesting order. An empty string passes every check, because the
        /// pattern's repetition can match zero tokens, so it returns true. A null formula throws.
        /// </summary>
        public bool FormulaIsValid(string formula)
        {
            if (formula.Count(x => x == '(') != formula.Count(x => x == ')'))
            {
                // Invalid, because amount of open brackets is different to closed brackets
                return false;
            }
            if (formula.StartsWith('+') || formula.StartsWith('/') || formula.StartsWith('*'))
            {
                // Invalid formulas, because a plus at start wouldn't make any sense. Minus at start can be a valid case, though
                return false;
            }
            if (formula.EndsWith('+') || formula.EndsWith('-') || formula.EndsWith('/') || formula.EndsWith('*'))
            {
                // Invalid formulas, because an operator at the end wouldn't make any sense
                return false;
            }

            // One token per repetition: a run of digits can be split in one way only, so a long formula is checked at once.
            Regex regex = new Regex(@"^(\(|-*[0-9.]+e{1}[-+]+[0-9.]+|[0-9.]|p|u|r|i|ch1|ch2|ch3|ch4|ch1rms|ch2rms|ch3rms|ch4rms|ch1ptp|ch2ptp|ch3ptp|ch4ptp|ptc|\+(?!\/)(?!\*)(?!\+)(?!\-{2,})|\-(?!\/)(?!\*)(?!\+)(?!\-{2,})|\*(?!\/)(?!\*)(?!\+{2,})(?!\-{2,})|\/(?!\/)(?!\*)(?!\+{2,})(?!\-{2,})|\))*$");

            // Accepted tokens are brackets, single digits or dots, exponent numbers, the names p,
            // u, r, i, ptc and the channel names with optional rms or ptp, and the four operators.
            // An operator may not be followed by / or * or by a run of two or more minus signs,
            // and + and - also may not be followed by +. For example, ch1rms*2 matches, while 2**3
            // fails at the second *.
            return regex.IsMatch(formula);
        }


        /// <summary>
        /// Returns the stored values of formula 1 or 2 for oscilloscope 1 to 4, skipping the first
        /// skip entries. Any other combination of numbers yields an empty collection. The result is
        /// always a new collection, separate from the stored one.
        /// </summary>
        private ObservableCollection<double> GetFormulaData(int osciNo, int formulaNo, int skip)
        {
            IEnumerable<double>? data = null;
            if (osciNo == 1)
            {
                if (formulaNo == 1)
                {
                    data = Osci1DataModel.Formula1Values.Skip(skip);
                }
                else if (formulaNo == 2)
                {
                    data = Osci1DataModel.Formula2Values.Skip(skip);
                }
            }
            else if (osciNo == 2)
            {
                if (formulaNo == 1)
                {
                    data = Osci2DataModel.Formula1Values.Skip(skip);
                }
                else if (formulaNo == 2)
                {
                    data = Osci2DataModel.Formula2Values.Skip(skip);
                }
            }
            else if (osciNo == 3)
            {
                if (formulaNo == 1)
                {
                    data = Osci3DataModel.Formula1Values.Skip(skip);
                }
                else if (formulaNo == 2)
                {
                    data = Osci3DataModel.Formula2Values.Skip(skip);
                }
            }
            else if (osciNo == 4)
            {
                if (formulaNo == 1)
                {
                    data = Osci4DataModel.Formula1Values.Skip(skip);
                }
                else if (formulaNo == 2)
                {
                    data = Osci4DataModel.Formula2Values.Skip(skip);
                }
            }

            if (data == null)
            {
                return new ObservableCollection<double>();
            }

            return new ObservableCollection<double>(data);
        }
        #endregion Formula
    }
}
