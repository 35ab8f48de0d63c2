using System;
using System.Collections.Generic;
using System.Linq;
using Zalnovel.Tools.HCL;

namespace Zalnovel.Core
{
    /// <summary>
    /// The naming conventions inside values: "?name" locals, "$Name" globals, the registers
    /// of RegisterDistributor, lambdas "&lt;Name:arg, arg&gt;".
    /// </summary>
    public static class H
    {
        public static class Registers
        {
            /// <summary>
            /// The machine itself; bound to the top register when assembly is generated.
            /// </summary>
            public const string Self = "$Z";
        }

        static readonly HashSet<string> FKeywords = new HashSet<string>
        {
            "Store", "Set", "Send", "Raise", "Verify", "Receive", "Answer", "Invoke", "Call", "Switch", "SetTo"
        };

        /// <summary>
        /// The action nodes that a Verify section holds beside its conditions.
        /// </summary>
        public static bool IsKeyword(string key)
        {
            return FKeywords.Contains(key);
        }

        public static bool IsRegister(string value)
        {
            return RegisterDistributor.ParseIndex(value) >= 0;
        }

        /// <summary>
        /// "?name" with no field access; the message and the activator are not locals.
        /// </summary>
        public static bool IsLocalVariable(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length < 2 || value[0] != '?') return false;
            if (value == "?event" || value == "?activator") return false;
            return value.Skip(1).All(c => char.IsLetterOrDigit(c) || c == '_');
        }

        public static string MakeGlobalVariableName(string name)
        {
            return name.StartsWith("$") ? name : "$" + name;
        }

        /// <summary>
        /// A character literal such as 'a'.
        /// </summary>
        public static bool IsChar(string value)
        {
            return value != null && value.Length == 3 && value[0] == '\'' && value[2] == '\'';
        }

        /// <summary>
        /// The code of a character literal, in code page 1251.
        /// </summary>
        public static string UnpackChar(string value)
        {
            return System.Text.Encoding.GetEncoding(1251).GetBytes(value.Substring(1, 1))[0].ToString();
        }

        /// <summary>
        /// "$\"...\"": an interpolated string.
        /// </summary>
        public static bool IsInterpolatedString(string value)
        {
            return value != null && value.Length >= 3 && value.StartsWith("$\"") && value.EndsWith("\"");
        }

        /// <summary>
        /// "name[expr]" (not a lambda, string or array literal).
        /// </summary>
        public static bool IsIndexAccessExpression(string value)
        {
            if (string.IsNullOrEmpty(value) || MetaText.IsLambda(value) || MetaText.IsString(value)) return false;
            int i = value.IndexOf('[');
            return i > 0 && value.EndsWith("]") && value.IndexOf(' ') < 0;
        }

        /// <summary>
        /// Splits "&lt;Name:arg, arg&gt;" at its top-level commas; null when the value is no lambda.
        /// "&lt;Name&gt;" has no arguments.
        /// </summary>
        public static FunctionCall ParseFunctionCall(string value)
        {
            if (!MetaText.IsLambda(value)) return null;
            value = value.Trim();
            string body = value.Substring(1, value.Length - 2);
            int colon = body.IndexOf(':');
            FunctionCall call = new FunctionCall();
            if (colon < 0)
            {
                call.Function = body.Trim();
                return call;
            }
            call.Function = body.Substring(0, colon).Trim();
            call.Arguments = SplitArguments(body.Substring(colon + 1));
            return call;
        }

        /// <summary>
        /// Splits at the commas outside "&lt;...&gt;", "{...}" and quotes; a range such as
        /// "[1, 5)" is two arguments.
        /// </summary>
        public static List<string> SplitArguments(string text)
        {
            List<string> result = new List<string>();
            if (text.Trim().Length == 0) return result;
            int depth = 0, start = 0;
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '"') quoted = !quoted;
                else if (quoted) continue;
                else if ("<{".IndexOf(c) >= 0 && !(c == '<' && i + 1 < text.Length && text[i + 1] == '-')) depth++;
                else if (">}".IndexOf(c) >= 0 && depth > 0) depth--;
                else if (c == ',' && depth == 0)
                {
                    result.Add(text.Substring(start, i - start).Trim());
                    start = i + 1;
                }
            }
            result.Add(text.Substring(start).Trim());
            return result;
        }

        /// <summary>
        /// The index of the '&gt;' that closes the '&lt;' at start, or -1.
        /// </summary>
        internal static int FindClose(string value, int start)
        {
            int depth = 0;
            bool quoted = false;
            for (int i = start; i < value.Length; i++)
            {
                char c = value[i];
                if (c == '"') quoted = !quoted;
                else if (quoted) continue;
                else if (c == '<' && !(i + 1 < value.Length && value[i + 1] == '-')) depth++;
                else if (c == '>' && --depth == 0) return i;
            }
            return -1;
        }
    }
}
