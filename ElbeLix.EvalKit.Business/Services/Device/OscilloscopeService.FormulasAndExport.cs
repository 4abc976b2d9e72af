/*
 * Computes user-defined formula series from oscilloscope samples, formats the latest peak-to-peak
 * and RMS readings, exports samples to CSV and clears the collected data. CalculateAllFormulaData
 * gathers each non-blank, valid formula from the four settings models. For each sample index in
 * ServiceContext.OsciData it appends a result only where that formula's series is still shorter,
 * so repeated calls extend the series instead of recomputing it. GetValue builds each result by
 * putting sample readings from GetChannelValue, read under _lockObj, into the formula text and
 * evaluating it with DataTable.Compute. ClearOsciData empties the samples and every series
 * together, so series positions keep matching sample indices.
 */
using ElbeLix.EvalKit.Business.Services.Device.Interfaces;
using ElbeLix.EvalKit.Business.Services.Device.Models;
using ElbeLix.EvalKit.Business.Services.Device;
using ElbeLix.EvalKit.Business.Services.ProjectSettings.Models;
using ElbeLix.EvalKit.Common.Utils.Enums;
using ElbeLix.EvalKit.Serial.Data;
using ElbeLix.EvalKit.Serial.Data.Parameters;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Text;
using System.Timers;
using Timer = System.Timers.Timer;
using System.Windows;
using System.Linq.Expressions;

namespace ElbeLix.EvalKit.Business.Services.Device
{
    public partial class OscilloscopeService : ServiceBase, IOscilloscopeService
    {
        //auto variables
        private static int iterator = 0;
        /// <summary>
        /// Static, so this timer and the other static fields below are shared by every instance of
        /// the service.
        /// </summary>
        private static Timer _osciTimer = new Timer();
        private static Timer _osciUpdateTimer = new Timer();
        private static Dictionary<string, AutoModeMessageType> _autoModeMessages = new Dictionary<string, AutoModeMessageType>();
        private static int _channelCount = 1;

        private static List<double> _regexTimes = new List<double>();
        private static List<double> _calculationTimes = new List<double>();

        //osci settings variables
        private static List<IBaseParameter> _osciParameters = new List<IBaseParameter>();

        private static OscilloscopeSettingsModel _osci1DataModel = new OscilloscopeSettingsModel();
        private static OscilloscopeSettingsModel _osci2DataModel = new OscilloscopeSettingsModel();
        private static OscilloscopeSettingsModel _osci3DataModel = new OscilloscopeSettingsModel();
        private static OscilloscopeSettingsModel _osci4DataModel = new OscilloscopeSettingsModel();

        private static List<byte> _errorRegister = new List<byte>() { 0x02, 0x0, 0x20, 0x02 };

        /// <summary>
        /// Set to true while CalculateAllFormulaData runs and back to false when it finishes.
        /// </summary>
        private static bool isCaluclating = false;

