using System.IO;
using Zalnovel.Model;
using Zalnovel.Parsing;

namespace Zalnovel.Tools.HCL
{
    /// <summary>
    /// The platform the generated code runs on.
    /// </summary>
    public class TargetPlatform
    {
        /// <summary>
        /// The path separator that &lt;W:separator&gt; gives the generated code.
        /// </summary>
        public string Separator = "/";

        /// <summary>
        /// Reads the machine's node in root/module.utx: "Platform : Windows" there makes the
        /// separator "\"; any other platform, or none, keeps "/".
        /// </summary>
        public void Detect(string root, string machineName)
        {
            MetaTextLine module = MetaTextParser.ParseFile(root + Path.DirectorySeparatorChar + "module.utx");
            MetaTextLine platform = module?.QueryNode(machineName)?.QueryNode("Platform");
            if (platform != null && platform.KeyValue == "Windows") Separator = "\\";
        }
    }
}
