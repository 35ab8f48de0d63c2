using System.IO;
using System.Text;

namespace Zalnovel.Core
{
    /// <summary>
    /// File operations for paths of any length; .NET takes long paths itself, so each call is
    /// handed on to System.IO.File.
    /// </summary>
    public static class LongFile
    {
        public static void Copy(string source, string target)
        {
            File.Copy(source, target);
        }

        public static void Copy(string source, string target, bool overwrite)
        {
            File.Copy(source, target, overwrite);
        }

        public static void Delete(string path)
        {
            File.Delete(path);
        }

        public static void WriteAllBytes(string path, byte[] bytes)
        {
            File.WriteAllBytes(path, bytes);
        }

        public static void WriteAllText(string path, string text, Encoding encoding)
        {
            File.WriteAllText(path, text, encoding);
        }
    }
}
