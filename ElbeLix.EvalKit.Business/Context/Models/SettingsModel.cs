namespace ElbeLix.EvalKit.Business.Context.Models
{
    /// <summary>
    /// The user settings, saved as XML in the user's application data folder.
    /// </summary>
    public class SettingsModel
    {
        /// <summary>
        /// Two-letter ISO name of the language of the app.
        /// </summary>
        public string Culture { get; set; } = string.Empty;

        /// <summary>
        /// Asks to save the measured data when the oscilloscope stops.
        /// </summary>
        public bool AutoRecorder { get; set; }

        /// <summary>
        /// Separator of the values in the exported CSV files.
        /// </summary>
        public string CsvSeperator { get; set; } = ";";
    }
}
