namespace ElbeLix.EvalKit.Common.Utils.Enums
{
    /// <summary>
    /// The four detector channels of the oscilloscope.
    /// </summary>
    public enum Channels
    {
        /// <summary>
        /// Channel1 is 0, so each value is one less than the number in its name.
        /// </summary>
        Channel1,
        Channel2,
        Channel3,
        Channel4
    }
}
