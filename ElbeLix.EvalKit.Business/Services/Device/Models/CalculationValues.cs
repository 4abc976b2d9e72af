/*
 * Holds a DetectorType together with the double values R1, R2, R5 to R8, URef, URef2 and URefADC
 * as settable properties, with no logic or checks.
 */
using ElbeLix.EvalKit.Common.Utils.Enums;

namespace ElbeLix.EvalKit.Business.Services.Device.Models
{
    public class CalculationValues
    {
        public DetectorType DetectorType { get; set; }
        public double R1 { get; set; }
        public double R2 { get; set; }
        public double R5 { get; set; }
        public double R6 { get; set; }
        public double R7 { get; set; }
        public double R8 { get; set; }
        public double URef { get; set; }
        public double URef2 { get; set; }
        public double URefADC { get; set; }
    }
}
