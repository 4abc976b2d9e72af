namespace ElbeLix.EvalKit.Common.Utils.Enums
{
    /// <summary>
    /// Technology of a detector board (catalog Technology, calculation values files).
    /// </summary>
    public enum DetectorType
    {
        /// <summary>
        /// Enum.TryParse of a catalog Technology text that matches no member leaves Pyro, the
        /// default.
        /// </summary>
        Pyro,
        Thermopile,
        UDP
    }
}
