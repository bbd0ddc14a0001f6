/*
 * Wraps an RSA public key held as a base64 string and offers two operations on it.
 * PublicKeyDecrypt hands the key and the ciphertext to a native routine and decodes the bytes it
 * returns as UTF-8. Verify checks a base64 SHA-1 RSA signature in managed code, rebuilding the key
 * parameters with ConvertFromPublicKey. Both catch every exception and report failure as an empty
 * string or false.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace ClassLibrary
{
    /// <summary>
    ///CRSA 的摘要说明
    /// </summary>
    public class CRSA
    {
        public CRSA(string publickey)
        {
            m_PublicKey = publickey;
        }

        /// <summary>
        /// Native entry point that writes its result into the caller's ReturnValue, whose byte
        /// buffer is marshalled as a fixed 1024-byte array.
        /// </summary>
        [DllImport("PPPayRSA.dll", EntryPoint = "PublicKeyDecrypt")]
        static extern private void PublicKeyDecrypt(char[] key, char[] content, ref CRSA.ReturnValue returnValue);

        public struct ReturnValue
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1024)]
            public byte[] m_Value;
            public uint m_Length;
        }

        public string PublicKeyDecrypt(string content)
        {
            try
            {
                ReturnValue ret = new ReturnValue();
                PublicKeyDecrypt(m_PublicKey.ToCharArray(), content.ToCharArray(), ref ret);
                // Only the first m_Length bytes are decoded. A length beyond the 1024-byte buffer
                // makes GetString throw, and the catch turns that into an empty string.
                return Encoding.UTF8.GetString(ret.m_Value, 0, Convert.ToInt32(ret.m_Length));
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        public bool Verify(string content,string signedString)
        {
            try
            {
                byte[] contentArray = Encoding.UTF8.GetBytes(content);
                // A signature that is not valid base64 throws here, and Verify then returns false.
                byte[] signedStringArray = Convert.FromBase64String(signedString);

                RSAParameters rsaParameters = ConvertFromPublicKey(m_PublicKey);
                RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
                rsa.ImportParameters(rsaParameters);
                SHA1 sh = new SHA1CryptoServiceProvider();
                return rsa.VerifyData(contentArray, sh, signedStringArray);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private RSAParameters ConvertFromPublicKey(string pemFileConent)
        {
            byte[] keyData = Convert.FromBase64String(pemFileConent);
            // Needs at least 162 bytes because the exponent copy below reads bytes 159 to 161.
            if (keyData.Length < 162)
            {
                throw new ArgumentException("pem file content is incorrect.");
            }

            byte[] pemModulus = new byte[128];
            byte[] pemPublicExponent = new byte[3];
            // The modulus is read as the 128 bytes starting at offset 29 and the exponent as the 3
            // bytes starting at offset 159. A key laid out any other way yields wrong parameters,
            // and Verify returns false.
            Array.Copy(keyData, 29, pemModulus, 0, 128);
            Array.Copy(keyData, 159, pemPublicExponent, 0, 3);

            RSAParameters para = new RSAParameters
            {
                Modulus = pemModulus,
                Exponent = pemPublicExponent
            };
            return para;
        }

        /// <summary>
        /// Set only by the constructor, and read by both operations.
        /// </summary>
        private string m_PublicKey = string.Empty;
    }
}
