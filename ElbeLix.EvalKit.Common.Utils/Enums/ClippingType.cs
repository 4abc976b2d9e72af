namespace ElbeLix.EvalKit.Common.Utils.Enums
{
    /// <summary>
    /// Which limits of the ADC range the raw values of a channel reach (auto range).
    /// </summary>
    public enum ClippingType
    {
        /// <summary>
        /// None is 0, the default of an unset field.
        /// </summary>
        None,
        Upper,
        Lower,
        Both
    }
}
