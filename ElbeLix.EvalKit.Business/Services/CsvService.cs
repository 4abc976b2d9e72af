/*
 * Exports oscilloscope samples and error samples to a CSV file that the user picks in a save
 * dialog. ExportCsv writes a block of '#'-prefixed metadata lines about the connected device, then
 * a header row, then one row per sample in timestamp order. The extra parameter columns show a
 * value only where it differs from the previous row. Device data and the column separator come
 * from the shared ServiceContext, so the file reflects whatever device and settings are current at
 * export time.
 */
using ElbeLix.EvalKit.Business.Services.Device.Models;
using ElbeLix.EvalKit.Business.Services.Localization;
using ElbeLix.EvalKit.Business.Services.ProjectSettings.Models;
using ElbeLix.EvalKit.Serial.Data.Parameters;
using Microsoft.Win32;
using System.IO;
using System.Text;

namespace ElbeLix.EvalKit.Business.Services
{
    public class CsvService : ServiceBase, ICsvService
    {
        private LanriRen.WindowsDesktop.App.Localization.ILocalizationService _localizationService;

        public CsvService(Args args, LanriRen.WindowsDesktop.App.Localization.ILocalizationService localizationService) : base(args) 
        {
            _localizationService = localizationService;
        }

        /// <summary>
        /// Returns Success true after writing the file, or a model carrying an ErrorReason when
        /// there is no data or the dialog is cancelled. Only osciData decides whether there is
        /// anything to export: with zero data samples nothing is written, even if osciErrors holds
        /// entries.
        /// </summary>
        public SuccessReturnModel ExportCsv(List<OsciDataModel> osciData, List<OsciDataModel> osciErrors, List<OsciParameterHeaderModel> osciHeaders)
        {
            if (osciData.Count > 0)
            {
                var saveFileDialog = new SaveFileDialog();
                saveFileDialog.Filter = ".csv|*.csv";

                // ShowDialog returns a nullable bool, and GetValueOrDefault treats null the same
                // as a cancel.
                if (saveFileDialog.ShowDialog().GetValueOrDefault())
                {
                    // FileMode.Create overwrites an existing file of the same name.
                    using (FileStream fs = new FileStream(path: saveFileDialog.FileName, FileMode.Create))
                    {
                        StreamWriter sw = new StreamWriter(fs);
                        // The metadata lines must come before the column header row.
                        GenerateHeader(sw);

                        List<string> baseHeaders = new List<string>() { "timestamp", "channel1", "channel2", "channel3", "channel4", "u", "i", "r", "p", "ptc" };
                        // The header columns are the ten fixed measurement names followed by one
                        // column per oscilloscope parameter header, in the order of osciHeaders.
                        sw.WriteLine(GenerateLine([.. baseHeaders, .. osciHeaders.Select(x => x.Name)]));

                        // Combine and order by timestamp
                        var combinedData = osciData.Concat(osciErrors);
                        // OrderBy is a stable sort, so a data sample and an error sample with
                        // equal timestamps stay in Concat order, data first. The later comparison
                        // with the previous row therefore runs across both lists.
                        var orderedData = combinedData.OrderBy(x => x.Timestamp).ToArray();

                        for (int i = 0; i < orderedData.Length; i++)
                        {
                            var row = orderedData[i];
                            OsciDataModel? previousRow = null;
                            if (i > 0)
                            {
                                previousRow = orderedData[i - 1];
                            }

                            // Only the time of day is written, for example 14:03:07.250; the date
                            // appears once in the header.
                            List<string> values = new List<string>() { row.Timestamp.ToString("HH:mm:ss.fff"), ChannelValueToString(row.Channel1Value), ChannelValueToString(row.Channel2Value), ChannelValueToString(row.Channel3Value), ChannelValueToString(row.Channel4Value), ChannelValueToString(row.UValue), ChannelValueToString(row.IValue), ChannelValueToString(row.RValue), ChannelValueToString(row.PValue), ChannelValueToString(row.PtcValue) };
                            // After the first row, parameter columns are written relative to the
                            // preceding row. For example, values 5, 5, 7 across three rows are
                            // written as 5, empty, 7.
                            if (previousRow != null)
                            {
                                values.AddRange(AddOsciParameterChanges(row, previousRow));
                            }
                            else
                            {
                                // The first row lists every parameter value, with null written as
                                // an empty cell.
                                values.AddRange(row.OsciParameterValueModels.Select(x => x.Value?.ToString() ?? ""));
                            }

                            sw.WriteLine(GenerateLine(values.ToArray()));
                        }

                        sw.Flush();
                        sw.Close();
                    }
                    return new SuccessReturnModel { Success = true };
                }
                else
                {
                    return new SuccessReturnModel { ErrorReason = _localizationService.GetString(() => StatusInformation.SaveFileDialogCanceled) };
                }
            }

            // This reason is the raw StatusInformation value and is not passed through the
            // localization service.
            return new SuccessReturnModel { ErrorReason = StatusInformation.NoDataPresent };
        }

