using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using Zalnovel.Model;
using Zalnovel.Parsing;

namespace HCL.Tests
{
    /// <summary>
    /// Runs the built hcl program as the user does, on a fresh copy of example/ (or of a
    /// project that a test writes), in a folder of its own.
    /// </summary>
    class TestRun
    {
        public readonly string Project;
        public string Output = "";
        public int ExitCode;

        static TestRun()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        public TestRun()
        {
            Project = Path.Combine(Path.GetTempPath(), "hcl-test-" + Guid.NewGuid().ToString("N"));
            Copy(Path.Combine(RepositoryRoot, "example"), Project);
        }

        public static string RepositoryRoot
        {
            get
            {
                foreach (AssemblyMetadataAttribute a in typeof(TestRun).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>())
                    if (a.Key == "RepositoryRoot") return a.Value;
                return null;
            }
        }

        public string Machine { get { return Path.Combine(Project, "machines", "Demo"); } }
        public string Obj { get { return Path.Combine(Project, "obj"); } }

        /// <summary>
        /// Writes a file of the machine folder in code page 1251.
        /// </summary>
        public void Write(string name, string text)
        {
            File.WriteAllText(Path.Combine(Machine, name), text.Replace("\r", ""), Encoding.GetEncoding(1251));
        }

        public TestRun Run(params string[] options)
        {
            string args = "\"" + typeof(Zalnovel.Tools.HCL.Program).Assembly.Location + "\"";
            foreach (string a in options) args += " \"" + a + "\"";
            ProcessStartInfo info = new ProcessStartInfo("dotnet", args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            info.Environment["HCL_TOOLCHAIN"] = Path.Combine(RepositoryRoot, "stubs", "toolchain");
            using (Process p = Process.Start(info))
            {
                var output = p.StandardOutput.ReadToEndAsync();
                var err = p.StandardError.ReadToEndAsync();
                // A run that hangs is ended, so that its test fails instead of waiting forever.
                if (!p.WaitForExit(120000)) p.Kill(true);
                p.WaitForExit();
                Output = output.Result + err.Result;
                ExitCode = p.ExitCode;
            }
            return this;
        }

        /// <summary>
        /// Compiles the machine into obj, with the given options such as "--asm".
        /// </summary>
        public TestRun Compile(params string[] options)
        {
            string[] args = new string[options.Length + 3];
            args[0] = Machine; args[1] = Project; args[2] = Obj;
            options.CopyTo(args, 3);
            return Run(args);
        }

        public string ObjText(string name)
        {
            return File.ReadAllText(Path.Combine(Obj, name), Encoding.GetEncoding(1251));
        }

        public MetaTextLine ObjTree(string name)
        {
            return MetaTextParser.ParseFile(Path.Combine(Obj, name));
        }

        static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
            foreach (string d in Directory.GetDirectories(from)) Copy(d, Path.Combine(to, Path.GetFileName(d)));
        }
    }
}
