using System;

namespace Zalnovel.Diagnostics
{
    /// <summary>
    /// Handed to a reader that must not go on without its input: the error is printed as
    /// "[FATAL] ..." and the program ends with exit code 1.
    /// </summary>
    public class Terminator
    {
        public static readonly Terminator Instance = new Terminator();

        public void Terminate(string message)
        {
            Console.WriteLine("[FATAL] " + message);
            Environment.Exit(1);
        }
    }
}
