using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Zalnovel.Diagnostics;
using Zalnovel.Model;

namespace Zalnovel.Parsing
{
    /// <summary>
    /// Reads MetaText: one node a line, two spaces of indent a level, "Key : KeyValue".
    /// </summary>
    public static class MetaTextParser
    {
        public static MetaTextLine ParseFile(string path)
        {
            return ParseFile(path, null, Encoding.GetEncoding(1251));
        }

        public static MetaTextLine ParseFile(string path, Terminator terminator)
        {
            return ParseFile(path, terminator, Encoding.GetEncoding(1251));
        }

        /// <summary>
        /// Returns the top node, whose Nodes are the file's top-level lines. A missing or
        /// unreadable file gives null, or ends the program through the terminator when one is
        /// given.
        /// </summary>
        public static MetaTextLine ParseFile(string path, Terminator terminator, Encoding encoding)
        {
            try
            {
                return Parse(File.ReadAllText(path, encoding));
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                if (terminator != null) terminator.Terminate("Cannot read " + path + ": " + e.Message);
                return null;
            }
        }

        private static MetaTextLine Parse(string text)
        {
            MetaTextLine top = new MetaTextLine(-1, "", "");
            // stack of (indent, node); the top node sits below every real indent
            List<KeyValuePair<int, MetaTextLine>> stack = new List<KeyValuePair<int, MetaTextLine>>();
            stack.Add(new KeyValuePair<int, MetaTextLine>(-1, top));
            foreach (string raw in text.Replace("\r", "").Split('\n'))
            {
                string line = raw.Replace("\t", "  ");
                if (line.Trim().Length == 0) continue;
                int indent = line.Length - line.TrimStart(' ').Length;
                while (stack[stack.Count - 1].Key >= indent) stack.RemoveAt(stack.Count - 1);
                MetaTextLine node = new MetaTextLine(indent / 2, "", "");
                node.Value = line.Trim();
                stack[stack.Count - 1].Value.AddChildren(node);
                stack.Add(new KeyValuePair<int, MetaTextLine>(indent, node));
            }
            return top;
        }
    }
}
