/*
 * Rounds a nullable double and passes null through unchanged.
 */
using System;

namespace ElbeLix.EvalKit.Common.Utils.Utilities
{
    public static class MathTools
    {
        public static double? Round(double? input, int decimalPlaces = 0)
        {
            if (!input.HasValue)
            {
                return input;
            }
            else
            {
                // Math.Round rounds midpoints to even by default, so 2.5 gives 2.
                return Math.Round(input.Value, decimalPlaces);
            }
        }
    }
}
