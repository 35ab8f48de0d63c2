using System;
using Zalnovel.Model;

namespace Zalnovel.Tools.HCL
{
    public class MessagesSegment
    {
        public void LoadSegment(MetaTextLine segment) { }
        public string RegisterMessage(MetaTextLine message) { return message.Key; }
        public string DumpSegment() { return ""; }
    }
}
