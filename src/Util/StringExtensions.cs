using System;
using System.Security.Cryptography;
using System.Text;

namespace TalroLia.Util.Types
{
    public static class StringExtensions
    {
        /// <summary>
        /// The MD5 hash of the UTF-8 bytes of the text, as lowercase hexadecimal.
        /// </summary>
        public static string ComputeMd5Hash(this string text)
        {
            return Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(text)));
        }
    }
}