        /// <summary>
        /// Writes the metadata block: GUI version, core, emitter and detector lines, and the export
        /// date. Each device line is written only when its parameter list exists, so with no
        /// connected device only the version and date lines appear.
        /// </summary>
        private void GenerateHeader(StreamWriter sw)
        {
            sw.Write("#GUI Version: ");
            sw.WriteLine(Common.Utils.Utilities.Version.VersionNumber);

            var device = ServiceContext.ConnectedDevice;
            // Only the first active group of each type is used; any further active groups are
            // ignored.
            var detectorGroup = device?.GetAllParameterGroups().FirstOrDefault(x => x.ParameterGroupType == Common.Utils.Enums.ParameterGroupType.Detector && x.IsActive);
            var emitterGroup = device?.GetAllParameterGroups().FirstOrDefault(x => x.ParameterGroupType == Common.Utils.Enums.ParameterGroupType.Emitter && x.IsActive);
            string? coreParameters = GetParameters(ServiceContext.ConnectedDevice?.Parameters);
            string? emitterParameters = GetParameters(emitterGroup?.Parameters);
            string? detectorParameters = GetParameters(detectorGroup?.Parameters);

            // GetParameters returns null only for a missing list. An empty list gives an empty
            // string, so the line is still written with nothing after the label.
            if (coreParameters != null)
            {
                sw.WriteLine("#Core: " + coreParameters);
            }
            if (emitterParameters != null)
            {
                // The emitter type falls back to " - " when the parameter is missing or is not a
                // dropdown parameter.
                var emitterType = (emitterGroup?.Parameters.FirstOrDefault(x => x.Id == Common.Utils.Enums.ParameterNameLists.EmitterParameterIds.EmitterType) as StringValueDropdownParameter)?.CurrentValueText ?? " - ";
                var acModeParameter = emitterGroup?.Parameters.FirstOrDefault(x => x.Id == Common.Utils.Enums.ParameterNameLists.EmitterParameterIds.AlternatingCurrentMode) as BooleanParameter;
                string acModeParameterInfo = string.Empty;
                if (acModeParameter != null)
                {
                    // Appended to the emitter line, for example as ", <name> = True".
                    acModeParameterInfo = ", " + acModeParameter?.Name + " = " + acModeParameter?.Value;
                }

                sw.WriteLine("#Emitter: " + emitterType + ", " + emitterParameters + acModeParameterInfo);
            }
            if (detectorParameters != null)
            {
                var detectorType = (detectorGroup?.Parameters.FirstOrDefault(x => x.Id == Common.Utils.Enums.ParameterNameLists.DetectorParameterIds.DetectorType) as StringValueDropdownParameter)?.CurrentValueText ?? " - ";
                // Without a DeviceId parameter, an empty byte array is passed to the detector
                // lookup.
                byte[] deviceIdByteArray = detectorGroup?.Parameters.FirstOrDefault(x => x.Id == Common.Utils.Enums.ParameterNameLists.CommonParameterIds.DeviceId)?.GetBytesFromValue() ?? new byte[0];
                var detectorName = Common.Utils.Utilities.DetectorTypeTools.GetByDeviceID(deviceIdByteArray);
                sw.WriteLine("#Detector: " + detectorName.ToString() + ", " + detectorType + ", " + detectorParameters);
            }
            var date = System.DateTime.Today;
            // Today is the date of the export, not of the samples.
            sw.WriteLine("#Date: " + date.ToString("yyyy-MM-dd"));

        }

