/*
 * Turns a hex string into bytes, reading two characters for each byte.
 */
using System;
using System.Linq;

namespace ElbeLix.EvalKit.Common.Utils.Utilities
{
  public static class EncodingUtils
  {
    //Das Hex-String Format in ein Byte-Array konvertieren
    public static byte[] HexStringToByteArray(string hex)
    {
      // "0A1f" gives {0x0A, 0x1F}. An odd length throws on the last two-character Substring.
      return Enumerable.Range(0, hex.Length).Where(x => x % 2 == 0).Select(x => Convert.ToByte(hex.Substring(x, 2), 16)).ToArray();
    }
  }
}
