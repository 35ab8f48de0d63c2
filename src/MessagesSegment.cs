using System.Collections.Generic;
using System.Linq;
using Zalnovel.Model;

namespace Zalnovel.Tools.HCL
{
    /// <summary>
    /// The messages that the generated code creates with "message N". A message is registered
    /// with its name and its constant parameters (HNext.IsConstant); the same name with the same
    /// constants gets the same number, numbers are handed out 0, 1, 2, ... in the order of
    /// registration. Its MetaText (messages.hdef, read back by Program.GenerateMessagesSegment):
    /// <code>
    /// Message
    ///   Ready : 0
    ///     Machine : "Demo"
    /// </code>
    /// </summary>
    public class MessagesSegment
    {
        readonly List<MetaTextLine> FMessages = new List<MetaTextLine>();
        readonly Dictionary<string, string> FNumbers = new Dictionary<string, string>();

        /// <summary>
        /// Takes the messages of an earlier run (the top node of its messages.hdef), so that they
        /// keep their numbers.
        /// </summary>
        public void LoadSegment(MetaTextLine segment)
        {
            foreach (MetaTextLine message in segment.Nodes)
                Add(message.Nodes[0].Clone());
        }

        /// <summary>
        /// Returns the number that goes after the "message" instruction, registering the message
        /// when its name and constants are new. Parameters that aren't constant are left to the
        /// code that sets them at run time.
        /// </summary>
        public string RegisterMessage(MetaTextLine message)
        {
            MetaTextLine entry = new MetaTextLine(0, message.Key, FMessages.Count.ToString());
            foreach (MetaTextLine p in message.Nodes)
                if (HNext.IsConstant(p.KeyValue)) entry.AddChildren(p.Key, p.KeyValue);
            string number;
            if (!FNumbers.TryGetValue(Signature(entry), out number)) number = Add(entry);
            return number;
        }

        /// <summary>
        /// The registered messages as MetaText, in the layout above.
        /// </summary>
        public string DumpSegment()
        {
            MetaTextLine top = new MetaTextLine(0, "", "");
            foreach (MetaTextLine message in FMessages)
                top.AddChildren("Message", "").AddChildren(message.Clone());
            return top.Serialize("");
        }

        string Add(MetaTextLine entry)
        {
            FMessages.Add(entry);
            FNumbers[Signature(entry)] = entry.KeyValue;
            return entry.KeyValue;
        }

        static string Signature(MetaTextLine entry)
        {
            return entry.Key + string.Concat(entry.Nodes.Select(p => "\n" + p.Value));
        }
    }
}
