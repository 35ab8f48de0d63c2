using System;
using System.Collections.Generic;
using System.Linq;
using Zalnovel.Model;

namespace Zalnovel.Ai
{
    /// <summary>
    /// Rewrite rules over handlers, each a title, a predicate that picks a handler and a
    /// transformator that rewrites it.
    /// </summary>
    public class RuleEngine
    {
        readonly List<Tuple<string, Func<MetaTextLine, bool>, Action<MetaTextLine>>> FRules = new List<Tuple<string, Func<MetaTextLine, bool>, Action<MetaTextLine>>>();

        public RuleEngine Add(string title, Func<MetaTextLine, bool> predicate, Action<MetaTextLine> transformator)
        {
            FRules.Add(Tuple.Create(title, predicate, transformator));
            return this;
        }

        /// <summary>
        /// Fires the rules on the handlers of every machine node; the "&lt;root&gt;" entry is
        /// skipped.
        /// </summary>
        public int Fire(MetaTextLine handlers)
        {
            int count = 0;
            foreach (MetaTextLine machine in handlers.Nodes)
                if (machine.Key != "<root>") count += Fire(machine.Nodes);
            return count;
        }

        /// <summary>
        /// Each rule in turn: the handlers it matches are gathered first, then each is rewritten
        /// and "[AI] title : key" printed. Returns how many times rules fired.
        /// </summary>
        public int Fire(List<MetaTextLine> handlers)
        {
            int count = 0;
            foreach (var rule in FRules)
            {
                foreach (MetaTextLine h in handlers.Where(rule.Item2).ToList())
                {
                    Console.WriteLine("[AI] " + rule.Item1 + " : " + h.Key);
                    rule.Item3(h);
                    count++;
                }
            }
            return count;
        }
    }
}
