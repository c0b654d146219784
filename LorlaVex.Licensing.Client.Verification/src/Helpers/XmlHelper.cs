using System;
using System.Text;
using System.IO;
using System.Xml;

namespace LorlaVex.Licensing.Client.Verification.Helpers
{
    /// <summary>
    /// A utility to read and write your XML to the byte streams needed for signing/verification.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public static class XmlHelper
    {
        public static byte[] GetXmlBytes(XmlDocument doc)
        {
            // GetBuffer returns the stream's whole internal array, which can be longer than the
            // bytes actually written, so the result may end with trailing zero bytes.
            MemoryStream ms = new MemoryStream();
            XmlWriterSettings settings = GetXmlWriterSettings();
            using (XmlWriter xw = XmlWriter.Create(ms, settings))
            {
                doc.WriteTo(xw);
            }
            return ms.GetBuffer();
        }

        /// <summary>
        /// Accessor method on the standard Xml settings that are used when reading and writing
        /// Xml documents.
        /// </summary>
        public static XmlWriterSettings GetXmlWriterSettings()
        {
            // The UTF-8 encoding is created without a byte-order mark, and the indentation
            // settings shape the exact bytes, so changing them changes any bytes compared against
            // a signature.
            return new XmlWriterSettings
            {
                Indent = true,
                IndentChars = "  ",
                Encoding = new UTF8Encoding(false)
            };
        }

       /// <summary>
       /// Returns the decoded hash key of the signature element and removes that element from the document.
       /// </summary>
        public static byte[] GetSignature(XmlDocument doc)
        {
            if(doc == null)
            {
                return null;
            }
            
            byte[] ret;
            
           
            XmlNode signature = null;
            // Takes the first signature element anywhere in the document; the code assumes it
            // exists and has a hash_key child with text.
            signature = doc.SelectSingleNode("//signature");

            XmlNode hash_key_node = signature.SelectSingleNode("hash_key");
            ret = Convert.FromBase64String(hash_key_node.FirstChild.InnerText);
            // The signature element is removed after decoding so the remaining document can be
            // serialized for verification without it.
            signature.ParentNode.RemoveChild(signature);

            return ret;
        }
        
        
    }
}
