/*
 * Drives one oscilloscope pane that shows up to two channels. It reads sample data, RMS and
 * peak-to-peak values, clipping state and channel lists from the oscilloscope service. It thins
 * the samples so that a visible window holds about 2000 points or fewer, and it turns mouse-wheel
 * input into time or amplitude zoom. Service and device events only raise property-change
 * notifications, and the view then re-reads computed properties that query the service again.
 * Settings come in through the project-settings event and go back out as full snapshots keyed by
 * OscilloscopeNo, so that number must be set before settings load or any setting changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElbeLix.EvalKit.Business.Services.Device.Interfaces;
using ElbeLix.EvalKit.Business.Services.Device.Models;
using ElbeLix.EvalKit.Business.Services.ProjectSettings;
using ElbeLix.EvalKit.Business.Services.ProjectSettings.Models;
using ElbeLix.EvalKit.Common.Utils.Enums;
using ElbeLix.EvalKit.Presentation.Areas.App.Localization;
using ElbeLix.EvalKit.Presentation.Areas.App.ViewModels.Dialogs;
using ElbeLix.EvalKit.Serial.Data;
using System.Collections.ObjectModel;
using System.Windows.Input;
using System.Windows.Media;
using LanriRen.WindowsDesktop.App;
using LanriRen.WindowsDesktop.App.Localization;
using LanriRen.WindowsDesktop.App.Navigation;

namespace ElbeLix.EvalKit.Presentation.Areas.App.ViewModels
{
    /// <summary>
    /// Implements IAppObserver without adding members for it. All behaviour runs through the
    /// service event handlers wired in the constructor and through the two commands.
    /// </summary>
    public class OscilloscopeViewModel : ObservableObject, IAppObserver
    {
        private IOscilloscopeService _oscilloscopeService;
        private IDeviceConnectionService _deviceConnectionService;
        private IProjectSettingsService _projectSettingsService;
        private readonly ILocalizationService _localizationService;
        private IDialogNavigator<EnterFormulaDialogViewModel> _dialogNavigationService;

        /// <summary>
        /// Counts OsciChanged events so that the clipping flags are refreshed only on every 100th
        /// event. It is reset to zero at that point.
        /// </summary>
        private int _clippingChecker;

        public IAsyncRelayCommand ChangeFormulaCommand { get; }
        public IRelayCommand<MouseWheelEventArgs> MouseWheelCommand { get; }

        public OscilloscopeViewModel(IOscilloscopeService oscilloscopeService, IDeviceConnectionService deviceConnectionService,
            IProjectSettingsService projectSettingsService, ILocalizationService localizationService,
            IDialogNavigator<EnterFormulaDialogViewModel> dialogNavigationService)
        {
            _oscilloscopeService = oscilloscopeService;
            _deviceConnectionService = deviceConnectionService;
            _projectSettingsService = projectSettingsService;
            _localizationService = localizationService;
            _dialogNavigationService = dialogNavigationService;

            // Start-up defaults: a thinning step of 1, a scale of 1 so the axis top is 5, and 10
            // values per division. ValueCount stays 0 until settings load or a zoom happens, so
            // the first computed time span is zero.
            _channel1Brush = Brushes.Blue;
            _channel2Brush = Brushes.Red;
            _takeEveryNthValue = 1;
            _valueScale = 1;
            _defaultMaxValue = _newMaxValue = 5;
            _valuesPerDiv = 10;

            ChangeFormulaCommand = new AsyncRelayCommand<string?>(OnChangeFormulaAsync);
            MouseWheelCommand = new RelayCommand<MouseWheelEventArgs>(OnMouseWheel);

            // Subscribes to service events that drive every later refresh. Settings loading and
            // poll-rate changes rescale the view state, and channel renames and data events only
            // raise notifications.
            _oscilloscopeService.OsciChanged += OnOsciChanged;
            _oscilloscopeService.PollRateChanged += OnPollRateChanged;
            _oscilloscopeService.ChannelRenamed += OnChannelRenamed;
            _deviceConnectionService.ConnectionChanged += OnConnectionChanged;
            _projectSettingsService.ProjectSettingsLoaded += OnLoadProjectSettings;
        }


        /// <summary>
        /// The brush properties raise no change notification, so a view sees a new brush only if it
        /// re-reads the property on its own.
        /// </summary>
        private Brush _channel1Brush;
        public Brush Channel1Brush
        {
            get { return _channel1Brush; }
            set { _channel1Brush = value; }
        }
        private Brush _channel2Brush;

        public Brush Channel2Brush
        {
            get { return _channel2Brush; }
            set { _channel2Brush = value; }
        }
        public int OscilloscopeNo { get; set; }
        /// <summary>
        /// Decimation step: GetTriggerChannelData keeps every n-th sample. SetTimespan only changes
        /// it, by halving or doubling from 1, so it stays a power of two and never drops below 1.
        /// </summary>
        private int _takeEveryNthValue;
        /// <summary>
        /// Top of the value axis at a ValueScale of 1. The amplitude zoom divides it by
        /// _newMaxValue to get ValueScale.
        /// </summary>
        private readonly decimal _defaultMaxValue;
        /// <summary>
        /// Current top of the value axis as shown to the user. It moves in 0.1, 1 or 10 steps on
        /// Ctrl+wheel and is recomputed from ValueScale when settings load.
        /// </summary>
        private decimal _newMaxValue;

        private double _valueCount;
        public double ValueCount
        {
            get { return _valueCount; }
            set
            {
                // Changing the window size changes the thinned point count, the visible span text
                // and both data series, so all of these are notified. A settings snapshot is then
                // stored.
                _valueCount = value;
                OnPropertyChanged(nameof(ValueCount));
                OnPropertyChanged(nameof(VisibleElements));
                OnPropertyChanged(nameof(VisibleTimeSpanString));
                OnPropertyChanged(nameof(UIValueCount));
                OnPropertyChanged(nameof(Channel1Data));
                OnPropertyChanged(nameof(Channel2Data));
                SetProjectSettings();
            }
        }

        /// <summary>
        /// Number of values per division left after thinning. For example, a ValueCount of 1000
        /// with a step of 8 gives 125.
        /// </summary>
        public double UIValueCount => _valueCount / _takeEveryNthValue;

        private double _valuesPerDiv;
        public double ValuesPerDiv
        {
            get { return _valuesPerDiv; }
            set
            {
                _valuesPerDiv = value;
                OnPropertyChanged(nameof(ValuesPerDiv));
                SetProjectSettings();
            }
        }


        private double? _channel1Offset;
        public double? Channel1Offset
        {
            get { return _channel1Offset; }
            set
            {
                _channel1Offset = value;
                OnPropertyChanged(nameof(Channel1Offset));
                OnPropertyChanged(nameof(TriggerLevel));
                SetProjectSettings();
            }
        }

        private double? _channel2Offset;
        public double? Channel2Offset
        {
            get { return _channel2Offset; }
            set
            {
                _channel2Offset = value;
                OnPropertyChanged(nameof(Channel2Offset));
                SetProjectSettings();
            }
        }

        /// <summary>
        /// Amplitude zoom factor. Its setter only refreshes the axis labels and does not store
        /// settings; callers such as OnMouseWheel call SetProjectSettings afterwards.
        /// </summary>
        private double _valueScale;
        public double ValueScale
        {
            get { return _valueScale; }
            set
            {
                _valueScale = value;
                OnPropertyChanged(nameof(ValueScale));
                OnPropertyChanged(nameof(ValueScale1Max));
                OnPropertyChanged(nameof(ValueScale1Min));
                OnPropertyChanged(nameof(ValueScale2Max));
                OnPropertyChanged(nameof(ValueScale2Min));
            }
        }

        /// <summary>
        /// 5000 / scale / 1000 reduces to 5 / scale, so the label shows the axis top. For example,
        /// a scale of 2 shows "2.5" followed by the channel unit. The number is formatted with the
        /// current culture.
        /// </summary>
        public string ValueScale1Max => ((5000.0 / _valueScale) / 1000.0).ToString("0.##") + " " + SelectedChannel1Unit;
        /// <summary>
        /// The lower axis label is always zero, whatever the scale.
        /// </summary>
        public string ValueScale1Min => 0.ToString("0.##");

        public string ValueScale2Max => ((5000.0 / _valueScale) / 1000.0).ToString("0.##") + " " + SelectedChannel2Unit;
        public string ValueScale2Min => 0.ToString("0.##");


        /// <summary>
        /// The label is trimmed and joined with the service's current value. The service is queried
        /// again on every read, and OnOsciChanged raises a notification for each new data event.
        /// </summary>
        public string Channel1RMS => _localizationService.GetString(() => Oscilloscope.RMSLabel).Trim() + " " + _oscilloscopeService.GetRMSForChannel(_selectedChannel1);
        public string Channel1PTP => _localizationService.GetString(() => Oscilloscope.PTPLabel).Trim() + " " + _oscilloscopeService.GetPTPForChannel(_selectedChannel1);
        public string Channel2RMS => _localizationService.GetString(() => Oscilloscope.RMSLabel).Trim() + " " + _oscilloscopeService.GetRMSForChannel(_selectedChannel2);
        public string Channel2PTP => _localizationService.GetString(() => Oscilloscope.PTPLabel).Trim() + " " + _oscilloscopeService.GetPTPForChannel(_selectedChannel2);

        /// <summary>
        /// Total points drawn across all divisions after thinning. For example, 125 × 10 = 1250,
        /// which SetTimespan keeps at or below 2000.
        /// </summary>
        public double VisibleElements => UIValueCount * ValuesPerDiv;

        private double _triggerLevel;
        public double TriggerLevel
        {
            // The trigger level is stored relative to channel 1's offset, and a null offset counts
            // as 0. With an offset of 0.5, setting 2 stores 1.5. If the offset later becomes 1,
            // the getter returns 2.5, so the level moves with the trace.
            get { return _triggerLevel + _channel1Offset.GetValueOrDefault(); }
            set
            {
                // This setter does not call SetProjectSettings. A new level is stored only when
                // another change writes a snapshot.
                _triggerLevel = value - _channel1Offset.GetValueOrDefault();
                OnPropertyChanged(nameof(TriggerLevel));

            }
        }



        private double _triggerPosition;
        public double TriggerPosition
        {
            get { return _triggerPosition; }
            set
            {
                _triggerPosition = value;
                OnPropertyChanged(nameof(TriggerPosition));
            }
        }

        public string Channel1Text
        {
            // A channel set to "Formula" shows its formula text. Any other channel shows its
            // display name, which is "-" when the id is unknown. A null formula becomes "".
            get { return (SelectedChannel1 == "Formula" ? Formula1 : SelectedChannel1Name) ?? ""; }
        }

        public string Channel2Text
        {
            get { return (SelectedChannel2 == "Formula" ? Formula2 : SelectedChannel2Name) ?? ""; }
        }

        public string? Formula1 { get; set; }
        public string? Formula2 { get; set; }
        /// <summary>
        /// Hidden when no channel is chosen or when the id is no longer in the service's channel
        /// list, for example after a disconnect.
        /// </summary>
        public bool ShowChannel1 => !string.IsNullOrEmpty(_selectedChannel1) && AvailableChannels.Any(x => x.Id == _selectedChannel1);
        public bool ShowChannel2 => !string.IsNullOrEmpty(_selectedChannel2) && AvailableChannels.Any(x => x.Id == _selectedChannel2);
        public ClippingType Channel1Clipping => _oscilloscopeService.ClippingOccurs(_selectedChannel1 ?? "");
        public ClippingType Channel2Clipping => _oscilloscopeService.ClippingOccurs(_selectedChannel2 ?? "");
        /// <summary>
        /// Each flag is true when either channel reports clipping on that side or on both sides.
        /// These flags are only re-notified on every 100th data event.
        /// </summary>
        public bool HasUpperClipping => Channel1Clipping == ClippingType.Upper || Channel1Clipping == ClippingType.Both || Channel2Clipping == ClippingType.Upper || Channel2Clipping == ClippingType.Both;
        public bool HasLowerClipping => Channel1Clipping == ClippingType.Lower || Channel1Clipping == ClippingType.Both || Channel2Clipping == ClippingType.Lower || Channel2Clipping == ClippingType.Both;
        /// <summary>
        /// Backing value for UseTrigger, kept as a private auto-property rather than a field.
        /// </summary>
        private bool _useTrigger { get; set; }
        public bool UseTrigger
        {
            get => _useTrigger;
            set
            {
                _useTrigger = value;
                SetProjectSettings();
                OnPropertyChanged(nameof(UseTrigger));

            }
        }


        /// <summary>
        /// True when neither channel uses "Formula". Otherwise both formulas must be blank or
        /// valid, even if only one of the channels is in formula mode.
        /// </summary>
        public bool FormulaIsValid => (SelectedChannel1 != "Formula" && SelectedChannel2 != "Formula") || ((string.IsNullOrWhiteSpace(Formula1) || _oscilloscopeService.FormulaIsValid(Formula1)) && (string.IsNullOrWhiteSpace(Formula2) || _oscilloscopeService.FormulaIsValid(Formula2)));

        /// <summary>
        /// Builds a fresh list from the service on each access. Name, unit and visibility lookups
        /// each call it again.
        /// </summary>
        public List<ChannelModel> AvailableChannels => _oscilloscopeService.AvailableChannels();

        private string? _selectedChannel1;
        public string? SelectedChannel1
        {
            get => _selectedChannel1;
            set
            {
                // Only raises notifications and does not store settings. Callers that need the
                // choice persisted call SetProjectSettings themselves.
                _selectedChannel1 = value;
                OnPropertyChanged(nameof(SelectedChannel1Name));
                OnPropertyChanged(nameof(SelectedChannel1Unit));
                OnPropertyChanged(nameof(ValueScale1Max));
                OnPropertyChanged(nameof(ValueScale1Min));
                OnPropertyChanged(nameof(Channel1Text));
                OnPropertyChanged(nameof(Formula1));
                OnPropertyChanged(nameof(FormulaIsValid));
                OnPropertyChanged(nameof(SelectedChannel1));
                OnPropertyChanged(nameof(Channel1Data));
                OnPropertyChanged(nameof(ShowChannel1));

            }
        }

        private string? _selectedChannel2;

        public string? SelectedChannel2
        {
            get => _selectedChannel2;
            set
            {
                _selectedChannel2 = value;
                OnPropertyChanged(nameof(SelectedChannel2Name));
                OnPropertyChanged(nameof(SelectedChannel2Unit));
                OnPropertyChanged(nameof(ValueScale2Max));
                OnPropertyChanged(nameof(ValueScale2Min));
                OnPropertyChanged(nameof(Channel2Text));
                OnPropertyChanged(nameof(Formula2));
                OnPropertyChanged(nameof(FormulaIsValid));
                OnPropertyChanged(nameof(SelectedChannel2));
                OnPropertyChanged(nameof(Channel2Data));
                OnPropertyChanged(nameof(ShowChannel2));

            }
        }
        /// <summary>
        /// Unknown or null ids fall back to "-" for the name and "" for the unit.
        /// </summary>
        public string? SelectedChannel1Name => AvailableChannels.FirstOrDefault(x => x.Id == _selectedChannel1)?.Name ?? "-";
        public string? SelectedChannel2Name => AvailableChannels.FirstOrDefault(x => x.Id == _selectedChannel2)?.Name ?? "-";
        public string? SelectedChannel1Unit => (AvailableChannels.FirstOrDefault(x => x.Id == _selectedChannel1)?.Unit ?? "");
        public string? SelectedChannel2Unit => (AvailableChannels.FirstOrDefault(x => x.Id == _selectedChannel2)?.Unit ?? "");


        /// <summary>
        /// Each read returns a newly built, thinned collection rather than a live one. The view
        /// gets new data only when Channel1Data or Channel2Data is notified.
        /// </summary>
        public ObservableCollection<double> Channel1Data => GetTriggerChannelData(SelectedChannel1, 1);
        public ObservableCollection<double> Channel2Data => GetTriggerChannelData(SelectedChannel2, 2);

        public string VisibleTimeSpanString => GetStringTimespan();

        public TimeSpan VisibleTimeSpan { get { return GetTimespan(); } }

        /// <summary>
        /// Formats the visible span. Above one minute it shows minutes and seconds, for example 90
        /// s shows as "01:30m" with hours dropped. Above one second it shows whole seconds, for
        /// example "12s". Otherwise it shows one decimal, for example "0.5s".
        /// </summary>
        public string GetStringTimespan()
        {
            if (VisibleTimeSpan.TotalMinutes > 1)
            {
                return VisibleTimeSpan.ToString("mm\\:ss'm'");
            }
            return VisibleTimeSpan.TotalSeconds.ToString(VisibleTimeSpan.TotalSeconds > 1 ? "0s" : "0.#s");
        }

        public TimeSpan GetTimespan()
        {
            var pollRate = _oscilloscopeService.PollRate;
            // 1,000,000 divided by the poll rate, used as values per second. For example, with a
            // poll rate of 1000 this gives 1000, and ValueCount 100 × ValuesPerDiv 10 / 1000 = 1
            // s. A poll rate of 0 makes this infinite and the span zero.
            double sampleInterval = 1_000_000.0 / pollRate;
            return TimeSpan.FromSeconds(ValueCount * ValuesPerDiv / sampleInterval);
        }

        /// <summary>
        /// Converts a wanted span in seconds into ValueCount and picks a thinning step. It is the
        /// inverse of GetTimespan, rounded down to whole values.
        /// </summary>
        public void SetTimespan(double secondsVisible)
        {
            // Spans below 1.1 s keep 0.1 s resolution, and longer spans are rounded to whole
            // seconds. This matches the wheel steps in OnMouseWheel.
            if (secondsVisible < 1.1)
            {
                secondsVisible = Math.Round(secondsVisible, 1);
            }
            else
            {
                secondsVisible = Math.Round(secondsVisible);
            }

            var pollRate = _oscilloscopeService.PollRate;
            double sampleInterval = 1_000_000.0 / pollRate;

            // For example, 10 s at 1000 values per second with 10 per division gives a ValueCount
            // of 1000.
            var expectedValueCount = Math.Floor(secondsVisible * sampleInterval / ValuesPerDiv);

            // First lowers the step while fewer than 2000 points would be drawn. It stops at 1, so
            // the step never reaches 0.
            while (expectedValueCount * ValuesPerDiv / _takeEveryNthValue < 2000)
            {
                if (_takeEveryNthValue <= 1)
                {
                    break;
                }

                // Integer halving keeps powers of two, for example 8 → 4 → 2 → 1.
                _takeEveryNthValue /= 2;
            }

            // Then doubles the step until at most 2000 points remain. For 1000 × 10 = 10000 points
            // the step goes 1 → 2 → 4 → 8, which leaves 1250.
            while (expectedValueCount * ValuesPerDiv / _takeEveryNthValue > 2000)
            {
                _takeEveryNthValue *= 2;
            }
            // Sets the property rather than the field, so the data, labels and stored settings all
            // update.
            ValueCount = expectedValueCount;
        }

        private void OnPollRateChanged(object? sender, PollRateChangedEventArgs e)
        {
            if (e.OldValue != e.NewValue)
            {
                // Scales ValueCount by old/new so that ValueCount × PollRate, and with it the span
                // GetTimespan reports, stays the same. For example, going from 1000 to 500 gives a
                // factor of 2 and doubles ValueCount.
                var factor = e.OldValue / e.NewValue;
                ValueCount *= factor;
            }
        }

        /// <summary>
        /// Only pane 1 reacts here. If it has no channel and the service lists more than one, it
        /// selects the second listed channel.
        /// </summary>
        private void OnConnectionChanged(object? sender, EventArgs e)
        {
            if (OscilloscopeNo == 1 && string.IsNullOrWhiteSpace(SelectedChannel1) && AvailableChannels.Count > 1)
            {
                SelectedChannel1 = AvailableChannels[1].Id;
            }
        }

        private void OnLoadProjectSettings(object? sender, ProjectSettingsLoadedEventArgs e)
        {
            if (e?.Data is not null)
            {
                // Pane numbers 1 to 4 map to their own settings block. Any other number, or a
                // missing block, leaves the pane unchanged.
                OscilloscopeSettingsModel settingsModel = null;

                if (OscilloscopeNo == 1)
                {
                    settingsModel = e.Data.Osci1Settings;
                }
                if (OscilloscopeNo == 2)
                {
                    settingsModel = e.Data.Osci2Settings;
                }
                if (OscilloscopeNo == 3)
                {
                    settingsModel = e.Data.Osci3Settings;
                }
                if (OscilloscopeNo == 4)
                {
                    settingsModel = e.Data.Osci4Settings;
                }
                if (settingsModel is null)
                {
                    return;
                }
                Formula1 = settingsModel.Formula1;
                Formula2 = settingsModel.Formula2;
                ValueScale = settingsModel.ValueScale;
                // Derives the axis top from the loaded scale, for example 5 / 2 = 2.5. This keeps
                // later Ctrl+wheel steps consistent. A stored scale of 0 would make the decimal
                // division throw DivideByZeroException.
                _newMaxValue = Math.Round(_defaultMaxValue / (decimal)ValueScale, 3);
                // A stored visible time is preferred, because SetTimespan also recomputes the
                // thinning step for the current poll rate. ValueCount is used only when no time is
                // stored.
                if (settingsModel.TimeVisible != null)
                {
                    SetTimespan(settingsModel.TimeVisible ?? 1);
                }
                else
                {
                    ValueCount = settingsModel.ValueCount;
                }
                // Default data for pane 1 selects the second listed channel, as
                // OnConnectionChanged does, instead of the stored selection.
                if (OscilloscopeNo == 1 && e.IsDefaultData && AvailableChannels.Count > 1)
                {
                    SelectedChannel1 = AvailableChannels[1].Id;
                }
                else
                {
                    SelectedChannel1 = settingsModel.SelectedChannel1;
                }
                SelectedChannel2 = settingsModel.SelectedChannel2;
                UseTrigger = settingsModel.UseTrigger;
                // Written straight to the field because the stored level is already
                // offset-relative. Going through the setter would subtract the offset a second
                // time. The later Channel1Offset assignment raises the TriggerLevel notification.
                _triggerLevel = settingsModel.TriggerLevel;
                TriggerPosition = settingsModel.TriggerPosition;
                Channel1Offset = settingsModel.Channel1Offset;
                Channel2Offset = settingsModel.Channel2Offset;
                // The setters above store partial snapshots while loading is still in progress.
                // This final call stores the complete loaded state, including TriggerPosition,
                // whose setter does not store settings.
                SetProjectSettings();
            }
        }

        /// <summary>
        /// Builds a full snapshot of this pane's state and hands it to the service under
        /// OscilloscopeNo. A null channel is stored as "", and the trigger level is stored without
        /// the channel 1 offset.
        /// </summary>
        private void SetProjectSettings()
        {
            var osciSettingsModel = new OscilloscopeSettingsModel()
            {
                Formula1 = Formula1,
                Formula2 = Formula2,
                TimeVisible = GetTimespan().TotalSeconds,
                ValueScale = ValueScale,
                ValueCount = ValueCount,
                SelectedChannel1 = SelectedChannel1 ?? "",
                SelectedChannel2 = SelectedChannel2 ?? "",
                UseTrigger = UseTrigger,
                TriggerLevel = _triggerLevel,
                TriggerPosition = TriggerPosition,
                Channel1Offset = Channel1Offset,
                Channel2Offset = Channel2Offset,
            };
            _oscilloscopeService.SetOsciSettingsModel(osciSettingsModel, OscilloscopeNo);
        }

        private void OnMouseWheel(MouseWheelEventArgs obj)
        {
            // Without Control held exactly (for example plain or Shift+wheel), the wheel changes
            // the visible time. With Control held alone, it changes the amplitude scale.
            if (Keyboard.Modifiers != ModifierKeys.Control)
            {
                if (obj?.Delta > 0)
                {
                    // Scrolling up lengthens the span in steps that grow with its size: 0.1 s
                    // below 1 s, 1 s below 60 s, then 5 s. For example, 0.9 s becomes 1.0 s and 59
                    // s becomes 60 s.
                    var currentSeconds = Math.Round(VisibleTimeSpan.TotalSeconds, 1);
                    if (currentSeconds < 1)
                    {
                        SetTimespan(currentSeconds + 0.1);
                    }
                    else if (currentSeconds < 60)
                    {
                        SetTimespan(currentSeconds + 1);
                    }
                    else
                    {
                        SetTimespan(currentSeconds + 5);
                    }
                    
                }
                else if (obj?.Delta < 0)
                {
                    // Scrolling down shortens the span only while it is above 0.1 s. It uses 0.1 s
                    // steps up to 1 s, 1 s steps up to 60 s and 5 s steps above that, so 1.0 s
                    // becomes 0.9 s and 60 s becomes 59 s.
                    if (VisibleTimeSpan.TotalSeconds > 0.1)
                    {
                        var currentSeconds = Math.Round(VisibleTimeSpan.TotalSeconds, 1);
                        if (currentSeconds <= 1)
                        {
                            SetTimespan(currentSeconds - 0.1);
                        }
                        else if (currentSeconds <= 60)
                        {
                            SetTimespan(currentSeconds - 1);
                        }
                        else
                        {
                            SetTimespan(currentSeconds - 5);
                        }
                    }
                }
            }
            else
            {
                // Ctrl+wheel moves the axis top by 0.1, 1 or 10 depending on its current size. For
                // example, 5 rises to 6 and 0.9 rises to 1.0.
                decimal offset = 0.0m;
                if (obj?.Delta > 0)
                {
                    if (_newMaxValue < 1)
                    {
                        offset += 0.1m;
                    }
                    else if (_newMaxValue < 10)
                    {
                        offset += 1.0m;
                    }
                    else
                    {
                        offset += 10.0m;
                    }
                }
                else if (obj?.Delta < 0)
                {
                    // Scrolling down stops at 0.1: at or below that value the offset stays 0, so
                    // the top never reaches zero.
                    if (_newMaxValue > 10)
                    {
                        offset -= 10.0m;
                    }
                    else if (_newMaxValue > 1)
                    {
                        offset -= 1.0m;
                    }
                    else if (_newMaxValue > 0.1m)
                    {
                        offset -= 0.1m;
                    }
                }


                _newMaxValue += Math.Round(offset, 3);
                // Inverts the new top into a scale factor. For example, a top of 6 gives a scale
                // of 5 / 6, and ValueScale1Max shows "6" again.
                ValueScale = (double)(_defaultMaxValue / _newMaxValue);
            }
            // Runs for every wheel event, including a zero delta or a null argument that changed
            // nothing.
            SetProjectSettings();


        }

        private void OnChannelRenamed(object? sender, EventArgs e)
        {
            if (_deviceConnectionService.ConnectedDevice is not null)
            {
                // Removing before adding leaves exactly one subscription of this handler on the
                // connected device, however often renames occur.
                _deviceConnectionService.ConnectedDevice.OsciDataChanged -= OnOsciChanged;
                _deviceConnectionService.ConnectedDevice.OsciDataChanged += OnOsciChanged;
            }
            OnPropertyChanged(nameof(AvailableChannels));
            OnPropertyChanged(nameof(Channel1Text));
            OnPropertyChanged(nameof(Channel2Text));

        }

        /// <summary>
        /// A parameter of "1" edits channel 1, and any other value, including null, edits channel
        /// 2. The dialog opens pre-filled with that channel's formula and selection.
        /// </summary>
        private async Task OnChangeFormulaAsync(string? channelParameter)
        {
            string selectedChannel = "";
            string preEnteredFormula = "";
            if (channelParameter == "1")
            {
                selectedChannel = SelectedChannel1 ?? "";
                preEnteredFormula = Formula1;
            }
            else
            {
                selectedChannel = SelectedChannel2 ?? "";
                preEnteredFormula = Formula2;
            }

            var resultVm = await _dialogNavigationService.TryShowAsync(vm =>
            {
                vm.Formula = preEnteredFormula;
                vm.SelectedChannel = selectedChannel;

            });

            // A closed dialog with no result, or one without saved data, changes nothing.
            if (resultVm is not null && resultVm.HasSavedData)
            {
                if (channelParameter == "1")
                {
                    // The formula is assigned before the channel because the SelectedChannel
                    // setter notifies the formula text and validity, which must already reflect
                    // the new formula.
                    Formula1 = resultVm.Formula;
                    SelectedChannel1 = resultVm.SelectedChannel;
                    SetProjectSettings();
                    OnPropertyChanged(nameof(Formula1));
                }
                else
                {
                    Formula2 = resultVm.Formula;
                    SelectedChannel2 = resultVm.SelectedChannel;
                    SetProjectSettings();
                    OnPropertyChanged(nameof(Formula2));
                }
                OnPropertyChanged(nameof(FormulaIsValid));
            }
        }

        /// <summary>
        /// Each data event refreshes both series, their labels and their RMS and peak-to-peak
        /// values.
        /// </summary>
        private void OnOsciChanged(object? sender, EventArgs e)
        {
            OnPropertyChanged(nameof(Channel1Data));
            OnPropertyChanged(nameof(Channel2Data));
            OnPropertyChanged(nameof(Channel1Text));
            OnPropertyChanged(nameof(Channel2Text));
            OnPropertyChanged(nameof(Channel1RMS));
            OnPropertyChanged(nameof(Channel2RMS));
            OnPropertyChanged(nameof(Channel1PTP));
            OnPropertyChanged(nameof(Channel2PTP));
            // Clipping is checked only on every 100th event, and the counter returns to 0 at that
            // point so it never grows without limit.
            _clippingChecker += 1;
            if(_clippingChecker % 100 == 0)
            {
                _clippingChecker = 0;
                OnPropertyChanged(nameof(HasUpperClipping));
                OnPropertyChanged(nameof(HasLowerClipping));
            }
        }
        /// <summary>
        /// Fetches a channel's samples from the service for this pane and keeps every n-th one. An
        /// empty or "Formula" channel with a missing or invalid formula for the given formula
        /// number yields an empty collection without calling the service.
        /// </summary>
        public ObservableCollection<double> GetTriggerChannelData(string? selectedChannel, int formulaNo)
        {
            List<double> retVal = new List<double>();
            if (string.IsNullOrEmpty(selectedChannel) || selectedChannel == "Formula")
            {
                if (formulaNo == 1 && (string.IsNullOrWhiteSpace(Formula1) || !_oscilloscopeService.FormulaIsValid(Formula1)))
                {
                    return new ObservableCollection<double>(retVal);
                }
                if (formulaNo == 2 && (string.IsNullOrWhiteSpace(Formula2) || !_oscilloscopeService.FormulaIsValid(Formula2)))
                {
                    return new ObservableCollection<double>(retVal);
                }
            }
            // A null channel is passed as "", and the service resolves formula data using the pane
            // and formula numbers.
            ObservableCollection<double> data = _oscilloscopeService.GetValuesForChannel(selectedChannel ?? "", OscilloscopeNo, formulaNo, 0);
            // Keeps indices that are multiples of the step, for example 0, 4 and 8 out of 10
            // values with a step of 4.
            for (int i = 0; i < data.Count; i++)
            {
                if (i % _takeEveryNthValue == 0)
                {
                    retVal.Add(data[i]);
                }
            }
            return new ObservableCollection<double>(retVal);
        }
    }
}
