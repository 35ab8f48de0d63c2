using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Zalnovel.Model
{
    /// <summary>
    /// One line of a MetaText tree: "Key : KeyValue" with its child lines. The top node of a file
    /// has an empty Key and writes no line of its own.
    /// </summary>
    public class MetaTextLine
    {
        public string Key = "";
        public string KeyValue = "";
        public MetaTextLine Parent;
        public readonly List<MetaTextLine> Nodes = new List<MetaTextLine>();

        public MetaTextLine(int level, string key, string keyValue)
        {
            Key = key ?? "";
            KeyValue = keyValue ?? "";
        }

        /// <summary>
        /// The same thing as Key.
        /// </summary>
        public string Name { get { return Key; } }

        public int NodesCount { get { return Nodes.Count; } }

        /// <summary>
        /// The whole line "Key : KeyValue" (just Key when KeyValue is empty); setting it splits
        /// the text again at the first ':' outside "&lt;...&gt;" and quotes.
        /// </summary>
        public string Value
        {
            get { return string.IsNullOrEmpty(KeyValue) ? Key : Key + " : " + KeyValue; }
            set
            {
                int i = FindSeparator(value);
                if (i < 0) { Key = value.Trim(); KeyValue = ""; }
                else { Key = value.Substring(0, i).Trim(); KeyValue = value.Substring(i + 1).Trim(); }
            }
        }

        /// <summary>
        /// Index of the first ':' outside "&lt;...&gt;" and "...", or -1. The arrow "&lt;-" of an
        /// assignment opens no bracket.
        /// </summary>
        private static int FindSeparator(string text)
        {
            int depth = 0;
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '"') quoted = !quoted;
                else if (quoted) continue;
                else if (c == '<' && !(i + 1 < text.Length && text[i + 1] == '-')) depth++;
                else if (c == '>' && depth > 0) depth--;
                else if (c == ':' && depth == 0) return i;
            }
            return -1;
        }

        public MetaTextLine QueryNode(string key)
        {
            return Nodes.FirstOrDefault(n => n.Key == key);
        }

        public MetaTextLine QueryOrCreateNode(string key)
        {
            return QueryNode(key) ?? AddChildren(key, "");
        }

        public MetaTextLine AddChildren(string key, string value)
        {
            return AddChildren(new MetaTextLine(0, key, value));
        }

        public MetaTextLine AddChildren(string key, int value)
        {
            return AddChildren(key, value.ToString());
        }

        public MetaTextLine AddChildren(MetaTextLine node)
        {
            node.Parent = this;
            Nodes.Add(node);
            return node;
        }

        public void AddRange(IEnumerable<MetaTextLine> nodes)
        {
            foreach (MetaTextLine n in nodes.ToList()) AddChildren(n);
        }

        /// <summary>
        /// Removes the children and the KeyValue; the Key stays.
        /// </summary>
        public void Clear()
        {
            Nodes.Clear();
            KeyValue = "";
        }

        public MetaTextLine Clone()
        {
            MetaTextLine copy = new MetaTextLine(0, Key, KeyValue);
            foreach (MetaTextLine n in Nodes) copy.AddChildren(n.Clone());
            return copy;
        }

        /// <summary>
        /// Removes every child with this key.
        /// </summary>
        public void RemoveNode(string key)
        {
            Nodes.RemoveAll(n => n.Key == key);
        }

        public void RemoveNode(MetaTextLine node)
        {
            Nodes.Remove(node);
        }

        public void RemoveNodes(IEnumerable<string> names)
        {
            HashSet<string> set = new HashSet<string>(names);
            Nodes.RemoveAll(n => set.Contains(n.Key));
        }

        /// <summary>
        /// Calls the action on each direct child, over a copy of the list.
        /// </summary>
        public void InvokeOnNodes(Action<MetaTextLine> action)
        {
            foreach (MetaTextLine n in Nodes.ToList()) action(n);
        }

        public void InvokeOnNodes<T>(Action<MetaTextLine, T> action, T arg)
        {
            foreach (MetaTextLine n in Nodes.ToList()) action(n, arg);
        }

        /// <summary>
        /// True when the predicate holds for this node or any descendant.
        /// </summary>
        public bool CheckOnTree(Func<MetaTextLine, bool> predicate)
        {
            return predicate(this) || Nodes.Any(n => n.CheckOnTree(predicate));
        }

        public IEnumerable<string> GetChildKeyNames()
        {
            return Nodes.Select(n => n.Key);
        }

        public string Serialize(string indent)
        {
            StringBuilder sb = new StringBuilder();
            Serialize(indent, sb);
            return sb.ToString();
        }

        private void Serialize(string indent, StringBuilder sb)
        {
            string childIndent = indent;
            if (Key != "" || KeyValue != "")
            {
                sb.Append(indent).Append(Value).Append(Environment.NewLine);
                childIndent = indent + "  ";
            }
            foreach (MetaTextLine n in Nodes) n.Serialize(childIndent, sb);
        }

        /// <summary>
        /// Deep equality of Key, KeyValue and the children in order.
        /// </summary>
        public static bool IsEqual(MetaTextLine a, MetaTextLine b)
        {
            if (a == null || b == null) return a == b;
            if (a.Key != b.Key || a.KeyValue != b.KeyValue || a.Nodes.Count != b.Nodes.Count) return false;
            for (int i = 0; i < a.Nodes.Count; i++)
                if (!IsEqual(a.Nodes[i], b.Nodes[i])) return false;
            return true;
        }

        public static bool IsEqual(IList<MetaTextLine> list)
        {
            return list.All(n => IsEqual(list[0], n));
        }
    }
}
