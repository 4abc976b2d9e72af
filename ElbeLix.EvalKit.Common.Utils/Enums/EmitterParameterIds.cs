/*
 * Adds emitter ids to the inherited common ones: enable, type, power limits, a set of
 * single-letter ids with "high" counterparts, and a chopper frequency id.
 */
namespace ElbeLix.EvalKit.Common.Utils.Enums;
public static partial class ParameterNameLists
{
    /// <summary>
    /// Class holding the ids (names used in sensulog config xmls) of the emitter parameters.
    /// </summary>
    public class EmitterParameterIds : CommonParameterIds
    {
        public static string Enable
        {
            get { return "enable"; }
        }
        public static string EmitterType
        {
            get { return "emittertype"; }
        }
        public static string Power
        {
            get { return "power"; }
        }
        public static string MaxPower
        {
            get { return "maxpower"; }
        }
        /// <summary>
        /// The id is "alternatingcurrent", without the "mode" that appears in the property name.
        /// </summary>
        public static string AlternatingCurrentMode
        {
            get { return "alternatingcurrent"; }
        }
        public static string P
        {
            get { return "p"; }
        }
        public static string U
        {
            get { return "u"; }
        }
        public static string R
        {
            get { return "r"; }
        }
        public static string I
        {
            get { return "i"; }
        }
        /// <summary>
        /// Each High property returns the matching single-letter id followed by "high", for example
        /// "p" becomes "phigh".
        /// </summary>
        public static string PHigh
        {
            get { return "phigh"; }
        }
        public static string UHigh
        {
            get { return "uhigh"; }
        }
        public static string RHigh
        {
            get { return "rhigh"; }
        }
        public static string IHigh
        {
            get { return "ihigh"; }
        }
        /// <summary>
        /// The property named ChopperFrequency maps to the plain id "frequency".
        /// </summary>
        public static string ChopperFrequency
        {
            get { return "frequency"; }
        }
    }
}
