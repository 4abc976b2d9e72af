namespace ElbeLix.EvalKit.Common.Utils.Enums
{
    /// <summary>
    /// What an auto mode frame carries, told by its first four bytes: the measurement block of the detector (slot 1),
    /// the emitter voltage (slot 2) and current (slot 3), slot 4, or the error register. U and I also name those quantities.
    /// </summary>
    public enum AutoModeMessageType
    {
        /// <summary>
        /// Member order sets the values 0 to 4; inserting a member shifts the later ones.
        /// </summary>
        Measurement,
        U,
        I,
        Amplitude4,
        Error
    }
}
