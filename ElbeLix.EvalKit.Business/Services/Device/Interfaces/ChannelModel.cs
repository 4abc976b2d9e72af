namespace ElbeLix.EvalKit.Business.Services.Device.Interfaces
{
    /// <summary>
    /// A value the oscilloscope can show (channel, its RMS or peak-to-peak value, U, I, P, R, a formula).
    /// </summary>
    public class ChannelModel
    {
        /// <summary>
        /// Defaults to an empty string, so a new instance never starts out holding null.
        /// </summary>
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Unit { get; set; } = string.Empty;
    }
}
