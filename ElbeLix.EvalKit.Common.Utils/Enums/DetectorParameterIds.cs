namespace ElbeLix.EvalKit.Common.Utils.Enums;
public static partial class ParameterNameLists
{
    /// <summary>
    /// Class holding the ids (names used in sensulog config xmls) of the detecotr parameters.
    /// </summary>
    public class DetectorParameterIds : CommonParameterIds
    {
        /// <summary>
        /// Same text as the core and emitter "enable" id.
        /// </summary>
        public static string Enable
        {
            get { return "enable"; }
        }
        public static string DetectorType
        {
            get { return "detectortype"; }
        }
        /// <summary>
        /// Lowercase, as in the config files; the comparison is case-sensitive.
        /// </summary>
        public static string ChannelCount
        {
            get { return "channelcount"; }
        }
    }
}
