/*
 * Adds channel-specific ids on top of the inherited common ones. Through inheritance,
 * ChannelParameterIds.DeviceId and the other common ids resolve to the same strings.
 */
namespace ElbeLix.EvalKit.Common.Utils.Enums;
public static partial class ParameterNameLists
{
    /// <summary>
    /// Class holding the ids (names used in sensulog config xmls) of the channel parameters.
    /// </summary>
    public class ChannelParameterIds : CommonParameterIds
    {
        /// <summary>
        /// The ids mix camelCase ("lowerCutoffFrequency") with all-lowercase forms ("filtertype"),
        /// so exact-case comparisons must use these spellings.
        /// </summary>
        public static string LowerCutoffFrequency
        {
            get { return "lowerCutoffFrequency"; }
        }
        public static string UpperCutoffFrequency
        {
            get { return "upperCutoffFrequency"; }
        }
        public static string FilterType
        {
            get { return "filtertype"; }
        }
        public static string ComputedGain
        {
            get { return "computedGain"; }
        }
        public static string ComputedOffset
        {
            get { return "computedOffset"; }
        }
        public static string CWL
        {
            get { return "cwl"; }
        }
        public static string HW
        {
            get { return "hw"; }
        }
    }
}
