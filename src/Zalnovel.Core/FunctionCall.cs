using System.Collections.Generic;

namespace Zalnovel.Core
{
    /// <summary>
    /// A parsed lambda "&lt;Function:arg, arg&gt;".
    /// </summary>
    public class FunctionCall
    {
        public string Function;
        public List<string> Arguments = new List<string>();
    }
}