        private void CalculateAllFormulaData()
        {
            isCaluclating = true;
            // formulaList and formulaValueList are parallel: entry j of one holds the result
            // series for the formula text at entry j of the other.
            var formulaList = new List<ObservableCollection<double>>();
            var formulaValueList = new List<string>();

            // Elapsed ticks for collecting and validating the formulas go to _regexTimes, and
            // ticks for the evaluation loop go to _calculationTimes.
            var watch = DateTime.Now;

            // Slots are checked in a fixed order, from Osci1 Formula1 to Osci4 Formula2; a blank
            // or invalid formula is left out, so its series is not extended on this pass.
            if(!String.IsNullOrWhiteSpace(Osci1DataModel.Formula1) && FormulaIsValid(Osci1DataModel.Formula1))
            {
                formulaList.Add(Osci1DataModel.Formula1Values);
                formulaValueList.Add(Osci1DataModel.Formula1);
            }
            if (!String.IsNullOrWhiteSpace(Osci1DataModel.Formula2) && FormulaIsValid(Osci1DataModel.Formula2))
            {
                formulaList.Add(Osci1DataModel.Formula2Values);
                formulaValueList.Add(Osci1DataModel.Formula2);
            }
            if (!String.IsNullOrWhiteSpace(Osci2DataModel.Formula1) && FormulaIsValid(Osci2DataModel.Formula1))
            {
                formulaList.Add(Osci2DataModel.Formula1Values);
                formulaValueList.Add(Osci2DataModel.Formula1);
            }
            if (!String.IsNullOrWhiteSpace(Osci2DataModel.Formula2) && FormulaIsValid(Osci2DataModel.Formula2))
            {
                formulaList.Add(Osci2DataModel.Formula2Values);
                formulaValueList.Add(Osci2DataModel.Formula2);
            }
            if (!String.IsNullOrWhiteSpace(Osci3DataModel.Formula1) && FormulaIsValid(Osci3DataModel.Formula1))
            {
                formulaList.Add(Osci3DataModel.Formula1Values);
                formulaValueList.Add(Osci3DataModel.Formula1);
            }
            if (!String.IsNullOrWhiteSpace(Osci3DataModel.Formula2) && FormulaIsValid(Osci3DataModel.Formula2))
            {
                formulaList.Add(Osci3DataModel.Formula2Values);
                formulaValueList.Add(Osci3DataModel.Formula2);
            }
            if (!String.IsNullOrWhiteSpace(Osci4DataModel.Formula1) && FormulaIsValid(Osci4DataModel.Formula1))
            {
                formulaList.Add(Osci4DataModel.Formula1Values);
                formulaValueList.Add(Osci4DataModel.Formula1);
            }
            if (!String.IsNullOrWhiteSpace(Osci4DataModel.Formula2) && FormulaIsValid(Osci4DataModel.Formula2))
            {
                formulaList.Add(Osci4DataModel.Formula2Values);
                formulaValueList.Add(Osci4DataModel.Formula2);
            }

            _regexTimes.Add((DateTime.Now - watch).Ticks);

            var watch2 = DateTime.Now;
            for (var i = 0; i < ServiceContext.OsciData.Count; i++)
            {
                for (var j = 0; j < formulaList.Count; j++)
                {
                    // Only missing tail positions are filled: with 5 samples and a series holding
                    // 3 values, indices 3 and 4 are evaluated and appended. Validity is not
                    // checked again here because it was checked while the list was built.
                    if (formulaList[j].Count <= i)
                    {
                        formulaList[j].Add(GetValue(formulaValueList[j], i, false));
                    }
                }
            }

            _calculationTimes.Add((DateTime.Now - watch2).Ticks);
            isCaluclating = false;
        }

        /// <summary>
        /// Returns 0 for an invalid formula when checkValidity is true, for a blank result, or for
        /// any exception while substituting or evaluating, so a 0 cannot be told apart from a real
        /// zero result.
        /// </summary>
        private double GetValue(string formula, int index, bool checkValidity = true)
        {
            if (checkValidity && !FormulaIsValid(formula))
            {
                return 0;
            }

            try
            {
                var dataTable = new DataTable();
                var pattern = new StringBuilder();
                pattern.Append(formula);

                // Order matters: longer tokens are replaced before their prefixes ("ch1rms" and
                // "ch1ptp" before "ch1", "ptc" before "p"), or "ch1rms" would become the ch1 value
                // followed by "rms". The values come from culture-dependent ToString, so the final
                // step turns commas into the dots DataTable expressions need. For example, "ch1*2"
                // with ch1 = 1,5 becomes "1.5*2" and evaluates to 3.
                pattern.Replace("ch1rms", GetChannelValue("ch1rms", index).ToString())
                    .Replace("ch2rms", GetChannelValue("ch2rms", index).ToString())
                    .Replace("ch3rms", GetChannelValue("ch3rms", index).ToString())
                    .Replace("ch4rms", GetChannelValue("ch4rms", index).ToString())
                    .Replace("ch1ptp", GetChannelValue("ch1ptp", index).ToString())
                    .Replace("ch2ptp", GetChannelValue("ch2ptp", index).ToString())
                    .Replace("ch3ptp", GetChannelValue("ch3ptp", index).ToString())
                    .Replace("ch4ptp", GetChannelValue("ch4ptp", index).ToString())
                    .Replace("ch1", GetChannelValue("ch1", index).ToString())
                    .Replace("ch2", GetChannelValue("ch2", index).ToString())
                    .Replace("ch3", GetChannelValue("ch3", index).ToString())
                    .Replace("ch4", GetChannelValue("ch4", index).ToString())
                    .Replace("ptc", GetChannelValue("ptc", index).ToString())
                    .Replace("p", GetChannelValue("p", index).ToString())
                    .Replace("u", GetChannelValue("u", index).ToString())
                    .Replace("r", GetChannelValue("r", index).ToString())
                    .Replace("i", GetChannelValue("i", index).ToString())
                    .Replace(",", ".");

                // Compute evaluates the substituted text as a DataTable expression with an empty
                // filter, and the object it returns is turned back into text before parsing.
                var calculatedValue = dataTable.Compute(pattern.ToString(), "").ToString();

                if (!String.IsNullOrWhiteSpace(calculatedValue))
                {
                    return Double.Parse(calculatedValue ?? "0");
                }
            }
            catch (Exception)
            {
                //...Exception is intentionally left empty to avoid exceptions being thrown when no data
            }

            return 0;
        }

