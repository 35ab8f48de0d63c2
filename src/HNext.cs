using System;

namespace Zalnovel.Tools.HCL
{
    public static class HNext
    {
        public static string MessageParamToAsm(string param) { return param; }
        public static bool IsConstant(string value) { return false; }
    }
}