        /// <summary>
        /// Builds "name: value" pairs for software version, hardware version and serial number,
        /// joined by ", ". Parameters that are absent or hold null are skipped, so the result can
        /// be an empty string.
        /// </summary>
        private string? GetParameters(List<IBaseParameter>? parameters)
        {
            string? parameterInfo = null;
            if (parameters != null)
            {
                var values = new List<string>();
                var versionParameter = parameters.FirstOrDefault(x => x.Id == Common.Utils.Enums.ParameterNameLists.CommonParameterIds.SoftwareVersion);
                var hardwareParameter = parameters.FirstOrDefault(x => x.Id == Common.Utils.Enums.ParameterNameLists.CommonParameterIds.HardwareVersion);
                var snParam = parameters.FirstOrDefault(x => x.Id == Common.Utils.Enums.ParameterNameLists.CommonParameterIds.SerialNumber);

                AddParameterValue(values, versionParameter);
                AddParameterValue(values, hardwareParameter);
                AddParameterValue(values, snParam);

                parameterInfo = string.Join(", ", values);
            }
            return parameterInfo;
        }

        private void AddParameterValue(List<string> values, IBaseParameter param)
        {
            if (param != null && param.GetValue() != null)
            {
                // Values are trimmed of surrounding whitespace before being written.
                values.Add(param.Name + ": " + param.GetValue()?.ToString()?.Trim());
            }
        }

        private string ChannelValueToString(double channelValue)
        {
            return channelValue.ToString() ?? "";
        }

        /// <summary>
        /// Produces one cell per parameter of currentData and pairs entries by index, so
        /// previousData must hold at least as many parameter entries. Changed values are written
        /// and unchanged ones become empty cells.
        /// </summary>
        private List<string> AddOsciParameterChanges(OsciDataModel currentData, OsciDataModel previousData)
        {
            var valueChanges = new List<string>();
            for (int i = 0; i < currentData.OsciParameterValueModels.Count; i++)
            {
                var currentValue = currentData.OsciParameterValueModels[i].Value;
                var previousValue = previousData.OsciParameterValueModels[i].Value;

                if (!ValuesAreEqual(currentValue, previousValue))
                {
                    valueChanges.Add(currentValue?.ToString() ?? "");
                }
                else
                {
                    valueChanges.Add(string.Empty);
                }
            }

            return valueChanges;
        }

        /// <summary>
        /// Nulls are handled first so that Equals is only called on a non-null value. object.Equals
        /// on boxed values compares by type and value, so a boxed int 5 equals another boxed int 5
        /// but not a boxed long 5.
        /// </summary>
        private bool ValuesAreEqual(object val1, object val2)
        {
            if (val1 == null && val2 == null)
                return true;

            if (val1 == null && val2 != null)
                return false;

            if (val1 != null && val2 == null)
                return false;

            return val1.Equals(val2);
        }

        private string GenerateLine(string[] items)
        {
            StringBuilder sb = new StringBuilder();
            // Items are joined with the separator from the shared settings, so changing that
            // setting changes every line of the file.
            sb.AppendJoin(ServiceContext.Settings.CsvSeperator, items);
            return sb.ToString();
        }
    }
}
