/*
 * Checks what the simplifying passes leave in obj/handlers.utx: globals and locals moved to "$%"
 * registers, switches turned into numbered Verify sections, and assignments joined or dropped.
 * Each test either writes its own handlers or uses the default project, compiles, and reads the
 * result back as text or, through Handler, as a tree.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using Zalnovel.Model;

namespace HCL.Tests
{
    public class SimplifyTests
    {
        static MetaTextLine Handler(TestRun run, string name)
        {
            return run.ObjTree("handlers.utx").QueryNode("Demo").QueryNode(name);
        }

        [Fact]
        public void ExampleGetsRegistersNumberedSectionsAndShortLambdas()
        {
            TestRun run = new TestRun().Compile();
            Assert.Equal(0, run.ExitCode);
            string text = run.ObjText("handlers.utx");
            // globals and locals in registers, the timeout on "$%", lambdas in their short forms
            Assert.DoesNotMatch(@"\$(Counter|Limit|Mode|Peer|StateTimeOut)\b", text);
            // The only ? names that may remain start with event or activator.
            Assert.DoesNotMatch(@"\?(?!event|activator)\w", text);
            Assert.Contains("$% : 5000", text);
            Assert.DoesNotContain("<Increment:", text);

            MetaTextLine count = Handler(run, "HlrCount");
            MetaTextLine set = count.QueryNode("Set");
            // The counter is found by its value: the Set entry whose value starts with "<D:" names
            // its own register inside it.
            string counter = set.Nodes.First(e => e.KeyValue.StartsWith("<D:")).Key;
            Assert.Equal("<D:" + counter + ">", set.QueryNode(counter).KeyValue);
            // the registers of the globals and of the locals of the chain Init, Count, Check, Stop
            string[] registers =
            {
                counter, Handler(run, "HlrInit").QueryNode("Send").KeyValue,
                count.QueryNode("Store").QueryNode("Value").KeyValue,
                set.Nodes.First(e => e.KeyValue.StartsWith("<Add:")).Key,
                Handler(run, "HlrCheck").QueryNode("Verify").Nodes[1].QueryNode("Send").KeyValue,
                count.QueryNode("Verify").Nodes[0].QueryNode("Send").KeyValue
            };
            // Each of these values must be a numbered register, and no two may be the same.
            Assert.All(registers, r => Assert.Matches(@"^\$%\d+$", r));
            Assert.Equal(registers.Length, registers.Distinct().Count());

            // the Switch's sections, its Default last, with no conditions
            MetaTextLine verify = count.QueryNode("Verify");
            Assert.Equal(new[] { "00", "01", "02" }, verify.GetChildKeyNames());
            // The Default section comes last, and its key value "-" carries no condition.
            Assert.Equal("-", verify.Nodes[2].KeyValue);
            Assert.Equal(new[] { "Set", "Send" }, verify.Nodes[2].GetChildKeyNames());

            // --small leaves the globals in memory; locals and the timeout still get registers
            text = run.Compile("--small").ObjText("handlers.utx");
            // With --small, $Counter stays in memory under its own name.
            Assert.Contains("$Counter", text);
            Assert.Contains("$% : 5000", text);
            Assert.DoesNotMatch(@"\?(?!event|activator)\w", text);
        }

        [Fact]
        public void LeastUsedGlobalsStayInMemoryPastMaxAvailable()
        {
            // HlrA sets $G1 to $G26 and HlrB sets $G3 to $G26, so $G3 to $G26 are used twice and
            // $G1 and $G2 once. With $T in HlrC, that makes 27 globals besides the timeout.
            string a = "", b = "";
            for (int i = 1; i <= 26; i++) a += "      $G" + i + " : " + i + "\n";
            for (int i = 3; i <= 26; i++) b += "      $G" + i + " : 0\n";
            TestRun run = new TestRun();
            File.Delete(Path.Combine(run.Machine, "Demo.utx"));
            run.Write("handlers.utx", "<root> : Kernel/Handlers/Demo\nDemo\n  HlrA\n    Set\n" + a
                + "      $StateTimeOut : 5000\n  HlrB\n    Set\n" + b + "  HlrC\n    Set\n      $T : <$StateTimeOut>\n");
            string text = run.Compile().ObjText("handlers.utx");

            // 27 globals, 24 registers: the three used once stay in memory
            Assert.Contains("$G1 : 1", text);
            Assert.Contains("$G2 : 2", text);
            // $T keeps its memory name, but its value <$StateTimeOut> is replaced by "$%".
            Assert.Contains("$T : $%\n", text.Replace("\r", ""));
            Assert.DoesNotMatch(@"\$G([3-9]|1\d|2\d)\b", text);
            // the timeout is "$%" and takes none of the 24 numbered registers
            Assert.Contains("$% : 5000", text);
            HashSet<string> registers = new HashSet<string>(Regex.Matches(text, @"\$%\d+").Select(m => m.Value));
            // Exactly 24 distinct numbered registers appear, with $%23 among them.
            Assert.Equal(24, registers.Count);
            Assert.Contains("$%23", registers);
        }

        [Fact]
        public void PassesJoinDropAndReadStoredParameters()
        {
            TestRun run = new TestRun();
            File.Delete(Path.Combine(run.Machine, "Demo.utx"));
            run.Write("handlers.utx", @"<root> : Kernel/Handlers/Demo
Demo
  HlrA
    Store : 1
      Value
    Set
      ?e : ?event
      ?a : 1
      ?a : 2
      ?u : 7
      ?a : ?a
      $Last : ?activator.Value
    Set
      $Out : <Add:?a, ?Value>
      $Ev : ?event.Value
    Switch : ?e.Kind
      Default
        Set
          $Mode : 0
      1
        Send : $Peer
          One
    Send : $Peer
      Two
");
            string text = run.Compile("--small").ObjText("handlers.utx").Replace("\r", "");
            // The stored Value gets ?_0, and every read of it, through ?activator.Value, ?Value or
            // ?event.Value, becomes ?_0. Of the ?a assignments only "?_1 : 2" remains, while ?e,
            // ?u and "?a : ?a" are dropped. The two Sets become one. The Switch becomes a Verify:
            // case 1 is section 00 with "?event.Kind : 1", Default is section 01, and the trailing
            // send of Two is copied into both.
            Assert.Contains(@"
  HlrA : 1
    Store : 1
      Value : ?_0
    Set
      ?_1 : 2
      $Last : ?_0
      $Out : <Add:?_1, ?_0>
      $Ev : ?_0
    Verify
      00 : -
        ?event.Kind : 1
        Send : $Peer
          One
          Two
      01 : -
        Set
          $Mode : 0
        Send : $Peer
          Two
", text);
        }
    }
}
