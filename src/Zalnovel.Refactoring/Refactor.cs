using System.Collections.Generic;
using System.Text;

namespace Zalnovel.Refactoring
{
    public static class Refactor
    {
        /// <summary>
        /// Renames whole names in a value: a name is a run of letters, digits and "_?$%." outside
        /// quotes. The whole name is looked up first, then its parts before each dot from the
        /// longest, so "?x.Data" with the rule "?x" gives "new.Data", while "?xy" is left alone.
        /// A value that is itself a rule's key, such as "&lt;$StateTimeOut&gt;", is replaced whole.
        /// </summary>
        public static string UpdateValue(string value, Dictionary<string, string> rules)
        {
            if (string.IsNullOrEmpty(value) || rules.Count == 0) return value;
            string whole;
            if (rules.TryGetValue(value, out whole)) return whole;
            StringBuilder sb = new StringBuilder();
            int i = 0;
            while (i < value.Length)
            {
                char c = value[i];
                if (c == '"')
                {
                    int end = value.IndexOf('"', i + 1);
                    end = end < 0 ? value.Length : end + 1;
                    sb.Append(value, i, end - i);
                    i = end;
                    continue;
                }
                if (!IsNameChar(c))
                {
                    sb.Append(c);
                    i++;
                    continue;
                }
                int start = i;
                while (i < value.Length && IsNameChar(value[i])) i++;
                sb.Append(Rename(value.Substring(start, i - start), rules));
            }
            return sb.ToString();
        }

        private static string Rename(string name, Dictionary<string, string> rules)
        {
            string result;
            if (rules.TryGetValue(name, out result)) return result;
            for (int dot = name.LastIndexOf('.'); dot > 0; dot = name.LastIndexOf('.', dot - 1))
            {
                if (rules.TryGetValue(name.Substring(0, dot), out result)) return result + name.Substring(dot);
            }
            return name;
        }

        private static bool IsNameChar(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_' || c == '?' || c == '$' || c == '%' || c == '.';
        }
    }
}
