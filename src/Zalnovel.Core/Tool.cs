using System;
using System.Diagnostics;

namespace Zalnovel.Core
{
    /// <summary>
    /// Runs a toolchain program and waits for it.
    /// </summary>
    public static class Tool
    {
        /// <summary>
        /// Prints the tool's output; a tool that can't start or ends with a non-zero code is
        /// reported with "[FATAL]". Returns the exit code.
        /// </summary>
        public static int Execute(string path, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(path, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            try
            {
                using (Process process = Process.Start(info))
                {
                    string output = process.StandardOutput.ReadToEnd();
                    string error = process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    Console.Write(output + error);
                    if (process.ExitCode != 0)
                        Console.WriteLine("[FATAL] " + path + " ended with code " + process.ExitCode);
                    return process.ExitCode;
                }
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                Console.WriteLine("[FATAL] " + path + ": " + e.Message);
                return -1;
            }
        }
    }
}
