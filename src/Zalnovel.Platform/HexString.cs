using System;
using System.Linq;

namespace Zalnovel.Platform
{
    public static class HexString
    {
        /// <summary>
        /// A non-empty run of hex digits of even length, two digits a byte.
        /// </summary>
        public static bool IsHexString(string value)
        {
            return !string.IsNullOrEmpty(value) && value.Length % 2 == 0 && value.All(Uri.IsHexDigit);
        }
    }
}
