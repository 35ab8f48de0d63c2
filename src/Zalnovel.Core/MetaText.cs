using System.Globalization;
using System.Text;

namespace Zalnovel.Core
{
    /// <summary>
    /// Tests on MetaText values.
    /// </summary>
    public static class MetaText
    {
        /// <summary>
        /// "&lt;Name:...&gt;" whose first '&lt;' closes at the last character.
        /// </summary>
        public static bool IsLambda(string value)
        {
            if (value == null) return false;
            value = value.Trim();
            if (value.Length < 2 || value[0] != '<' || value[value.Length - 1] != '>') return false;
            return H.FindClose(value, 0) == value.Length - 1;
        }

        public static bool IsString(string value)
        {
            return value != null && value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"';
        }

        /// <summary>
        /// A local ("?x"), the message or activator and their fields, a global ("$X") or a
        /// register.
        /// </summary>
        public static bool IsVariable(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length < 2) return false;
            if (H.IsRegister(value)) return true;
            if (value[0] != '?' && value[0] != '$') return false;
            for (int i = 1; i < value.Length; i++)
                if (!char.IsLetterOrDigit(value[i]) && value[i] != '_' && value[i] != '.') return false;
            return true;
        }

        /// <summary>
        /// A value the generator evaluates itself: a lambda, a variable, a string or a number.
        /// </summary>
        public static bool IsExpression(string value)
        {
            double d;
            return IsLambda(value) || IsVariable(value) || IsString(value)
                || double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out d);
        }

        /// <summary>
        /// Drops the surrounding quotes, if any, and resolves the escapes \" \\ \n \r \t.
        /// </summary>
        public static string UnwindString(string text)
        {
            if (IsString(text)) text = text.Substring(1, text.Length - 2);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\\' && i + 1 < text.Length)
                {
                    c = text[++i];
                    if (c == 'n') c = '\n';
                    else if (c == 'r') c = '\r';
                    else if (c == 't') c = '\t';
                }
                sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