        /// <summary>
        /// Maps a formula token to the matching reading of the sample at index, reading under
        /// _lockObj. An unknown token returns 0. When this is called through GetValue, any failure
        /// to read the sample is caught there and becomes 0.
        /// </summary>
        private double GetChannelValue(string channelName, int index)
        {
            lock (_lockObj)
            {
                if (channelName == "ch1")
                {
                    return ServiceContext.OsciData[index].Channel1Value;
                }
                if (channelName == "ch2")
                {
                    return ServiceContext.OsciData[index].Channel2Value;
                }
                if (channelName == "ch3")
                {
                    return ServiceContext.OsciData[index].Channel3Value;
                }
                if (channelName == "ch4")
                {
                    return ServiceContext.OsciData[index].Channel4Value;
                }
                if (channelName == "ch1ptp")
                {
                    return ServiceContext.OsciData[index].Channel1PtPValue;
                }
                if (channelName == "ch2ptp")
                {
                    return ServiceContext.OsciData[index].Channel2PtPValue;
                }
                if (channelName == "ch3ptp")
                {
                    return ServiceContext.OsciData[index].Channel3PtPValue;
                }
                if (channelName == "ch4ptp")
                {
                    return ServiceContext.OsciData[index].Channel4PtPValue;
                }
                if (channelName == "ch1rms")
                {
                    return ServiceContext.OsciData[index].Channel1RMSValue;
                }
                if (channelName == "ch2rms")
                {
                    return ServiceContext.OsciData[index].Channel2RMSValue;
                }
                if (channelName == "ch3rms")
                {
                    return ServiceContext.OsciData[index].Channel3RMSValue;
                }
                if (channelName == "ch4rms")
                {
                    return ServiceContext.OsciData[index].Channel4RMSValue;
                }
                if (channelName == "ptc")
                {
                    return ServiceContext.OsciData[index].PtcValue;
                }
                if (channelName == "p")
                {
                    return ServiceContext.OsciData[index].PValue;
                }
                if (channelName == "u")
                {
                    return ServiceContext.OsciData[index].UValue;
                }
                if (channelName == "r")
                {
                    return ServiceContext.OsciData[index].RValue;
                }
                if (channelName == "i")
                {
                    return ServiceContext.OsciData[index].IValue;
                }
            }
            return 0;
        }

        /// <summary>
        /// Reads the first two bytes as an unsigned 16-bit integer in the platform's byte order, so
        /// data must hold at least two bytes.
        /// </summary>
        private double GetValueFromByteArray(byte[] data)
        {
            return BitConverter.ToUInt16(data, 0);
        }

