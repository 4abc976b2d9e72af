/*
 * Base set of id strings inherited by the channel, core and emitter id classes. Each property
 * returns a constant literal.
 */
namespace ElbeLix.EvalKit.Common.Utils.Enums;
public static partial class ParameterNameLists
{
    /// <summary>
    /// Class holding the ids (names used in sensulog config xmls) of the common parameters.
    /// </summary>
    public class CommonParameterIds
    {
        public static string DeviceId
        {
            get { return "deviceid"; }
        }
        public static string SerialNumber
        {
            get { return "serialnumber"; }
        }
        public static string SoftwareVersion
        {
            get { return "softwareversion"; }
        }
        public static string HardwareVersion
        {
            get { return "hardwareversion"; }
        }
        public static string SuppliedVoltage
        {
            get { return "suppliedvoltage"; }
        }
        /// <summary>
        /// The Error property returns the plural id "errors", so the property name and the id
        /// differ.
        /// </summary>
        public static string Error
        {
            get { return "errors"; }
        }
        public static string Status
        {
            get { return "status"; }
        }
    }
}
