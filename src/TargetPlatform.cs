using System;

namespace Zalnovel.Tools.HCL
{
    public class TargetPlatform
    {
        public string Separator = "/";
        public void Detect(string root, string machineName) { }
    }
}
