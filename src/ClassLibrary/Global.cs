/*
 * Computes a lowercase hexadecimal MD5 digest of a string's UTF-8 bytes. It also holds Platform, a
 * shared static integer that any code can change and that starts at 3.
 */
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using ClassLibrary;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;


namespace ClassLibrary
{
    public class Global
    {
        public static string HashToMD5Hex(string sourceStr)
        {
            byte[] bytesIn = System.Text.Encoding.UTF8.GetBytes(sourceStr);
            using (MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider())
            {
                byte[] bytesOut = md5.ComputeHash(bytesIn);
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < bytesOut.Length; i++)
                {
                    // Each byte becomes two lowercase hex digits, so the 16-byte digest gives a
                    // 32-character string; byte 10 becomes 0a.
                    sb.Append(bytesOut[i].ToString("x2"));
                }
                return sb.ToString();
            }
        }

        public static int Platform = 3;

    }
}
