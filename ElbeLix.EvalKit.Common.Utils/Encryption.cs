/*
 * Provides a fixed Password string and an MD5 helper that returns the hash as hex text.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace ElbeLix.EvalKit.Common.Utils
{
    public class Encryption
    {
        public static string Password
        {
            get { return "PASSWORD_PLACEHOLDER"; }
        }
        public static string CreateMD5Hash(string input)
        {
            // Use input string to calculate MD5 hash
            using (MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                // ASCII encoding turns non-ASCII characters into '?', so differing non-ASCII
                // inputs can produce the same hash.
                byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
                return Convert.ToHexString(md5.ComputeHash(inputBytes));
            }
        }
    }
}
