namespace ElbeLix.EvalKit.Common.Utils.Enums
{
    /// <summary>
    /// Kind of a parameter group (board or part of a board). The names are compared as text
    /// with the interface field of the firmware files, so they are written as there.
    /// </summary>
    public enum ParameterGroupType
    {
        /// <summary>
        /// Renaming a member changes the text it is compared with.
        /// </summary>
        None,
        Core,
        Emitter,
        Detector,
        Channel,
        PTC,
        Oscilloscope
    }
}
