using System;
using System.Collections.Generic;

namespace Zalnovel.Core
{
    public static class ByteCode
    {
        public static void Append(List<byte> data, int value) { throw new NotImplementedException(); }
        public static void AppendVariant(List<byte> data, string value) { throw new NotImplementedException(); }
    }
}
