/*
 * Encrypts and decrypts strings with TripleDES, producing and accepting Base64 text. The ASCII
 * bytes of key serve as both the key and the IV, so Decrypt recovers the text only when given the
 * same key string. The key must also encode to a length that TripleDES accepts.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace BRIVONOR.UTIL
{
	/// <summary>
	/// Funcões 3DES para proteção dos arquivos de config.
	/// </summary>
	public class Criptografia
	{
        public static string Encrypt(string decodedData, string key)
        {
            byte[] buff, buff2, buff3;
            buff = System.Text.Encoding.ASCII.GetBytes(decodedData);
            buff2 = System.Text.Encoding.ASCII.GetBytes(key);
            buff3 = System.Text.Encoding.ASCII.GetBytes(key);

            // The ciphertext length is taken from Position after FlushFinalBlock has written the
            // padded last block, so the output is rounded up to the next multiple of 8 bytes: 10
            // bytes of input give 16, and 8 bytes also give 16.
            MemoryStream stream = new MemoryStream(1024);
            TripleDESCryptoServiceProvider des = new TripleDESCryptoServiceProvider();
            CryptoStream encStream = new CryptoStream(stream, des.CreateEncryptor(buff2, buff3), CryptoStreamMode.Write);

            encStream.Write(buff, 0, buff.Length);
            encStream.FlushFinalBlock();

            byte[] encryptedContents = new byte[stream.Position];
            stream.Position = 0;
            stream.Read(encryptedContents, 0, encryptedContents.Length);
            encStream.Close();

            return System.Convert.ToBase64String(encryptedContents);

        }
        /// <summary>
        /// Invalid Base64 throws FormatException, and a wrong key can fail the padding check with
        /// CryptographicException; callers such as VerifyDecryptLicense treat these exceptions as
        /// corrupt data. The plaintext is read with StreamReader's default UTF-8, which for ASCII
        /// text gives the same string.
        /// </summary>
        public static string Decrypt(string encodedData, string key)
        {
            byte[] buff = System.Convert.FromBase64String(encodedData);
            byte[] buff2 = System.Text.Encoding.ASCII.GetBytes(key);
            byte[] buff3 = System.Text.Encoding.ASCII.GetBytes(key);
            MemoryStream stream = new MemoryStream(buff.Length);
            TripleDESCryptoServiceProvider des = new TripleDESCryptoServiceProvider();
            CryptoStream encStream = new CryptoStream(stream, des.CreateDecryptor(buff2, buff3), CryptoStreamMode.Read);

            // The data must be written and the position reset before ReadToEnd, because the
            // CryptoStream reads from the memory stream's current position.
            stream.Write(buff, 0, buff.Length);
            stream.Position = 0;
            string s = new StreamReader(encStream).ReadToEnd();

            encStream.Close();

            return s;
        }
	}
}
