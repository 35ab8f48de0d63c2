/*
 * Compiles a test project with --asm and checks what assembly mode leaves behind: the files in the
 * obj folder, the handler index against code.def, the rewritten machine and module trees, and the
 * message segment. Each test creates a TestRun, may replace source files through Write, and then
 * compiles. The assertions read the results back through ObjText and ObjTree. The first test
 * compiles twice in one folder to show that message numbers stay stable between runs. The others
 * write small handler sets to pin down constant parameters, verify jumps and labels, and the fatal
 * limit on message numbers.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;
using Zalnovel.Model;

namespace HCL.Tests
{
    public class AsmTests
    {
        [Fact]
        public void AsmCompileWritesTheObjFolderAndKeepsMessageNumbers()
        {
            // The default project is compiled unchanged; exit code 0 and no "[FATAL]" in the
            // output mean the run completed.
            TestRun run = new TestRun().Compile("--asm");
            Assert.Equal(0, run.ExitCode);
            Assert.DoesNotContain("[FATAL]", run.Output);

            string hasm = run.ObjText("handlers.hasm");
            Assert.StartsWith("function HlrUnitLoad\n", hasm);
            foreach (string f in new[] { "messages.hdef", "messages.segment", "handlers.htx", "handlers.idx", "code.segment" })
                Assert.True(File.Exists(Path.Combine(run.Obj, f)), f);
            // Asm mode leaves no handlers.utx in obj, unlike the plain Compile whose handlers.utx
            // the other test classes read.
            Assert.False(File.Exists(Path.Combine(run.Obj, "handlers.utx")));

            MetaTextLine code = run.ObjTree("code.def");
            // The second top-level node of handlers.idx lists handlers as "name : value". Each
            // must be emitted as exactly one function in the assembly and carry the same value
            // that code.def gives for that name.
            foreach (MetaTextLine h in run.ObjTree("handlers.idx").Nodes[1].Nodes)
            {
                Assert.Single(Regex.Matches(hasm, "function " + h.Key + "\n"));
                Assert.Equal(code.QueryNode(h.Key).KeyValue, h.KeyValue);
            }
            // HlrCheck's verify reads ?event.Kind: it is stored first and its checks are generated
            Assert.Matches(@"function HlrCheck\n(  [^\n]*\n|l\w+:\n)*  njump\tl01\n", hasm);
            Assert.NotNull(code.QueryNode("Demo.Add"));
            Assert.NotNull(code.QueryNode("Min"));

            // The first node of the rewritten Demo.utx is the machine. Its Options get the value
            // "1" and a Registers child, and the Start transition from Idle names its handler by
            // HlrInit's code.def value instead of by name.
            MetaTextLine machine = run.ObjTree("Demo.utx").Nodes[0];
            Assert.Equal("1", machine.QueryNode("Options").KeyValue);
            Assert.NotNull(machine.QueryNode("Options").QueryNode("Registers"));
            MetaTextLine start = machine.QueryNode("States").QueryNode("Idle").QueryNode("Transitions").QueryNode("Start");
            Assert.Equal(code.QueryNode("HlrInit").KeyValue, start.QueryNode("Handler").KeyValue);

            MetaTextLine module = run.ObjTree("module.utx").QueryNode("Demo");
            // The rewritten module drops CodeBase and gains Segments, with a Code entry whose
            // value starts with "#" and a Messages entry; the library files are written under the
            // project's include folder.
            Assert.Null(module.QueryNode("CodeBase"));
            Assert.StartsWith("#", module.QueryNode("Segments").QueryNode("Code").KeyValue);
            Assert.NotNull(module.QueryNode("Segments").QueryNode("Messages"));
            Assert.True(File.Exists(Path.Combine(run.Project, "include", "demo.hlib")));
            Assert.True(File.Exists(Path.Combine(run.Project, "include", "demo.href")));

            // A new message sent before the known ones takes the next number; the rest keep theirs.
            Dictionary<string, string> before = Numbers(run);
            string handlers = File.ReadAllText(Path.Combine(run.Machine, "handlers.utx"), Encoding.GetEncoding(1251));
            // The six-space "Ready" line sits among a send's messages. Hello, with one parameter
            // N, is inserted just before it, so Hello comes first in the file but is new.
            run.Write("handlers.utx", handlers.Replace("      Ready\n", "      Hello\n        N : 1\n      Ready\n"));
            run.Compile("--asm");
            Dictionary<string, string> after = Numbers(run);
            // Every earlier message keeps its number, and Hello gets the count of earlier
            // messages: if before held five messages, Hello must be "5".
            foreach (var m in before) Assert.Equal(m.Value, after[m.Key]);
            Assert.Equal(before.Count.ToString(), after["Hello"]);
            // The recompiled assembly sends Hello by that same number.
            Assert.Contains("  message\t" + after["Hello"] + "\n", run.ObjText("handlers.hasm"));
        }

        [Fact]
        public void ConstantParamsGoToTheSegmentAndOthersAreSetAtRunTime()
        {
            TestRun run = new TestRun();
            // One Send serves as the body of both HlrA and HlrB. Count, Flag and Text are
            // literals, while Total reads the event and Path is a <W:...> form.
            string handler = "    Send : $Peer\n      Note\n        Count : -5\n        Flag : true\n        Text : \"Ая\"\n        Total : ?event.Value\n        Path : <W:separator>\n";
            run.Write("handlers.utx", "<root> : Kernel/Handlers/Demo\nDemo\n  HlrA\n" + handler + "  HlrB\n" + handler);
            run.Write("Demo.utx", "Demo\n  Options\n  States\n    Idle\n      Transitions\n        A : Idle\n          Handler : HlrA\n        B : Idle\n          Handler : HlrB\n");
            // The module sets Platform to Windows and lists demo.hc under CodeBase; the Path
            // output asserted below is produced under this module.
            run.Write("module.utx", "Demo\n  Platform : Windows\n  CodeBase\n    demo.hc\n");
            run.Compile("--asm");
            Assert.Equal(0, run.ExitCode);

            // The segment must equal this list byte for byte. It holds one entry for Note, with
            // each literal parameter name followed by a NUL and its encoded value. Total and Path
            // have no entry, and the body shared by HlrA and HlrB appears only once.
            List<byte> expected = new List<byte> { 2, 0 };
            expected.AddRange(Encoding.ASCII.GetBytes("Note\0"));
            expected.AddRange(new byte[] { 3, 0, 0, 0 });
            expected.AddRange(Encoding.ASCII.GetBytes("Count\0"));
            expected.AddRange(new byte[] { 1, 0xFB, 0xFF, 0xFF, 0xFF });
            expected.AddRange(Encoding.ASCII.GetBytes("Flag\0"));
            expected.AddRange(new byte[] { 3, 1 });
            expected.AddRange(Encoding.ASCII.GetBytes("Text\0"));
            expected.AddRange(new byte[] { 2, 0xC0, 0xFF, 0, 0 });
            Assert.Equal(expected.ToArray(), File.ReadAllBytes(Path.Combine(run.Obj, "messages.segment")));

            // Identical handlers are emitted once; the second one's transition gets the first one's address.
            string hasm = run.ObjText("handlers.hasm");
            Assert.Single(Regex.Matches(hasm, "function Hlr[AB]\n"));
            // Note is the only message, so it is sent as number 0.
            Assert.Contains("  message\t0\n", hasm);
            // Total, read from the event, is loaded by name and set at run time. Path's form is
            // loaded as a backslash literal and set the same way, while Count, which lives in the
            // segment, is never set in code.
            Assert.Contains("  lds\t\"Total\"\n  set\n", hasm);
            Assert.Contains("  lds\t\"\\\"\n  lds\t\"Path\"\n  set\n", hasm);
            Assert.DoesNotContain("\"Count\"", hasm);
            MetaTextLine transitions = run.ObjTree("Demo.utx").Nodes[0].QueryNode("States").Nodes[0].QueryNode("Transitions");
            // Transition B's handler value is the code.def value of HlrA.
            Assert.Equal(run.ObjTree("code.def").QueryNode("HlrA").KeyValue, transitions.QueryNode("B").QueryNode("Handler").KeyValue);
        }

        [Fact]
        public void VerifyJumpsLabelsAndCachedArguments()
        {
            TestRun run = new TestRun();
            run.Write("handlers.utx", "<root> : Kernel/Handlers/Demo\nDemo\n"
                // an argument's length and field read twice: checked, then stored
                + "  HlrA\n    Verify\n      00 : *\n        Request : 0\n          Data.Length : 3\n          Info.Size : 2\n"
                + "        Store\n          Data.Length : ?n\n          Info.Size : ?m\n        Send : $Peer\n          Got\n            N : ?n\n            M : ?m\n"
                // two sections of one source: a message of another source skips both
                + "  HlrB\n    Verify\n      00 : 5\n        Send : $Peer\n          Five\n      01 : 5\n        Send : $Peer\n          FiveAgain\n"
                // three sources: a message of source 6 reaches the second section
                + "  HlrC\n    Verify\n      00 : 5\n        Send : $Peer\n          Five\n      01 : 6\n        Send : $Peer\n          Six\n      02 : 7\n        Send : $Peer\n          Seven\n"
                // a conditional send, then an optional-target send
                + "  HlrE\n    Verify\n      00 : *\n        Request : 0\n          Kind : 1\n        Send : $Peer, 0, $Flag\n          One\n"
                + "      01 : *\n        Request : 0\n          Kind : 2\n        Send\n          To : $Peer\n            Two\n"
                // a one-of list of the activator's arguments
                + "  HlrF\n    Verify\n      00 : -\n        ?event.Kind : <L:?activator.A, ?activator.B>\n        Send : $Peer\n          Match\n");
            string machine = "Demo\n  Options\n  States\n    Idle\n      Transitions\n";
            foreach (string h in new[] { "A", "B", "C", "E", "F" })
                machine += "        " + h + " : Idle\n          Handler : Hlr" + h + "\n";
            run.Write("Demo.utx", machine);
            run.Compile("--asm");
            Assert.Equal(0, run.ExitCode);

            // Splits the assembly before each "function " and keys each chunk by its name:
            // "function HlrB\n..." skips the nine characters of "function " and keeps "HlrB" up to
            // the newline.
            Dictionary<string, string> functions = Regex.Split(run.ObjText("handlers.hasm"), "(?=function )").Where(f => f != "")
                .ToDictionary(f => f.Substring(9, f.IndexOf('\n') - 9));
            foreach (string f in functions.Values)
            {
                // a local is written before it is read, and no label stands twice
                HashSet<string> written = new HashSet<string>();
                // peek and pop count as writes of a $NN local and push counts as a read, so
                // pushing a local before any peek or pop of it fails the test.
                foreach (Match m in Regex.Matches(f, @"  (peek|pop|push)\t(\$\d\d)\n"))
                    if (m.Groups[1].Value == "push") Assert.Contains(m.Groups[2].Value, written);
                    else written.Add(m.Groups[2].Value);
                // Labels are whole lines of the form "name:".
                var labels = Regex.Matches(f, @"^(\w+):$", RegexOptions.Multiline).Select(m => m.Value).ToList();
                Assert.Equal(labels.Distinct().Count(), labels.Count);
            }
            // The tail pins HlrB's layout. After the njump to l02, the first section sends and
            // ends; l01 opens the second section, which also sends and ends; l02 holds only the
            // closing end.
            Assert.EndsWith("  njump\tl02\n  push\t#02\n  message\t1\n  send\n  end\nl01:\n  push\t#02\n  message\t2\n  send\n  end\nl02:\n  end\n", functions["HlrB"]);
            // In HlrC the source is loaded, compared against 5, and njump goes to l01.
            Assert.Contains("  lds\t5\n  eq\t2\n  njump\tl01\n", functions["HlrC"]);
        }

        [Fact]
        public void MessageNumberPastTheSegmentsByteIsFatal()
        {
            TestRun run = new TestRun();
            string handlers = "<root> : Kernel/Handlers/Demo\nDemo\n  HlrA\n    Send : $Peer\n";
            // The loop runs from 0 to 256 inclusive, giving 257 messages M0 to M256, one more than
            // the 256 values a byte holds.
            for (int i = 0; i <= 256; i++) handlers += "      M" + i + "\n";
            run.Write("handlers.utx", handlers);
            run.Write("Demo.utx", "Demo\n  Options\n  States\n    Idle\n      Transitions\n        A : Idle\n          Handler : HlrA\n");
            run.Compile("--asm");
            Assert.Equal(1, run.ExitCode);
            Assert.Contains("[FATAL]", run.Output);
            // The fatal error stops the run before messages.segment is written.
            Assert.False(File.Exists(Path.Combine(run.Obj, "messages.segment")));
        }

        static Dictionary<string, string> Numbers(TestRun run)
        {
            // Each node of messages.hdef holds, as its first child, a message name with its number
            // as KeyValue; ToDictionary throws if a name appears twice.
            return run.ObjTree("messages.hdef").Nodes.ToDictionary(m => m.Nodes[0].Key, m => m.Nodes[0].KeyValue);
        }
    }
}
