/*
 * Adds core ids to the inherited common ones: enable, mode and connected devices, plus four
 * numbered groups of auto-mode start address, auto-mode length and poll rate. Each group's ids
 * share the digit suffix 1 to 4.
 */
namespace ElbeLix.EvalKit.Common.Utils.Enums;
public static partial class ParameterNameLists
{
    /// <summary>
    /// Class holding the ids (names used in sensulog config xmls) of the core parameters.
    /// </summary>
    public class CoreParameterIds : CommonParameterIds
    {
        /// <summary>
        /// Enable is also declared with the same value on the emitter ids. These are separate
        /// members, because each class derives from CommonParameterIds and not from the others.
        /// </summary>
        public static string Enable
        {
            get { return "enable"; }
        }
        public static string Mode
        {
            get { return "mode"; }
        }
        public static string ConnectedDevices
        {
            get { return "connecteddevices"; }
        }
        /// <summary>
        /// Numbered ids differ only in their final digit, so code that builds them from an index
        /// must produce "1" to "4".
        /// </summary>
        public static string AutoModeStartAddress1
        {
            get { return "automodestartaddress1"; }
        }
        public static string AutoModeStartAddress2
        {
            get { return "automodestartaddress2"; }
        }
        public static string AutoModeStartAddress3
        {
            get { return "automodestartaddress3"; }
        }
        public static string AutoModeStartAddress4
        {
            get { return "automodestartaddress4"; }
        }
        public static string AutoModeLength1
        {
            get { return "automodelength1"; }
        }
        public static string AutoModeLength2
        {
            get { return "automodelength2"; }
        }
        public static string AutoModeLength3
        {
            get { return "automodelength3"; }
        }
        public static string AutoModeLength4
        {
            get { return "automodelength4"; }
        }
        /// <summary>
        /// The poll rate ids use camelCase "pollRate", while the other ids in this class are all
        /// lowercase, so exact-case comparisons must keep this spelling.
        /// </summary>
        public static string PollRate1
        {
            get { return "pollRate1"; }
        }
        public static string PollRate2
        {
            get { return "pollRate2"; }
        }
        public static string PollRate3
        {
            get { return "pollRate3"; }
        }
        public static string PollRate4
        {
            get { return "pollRate4"; }
        }
    }
}
