/*
 * Identifies the detector type from a four-byte device id by checking two of its middle bytes.
 */
using System;
using System.Linq;
using ElbeLix.EvalKit.Common.Utils.Enums;

namespace ElbeLix.EvalKit.Common.Utils.Utilities
{
    public static class DetectorTypeTools
    {
        public static DetectorType? GetByDeviceID(byte[] deviceId)
        {
            if (deviceId.Length == 4)
            {
                // After the reversal, indices 1 and 2 hold the input's bytes 2 and 1. Any other
                // length or value pair returns null.
                deviceId = deviceId.Reverse().ToArray();

                if (deviceId[1] == 0x20 && deviceId[2] == 0x02)
                {
                    return DetectorType.Pyro;
                }
                else if (deviceId[1] == 0x20 && deviceId[2] == 0x03)
                {
                    return DetectorType.Thermopile;
                }
            }
            return null;
        }
    }
}
