namespace ElbeLix.EvalKit.Common.Utils.Enums
{
    /// <summary>
    /// Filter of a channel, as the values of its filtertype dropdown (-1, off, is cast to no member).
    /// </summary>
    public enum FilterType
    {
        /// <summary>
        /// The values are fixed by the dropdown; renumbering breaks the cast.
        /// </summary>
        Lowpass = 0,
        Highpass = 1,
        Bandpass = 2,
        Bandstop = 3
    }
}
