/*
 * Static helpers that turn bytes into Base64 and strings into hex and back, and pass file-name and
 * file-content encryption on to StringBlur and RC4Blur with a key the caller supplies.
 */
using System;
using UnityEngine;
using System.Text;

namespace CLoader
{
    public class CLoadBlur
    {
        public static string ToBase64String(byte[] bytes)
        {
            return Convert.ToBase64String(bytes);
        }

        public static Byte[] FromBase64String(string rbytes)
        {
            return Convert.FromBase64String(rbytes);
        }

        public static string ConvertStringToHex(string strASCII, string separator = null)
        {
            var hex = new StringBuilder();

            foreach (char item in strASCII)
            {
                // Each char becomes at least two uppercase hex digits plus the separator, so "AB"
                // with "-" gives "41-42-". Only chars below 0x100 stay at two digits, and only
                // those read back through ConvertHexToString.
                hex.Append(string.Format("{0:X2}", Convert.ToInt32(item)));
                hex.Append(separator ?? string.Empty);
            }

            return hex.ToString();
        }

        public static string ConvertHexToString(string HexValue, string separator = null)
        {
            HexValue = string.IsNullOrEmpty(separator) ? HexValue : HexValue.Replace(separator, string.Empty);

            var strValue = new StringBuilder();

            while (HexValue.Length > 0)
            {
                // Takes two digits at a time, so an odd digit count leaves one char behind and
                // makes Substring throw.
                strValue.Append(Convert.ToChar(Convert.ToUInt32(HexValue.Substring(0, 2), 16)).ToString());
                HexValue = HexValue.Substring(2);
            }

            return strValue.ToString();
        }

        public static string EnblurFileName(string fileName, string key)
        {
            // Base64 output can contain '/', which cannot appear in a file name. '-' is not in the
            // Base64 alphabet, so DeblurFileName can turn it back without ambiguity.
            return StringBlur.Enblur(fileName, key).Replace('/', '-');
        }

        public static string DeblurFileName(string fileName,string key)
        {
            return StringBlur.Deblur(fileName.Replace('-', '/'), key);
        }

        public static byte[] EnblurFile(byte[] file, string key)
        {
            return RC4Blur.Enblur(file, key);
        }

        public static byte[] DeblurFile(byte[] file, string key)
        {
            return RC4Blur.Deblur(file, key);
        }
    }
}
