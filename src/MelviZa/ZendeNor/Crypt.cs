/*
 * Converts strings to and from base64 Triple DES ciphertext in CBC mode with PKCS7 padding. Key
 * and IV are passed as base64 strings, and decryptTripleDES reverses encryptTripleDES only when it
 * is given the same key and IV.
 */
using UnityEngine;
using System;
using System.Text;
using System.Security.Cryptography;

namespace ZendeNor
{
    public static class Crypt
    {
        /// <summary>
        /// takes a string and encrypts it using triple DES.
        /// </summary>
        public static string encryptTripleDES( string val, string key, string iv )
        {
			var encoder = new ASCIIEncoding();
            byte[] utfBytes = encoder.GetBytes( val );
            TripleDES tdes = TripleDES.Create();
            // The IV and key are decoded from base64 here. Text that is not valid base64 throws
            // FormatException, and a decoded length Triple DES does not accept throws when
            // assigned.
            tdes.IV = Convert.FromBase64String( iv );
            tdes.Key = Convert.FromBase64String( key );
            tdes.Mode = CipherMode.CBC;
            tdes.Padding = PaddingMode.PKCS7;
            ICryptoTransform transform = tdes.CreateEncryptor();
            byte[] encryptedBytes = transform.TransformFinalBlock( utfBytes, 0, utfBytes.Length );

            return Convert.ToBase64String( encryptedBytes );
        }

        /// <summary>
        /// takes an encrypted string and decrypts it using triple DES.
        /// </summary>
        public static string decryptTripleDES( string val, string key, string iv )
        {
            // The input must be base64 ciphertext. A wrong key or IV usually fails the PKCS7
            // padding check in TransformFinalBlock with a CryptographicException.
            byte[] encodedBytes = Convert.FromBase64String( val );
            TripleDES tdes = TripleDES.Create();
            tdes.IV = Convert.FromBase64String( iv );
            tdes.Key = Convert.FromBase64String( key );
            tdes.Mode = CipherMode.CBC;
            tdes.Padding = PaddingMode.PKCS7;
            ICryptoTransform transform = tdes.CreateDecryptor();
            byte[] decryptedBytes = transform.TransformFinalBlock( encodedBytes, 0, encodedBytes.Length );

            return Encoding.UTF8.GetString( decryptedBytes );
        }
    }
}
