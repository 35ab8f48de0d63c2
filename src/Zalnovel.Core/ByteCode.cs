using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Zalnovel.Core
{
    /// <summary>
    /// Writes values into byte segments.
    /// </summary>
    public static class ByteCode
    {
        /// <summary>
        /// The value as four bytes, least significant first.
        /// </summary>
        public static void Append(List<byte> data, int value)
        {
            for (int shift = 0; shift < 32; shift += 8) data.Add((byte)(value >> shift));
        }

        /// <summary>
        /// A constant (HNext.IsConstant) as a variant: a type byte, then the value. 1: a whole
        /// number, as Append writes it; 2: a quoted string, unquoted (MetaText.UnwindString) in
        /// code page 1251 with a zero byte after it; 3: true or false, one byte 1 or 0. Any other
        /// value throws a FormatException.
        /// </summary>
        public static void AppendVariant(List<byte> data, string value)
        {
            int n;
            bool b;
            if (int.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out n))
            {
                data.Add(1);
                Append(data, n);
            }
            else if (MetaText.IsString(value))
            {
                data.Add(2);
                data.AddRange(Encoding.GetEncoding(1251).GetBytes(MetaText.UnwindString(value)));
                data.Add(0);
            }
            else if (bool.TryParse(value, out b))
            {
                data.Add(3);
                data.Add((byte)(b ? 1 : 0));
            }
            else
                throw new FormatException("No constant: " + value);
        }
    }
}
