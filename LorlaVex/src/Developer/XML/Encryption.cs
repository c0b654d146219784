using System;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace LorlaVex.Developer.XML
{
    /// <summary>
    /// Symmetric XML encryption of the keyed parts of a licence file.
    /// </summary>
    public static class Encryption
    {
        #region API

        /// <summary>
        /// Builds a TripleDES key from its hexadecimal text.
        /// </summary>
        /// <param name="hexKey">The key's bytes as hex digits, two per byte.</param>
        /// <returns>A TripleDES whose key is those bytes.</returns>
        public static TripleDES KeyFromString(string hexKey)
        {
            byte[] key = new byte[hexKey.Length / 2];
            for (int i = 0; i < key.Length; ++i)
            {
                key[i] = Convert.ToByte(hexKey.Substring(i * 2, 2), 16);
            }

            TripleDES tripleDes = TripleDES.Create();
            tripleDes.Key = key;
            return tripleDes;
        }

        /// <summary>
        /// Decrypts, in place, every encrypted element of the document that was encrypted under
        /// the given key name.
        /// </summary>
        /// <param name="doc">The document to decrypt.</param>
        /// <param name="keyName">The name the encrypted elements give their key.</param>
        /// <param name="key">The key itself.</param>
        public static void DecryptXml(XmlDocument doc, string keyName, TripleDES key)
        {
            EncryptedXml encryptedXml = new EncryptedXml(doc);
            encryptedXml.AddKeyNameMapping(keyName, key);
            encryptedXml.DecryptDocument();
        }

        #endregion API
    }
}
