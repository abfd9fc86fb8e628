/*
 * Hashes a string's ASCII bytes with MD5 and returns the 16-byte digest as Base64 text of 24
 * characters.
 */
namespace BRIVONOR.UTIL
{
    using System;
    using System.Security.Cryptography;
    using System.Text;

    public class HashAndConversion
    {
        public static string HashBase64(string s)
        {
            byte[] encodedMessage = Encoding.ASCII.GetBytes(s);
            return Convert.ToBase64String(new MD5CryptoServiceProvider().ComputeHash(encodedMessage));
        }
    }
}