        /// <summary>
        /// Builds one CSV header per parameter in _osciParameters order and passes the headers, the
        /// samples and ServiceContext.OsciErrors to _csvService, returning its result.
        /// </summary>
        public SuccessReturnModel SaveCSVData()
        {
            var osciParameterHeaderModels = new List<OsciParameterHeaderModel>();

            foreach (var osciParameter in _osciParameters)
            {
                var name = "";
                // A parameter without a group uses its own name, and the common error parameter
                // gets a "Core " prefix. A grouped parameter is named "<group> <name>", and a null
                // Id becomes an empty string.
                if (osciParameter.ParentParameterGroup == null)
                {
                    if (osciParameter.Id == ParameterNameLists.CommonParameterIds.Error)
                    {
                        name = $"Core " + osciParameter.Name;
                    }
                    else
                    {
                        name = osciParameter.Name;
                    }
                }
                else
                {
                    name = $"{osciParameter.ParentParameterGroup.Name} {osciParameter.Name}";
                }
                osciParameterHeaderModels.Add(new OsciParameterHeaderModel
                {
                    Id = osciParameter.Id ?? "",
                    Name = name,
                });
            }

            return _csvService.ExportCsv(ServiceContext.OsciData, ServiceContext.OsciErrors, osciParameterHeaderModels);
        }

        //This function gets the ptp value(string form so it can be displayed in a tebextbox) the the specified channel.
        public string GetPTPForChannel(string selectedChannel)
        {
            // Returns the placeholder "- V" when the selection does not start with "channel" or
            // when there are no samples.
            if (selectedChannel?.StartsWith("channel") != true || ServiceContext.OsciData == null || ServiceContext.OsciData.Count == 0) return "- V";

            // Only the single character after "channel" is read, so "channel3" gives 3 and
            // "channel12" gives 1. A non-digit in that position makes int.Parse throw, and a bare
            // "channel" makes Substring throw.
            var channelNumber = int.Parse(selectedChannel.Substring(7, 1));

            // Only the newest sample is shown, with two decimals and a " V" suffix, so 1.234
            // becomes "1.23 V". The decimal separator follows the current culture.
            if (channelNumber == 1) return ServiceContext.OsciData.Last().Channel1PtPValue.ToString("0.00 V");
            if (channelNumber == 2) return ServiceContext.OsciData.Last().Channel2PtPValue.ToString("0.00 V");
            if (channelNumber == 3) return ServiceContext.OsciData.Last().Channel3PtPValue.ToString("0.00 V");
            if (channelNumber == 4) return ServiceContext.OsciData.Last().Channel4PtPValue.ToString("0.00 V");
            // Digits other than 1 to 4 fall through to the placeholder.
            return "- V";
        }

        //This function gets the rms value(string form so it can be displayed in a tebextbox) the the specified channel.
        public string GetRMSForChannel(string selectedChannel)
        {
            if (selectedChannel?.StartsWith("channel") != true || ServiceContext.OsciData == null || ServiceContext.OsciData.Count == 0) return "- V";

            // Parses the channel the same way as GetPTPForChannel, with the same limits.
            var channelNumber = int.Parse(selectedChannel.Substring(7, 1));

            if (channelNumber == 1) return ServiceContext.OsciData.Last().Channel1RMSValue.ToString("0.00 V");
            if (channelNumber == 2) return ServiceContext.OsciData.Last().Channel2RMSValue.ToString("0.00 V");
            if (channelNumber == 3) return ServiceContext.OsciData.Last().Channel3RMSValue.ToString("0.00 V");
            if (channelNumber == 4) return ServiceContext.OsciData.Last().Channel4RMSValue.ToString("0.00 V");
            return "- V";
        }

        //This function clears every data in oscilloscope data collections.
        public void ClearOsciData()
        {
            // The formula series are cleared together with the samples because
            // CalculateAllFormulaData fills a series by comparing its length with the sample
            // count. Leftover values would stop new samples from getting results. Listeners are
            // notified only after everything is empty.
            ServiceContext.OsciData.Clear();
            Osci1DataModel.Formula1Values.Clear();
            Osci1DataModel.Formula2Values.Clear();
            Osci2DataModel.Formula1Values.Clear();
            Osci2DataModel.Formula2Values.Clear();
            Osci3DataModel.Formula1Values.Clear();
            Osci3DataModel.Formula2Values.Clear();
            Osci4DataModel.Formula1Values.Clear();
            Osci4DataModel.Formula2Values.Clear();
            ServiceContext.TriggerOsciChanged();
        }
    }
}
