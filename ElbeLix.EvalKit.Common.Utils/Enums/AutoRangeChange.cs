namespace ElbeLix.EvalKit.Common.Utils.Enums
{
    /// <summary>
    /// The step an auto range took last.
    /// </summary>
    public enum AutoRangeChange
    {
        /// <summary>
        /// Unchanged is 0, the default of an unset field.
        /// </summary>
        Unchanged,
        GainIncreased,
        GainDecreased,
        OffsetIncreased,
        OffsetDecreased
    }
}
