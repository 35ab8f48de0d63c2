using System.Globalization;
using Zalnovel.Core;

namespace Zalnovel.Tools.HCL
{
    /// <summary>
    /// How message parameters and constant values are written in HNext assembler.
    /// </summary>
    public static class HNext
    {
        /// <summary>
        /// The operand of the "lds" that names a message parameter before "get" or "set": a
        /// number (the fixed -2 SourceId, -4 Generation, -5 Kind) stays as it is, a name becomes
        /// the quoted string "Name".
        /// </summary>
        public static string MessageParamToAsm(string param)
        {
            int n;
            return int.TryParse(param, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out n) ? param : "\"" + param + "\"";
        }

        /// <summary>
        /// A value known at compile time, one that ByteCode.AppendVariant writes: a whole number,
        /// a quoted string, true or false. Such message parameters are stored with the message's
        /// registration in the messages segment; every other value is set at run time.
        /// </summary>
        public static bool IsConstant(string value)
        {
            int n;
            bool b;
            return int.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out n)
                || MetaText.IsString(value) || bool.TryParse(value, out b);
        }
    }
}
