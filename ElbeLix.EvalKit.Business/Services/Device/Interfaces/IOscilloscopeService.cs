/*
 * Runs the oscilloscope: starts and stops data capture, keeps settings for four oscilloscopes,
 * runs auto range and reports clipping, and serves channel values, RMS and peak-to-peak texts and
 * the CSV save.
 */
using System.Collections.ObjectModel;
using ElbeLix.EvalKit.Business.Services.Device.Models;
using ElbeLix.EvalKit.Business.Services.ProjectSettings.Models;
using ElbeLix.EvalKit.Common.Utils.Enums;

namespace ElbeLix.EvalKit.Business.Services.Device.Interfaces
{
    public interface IOscilloscopeService
    {
        event EventHandler OsciChanged;
        event EventHandler ChannelRenamed;
        event EventHandler AutoModeStopped;
        event EventHandler AutoRangeRunning;
        event EventHandler<PollRateChangedEventArgs> PollRateChanged;

        OscilloscopeSettingsModel Osci1DataModel { get; set; }
        OscilloscopeSettingsModel Osci2DataModel { get; set; }
        OscilloscopeSettingsModel Osci3DataModel { get; set; }
        OscilloscopeSettingsModel Osci4DataModel { get; set; }
        double PollRate { get; }
        bool OsciIsRunning { get; }
        bool DataIsPresent { get; }
        bool IsAutoRecorderEnabled { get; }
        int ErrorsPerSecond { get; }
        /// <summary>
        /// A count here, while IServiceContext keeps the running auto ranges as a dictionary with a
        /// string key.
        /// </summary>
        int AutoRangesRunning { get; }
        int ValueCount { get; }

        Task StartOsciDataAsync();
        Task StopOsciDataAsync();
        void ClearOsciData();
        void StartAutoRange();
        ClippingType ClippingOccurs(string channelName);
        bool FormulaIsValid(string formula);
        List<ChannelModel> AvailableChannels();
        /// <summary>
        /// An ObservableCollection&lt;double&gt; is an IList&lt;double&gt;, the type
        /// ValuesToPointsConverter takes as its first binding.
        /// </summary>
        ObservableCollection<double> GetValuesForChannel(string channel, int osciNo, int formulaNo, int skip);
        string GetPTPForChannel(string selectedChannel);
        string GetRMSForChannel(string selectedChannel);
        void SetOsciSettingsModel(OscilloscopeSettingsModel model, int osciNo);
        /// <summary>
        /// Same return type as ICsvService.ExportCsv.
        /// </summary>
        SuccessReturnModel SaveCSVData();
    }
}
