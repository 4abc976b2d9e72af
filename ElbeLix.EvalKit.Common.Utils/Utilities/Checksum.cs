/*
 * Builds a one-byte checksum that makes the message bytes plus the checksum sum to zero modulo
 * 256.
 */
namespace ElbeLix.EvalKit.Common.Utils.Utilities
{
  public static class Checksum
  {
    public static byte Calculate(byte[] wholeMessage)
    {
      byte tmp = 0;

      foreach (byte b in wholeMessage)
      {
        tmp += b;
      }
      // Example: bytes 1 and 2 sum to 3, and ~(3 - 1) is 253; 3 + 253 is 256.
      tmp = (byte)~(tmp - 1);

      return tmp;
    }

    public static bool Check(byte[] wholeMessage, byte checksum)
    {
      return Calculate(wholeMessage) == checksum;
    }

  }
}
