/*
 * Checks MetaText parsing and writing, Refactor.UpdateValue, and two failure paths of the program:
 * wrong arguments and a missing input file.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;
using Zalnovel.Model;
using Zalnovel.Parsing;
using Zalnovel.Refactoring;

namespace HCL.Tests
{
    public class LibraryTests
    {
        static LibraryTests()
        {
            // Registers the code-page encodings so that Encoding.GetEncoding(1251), the parser's
            // default, is available on .NET Core.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        [Fact]
        public void MainWithWrongArgumentsPrintsUsage()
        {
            TestRun run = new TestRun().Run("only-one-folder");
            Assert.Equal(1, run.ExitCode);
            Assert.Contains("Usage: hcl", run.Output);
        }

        [Fact]
        public void MetaTextIsReadAndWrittenBackUnchanged()
        {
            // The ':' in "<Add:" and "<L:" sits inside brackets, and the one in "a : b" sits
            // inside quotes, so neither splits a line. "<-" opens no bracket, so all of "?x <-
            // <L:1, 2>" has no separator and becomes the Key.
            string text = "<root>: Kernel/DFS/X\nDemo\n  Set\n    ?a : <Add:?b, 1>\n    $T : \"a : b\"\n  Verify\n    00 : -\n      ?x <- <L:1, 2>\n";
            string path = Path.GetTempFileName();
            File.WriteAllText(path, text);
            MetaTextLine top = MetaTextParser.ParseFile(path);

            Assert.Equal("<root>", top.Nodes[0].Key);
            Assert.Equal("Kernel/DFS/X", top.Nodes[0].KeyValue);
            MetaTextLine set = top.Nodes[1].QueryNode("Set");
            Assert.Equal("<Add:?b, 1>", set.QueryNode("?a").KeyValue);
            Assert.Equal("\"a : b\"", set.QueryNode("$T").KeyValue);
            Assert.Equal("?x <- <L:1, 2>", top.Nodes[1].QueryNode("Verify").Nodes[0].Nodes[0].Key);
            // Writing back gives the same text, except that "<root>:" gains a space before the
            // colon because Value always writes " : ".
            Assert.Equal(text.Replace("<root>:", "<root> :"), top.Serialize("").TrimStart().Replace("\r", ""));
        }

        [Fact]
        public void MissingFileGivesNullOrEndsTheProgram()
        {
            // With no terminator, a missing file gives null.
            Assert.Null(MetaTextParser.ParseFile(Path.Combine(Path.GetTempPath(), "no-such.utx")));

            TestRun run = new TestRun();
            File.Delete(Path.Combine(run.Machine, "module.utx"));
            run.Compile("--asm");
            Assert.Equal(1, run.ExitCode);
            Assert.Contains("[FATAL]", run.Output);
        }

        [Fact]
        public void UpdateValueRenamesWholeNamesOnly()
        {
            Dictionary<string, string> rules = new Dictionary<string, string> { { "?x", "$%3" }, { "<$StateTimeOut>", "$%" } };
            // ?xy is not a rule and has no dot, so it stays. In ?x.Data the prefix ?x matches, and
            // the quoted "?x" is copied unchanged.
            Assert.Equal("<Add:$%3, ?xy, $%3.Data, \"?x\">", Refactor.UpdateValue("<Add:?x, ?xy, ?x.Data, \"?x\">", rules));
            // The whole value matches a rule key, so it is replaced before any name is scanned.
            Assert.Equal("$%", Refactor.UpdateValue("<$StateTimeOut>", rules));
        }
    }
}
