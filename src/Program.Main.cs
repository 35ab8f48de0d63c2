/*
 * Entry point: sorts the arguments into flags and paths, checks them, registers code pages and
 * hands the machine folder to Convert.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Zalnovel.Tools.HCL
{
	public partial class Program
	{
		static List<string> FAsmFiles=new List<string>();

		/// <summary>
		/// hcl &lt;machine folder&gt; &lt;output folder&gt; &lt;obj folder&gt; [--small] [--asm]
		/// </summary>
		public static int Main(string[] args)
		{
			List<string> paths=new List<string>();
			bool bSmall=false, bAsm=false;
			// Any other argument counts as a path, so a misspelt flag breaks the three-path check.
			foreach(string a in args)
			{
				if (a=="--small") bSmall=true;
				else if (a=="--asm") bAsm=true;
				else paths.Add(a);
			}
			if (paths.Count!=3 || !Directory.Exists(paths[0]))
			{
				Console.WriteLine("[HCL] Usage: hcl <machine folder> <output folder> <obj folder> [--small] [--asm]");
				return 1;
			}

			// LoadGlobalVariables reads the .utx files as code page 1251, which needs this
			// provider.
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
			Directory.CreateDirectory(paths[2]);
			FToolchainRoot=Environment.GetEnvironmentVariable("HCL_TOOLCHAIN") ?? AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
			// The folder is made absolute without a trailing separator, since LoadDsl appends one
			// before dsl.utx.
			Convert(Path.GetFullPath(paths[0]).TrimEnd(Path.DirectorySeparatorChar), paths[1], paths[2], bSmall, bAsm);
			return 0;
		}
	}
}
