/*
 * These tests check what the hcl compiler writes for a small state machine called Demo. Each test
 * builds a TestRun, which runs the compiler on a fresh copy of the example project in a folder of
 * its own. Some tests first overwrite the project's handlers.utx and Demo.utx with the texts
 * below. After compiling, a test reads the exit code and output, or parses a file from obj into a
 * MetaTextLine tree and queries it by node name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using Zalnovel.Model;

namespace HCL.Tests
{
    public class StateMachineTests
    {
        /// <summary>
        /// Nesting is by two-space indentation. HlrEmpty holds a Set with no children, which the
        /// --asm test expects to be dropped.
        /// </summary>
        const string Handlers = "<root> : Kernel/Handlers/Demo\nDemo\n  HlrInit\n    Store\n      Value : ?a\n    Raise\n      Started\n        Value : ?a\n"
            + "  HlrCount\n    Receive\n      Value : ?b\n    Raise\n      Counted\n        Value : ?b\n"
            + "  HlrPing\n    Verify\n      00 : *\n        Ping : 0\n          Id : 1\n        Send : $Peer\n          Pong\n"
            + "  HlrEmpty\n    Set\n    Send : $Peer\n      Empty\n";
        /// <summary>
        /// The Kernel.Pulse transition has no Handler line, so Transitions yields it but finds no
        /// handler under it.
        /// </summary>
        const string Machine = "Demo\n  Options\n  States\n    Idle\n      Transitions\n        Start : @Running\n          Handler : HlrInit\n        Ping : Idle\n          Handler : HlrPing\n"
            + "    @Running\n      Transitions\n        Count : @Running\n          Handler : HlrCount\n        Empty : @Running\n          Handler : HlrEmpty\n        Kernel.Pulse : Idle\n";

        /// <summary>
        /// Every call starts from a new project copy, so tests share no files. The options go after
        /// the machine, project and obj paths.
        /// </summary>
        static TestRun Custom(params string[] options)
        {
            TestRun run = new TestRun();
            run.Write("handlers.utx", Handlers);
            run.Write("Demo.utx", Machine);
            return run.Compile(options);
        }

        /// <summary>
        /// Yields the transition lines of all states, taken state by state in the order they
        /// appear.
        /// </summary>
        static IEnumerable<MetaTextLine> Transitions(MetaTextLine machine)
        {
            return machine.QueryNode("Demo").QueryNode("States").Nodes.SelectMany(s => s.QueryNode("Transitions").Nodes);
        }

        [Fact]
        public void ExampleMachineKeepsUsedHandlersWithTheirTypes()
        {
            // Compiles the example project as copied, without writing any file.
            TestRun run = new TestRun().Compile();
            Assert.Equal(0, run.ExitCode);
            MetaTextLine main = run.ObjTree("handlers.utx").QueryNode("Demo");
            Assert.Null(main.QueryNode("HlrUnused"));
            // Send : $Z (from Raise) is a Raise again: type bit 8, not 4
            MetaTextLine stop = main.QueryNode("HlrStop");
            Assert.NotNull(stop.QueryNode("Raise"));
            // The mask 12 keeps only bits 4 and 8, so a result of 8 means bit 8 is set and bit 4
            // is clear.
            Assert.Equal(8, int.Parse(stop.KeyValue) & 12);
            // $Counter : 0 is known when HlrInit sends
            Assert.Equal("0", main.QueryNode("HlrInit").QueryNode("Send").Nodes[0].QueryNode("Total").KeyValue);
            int handlers = 0;
            foreach (MetaTextLine t in Transitions(run.ObjTree("Demo.utx")))
            {
                MetaTextLine h = t.QueryNode("Handler");
                // Transitions without a Handler line, such as a Kernel.Pulse, are not counted.
                if (h == null) continue;
                handlers++;
                Assert.Equal(main.QueryNode(h.KeyValue).KeyValue, h.QueryNode("Type").KeyValue);
            }
            // 11 is the number of handled transitions in the example machine.
            Assert.Equal(11, handlers);
            MetaTextLine module = run.ObjTree("module.utx").QueryNode("Demo");
            Assert.NotNull(module.QueryNode("CodeBase"));
            Assert.Equal("$%", module.QueryNode("Globals").QueryNode("$StateTimeOut").KeyValue);
        }

        [Fact]
        public void TransitionToMissingHandlerIsFatal()
        {
            TestRun run = new TestRun();
            run.Write("Demo.utx", "Demo\n  Options\n  States\n    Idle\n      Transitions\n        Start : Idle\n          Handler : HlrMissing\n");
            run.Compile();
            Assert.Equal(1, run.ExitCode);
            // Output holds standard output and standard error joined together.
            Assert.Contains("[FATAL] Handler HlrMissing", run.Output);
        }

        [Fact]
        public void ChainThroughStatesThatPulseToEachOtherEnds()
        {
            TestRun run = new TestRun();
            run.Write("handlers.utx", Handlers);
            // @Ping and @Pong pulse to each other without handlers. An exit code of 0 shows the
            // compile finished instead of being killed by TestRun's time limit.
            run.Write("Demo.utx", "Demo\n  Options\n  States\n    Idle\n      Transitions\n        Start : @Ping\n          Handler : HlrInit\n"
                + "    @Ping\n      Transitions\n        Kernel.Pulse : @Pong\n    @Pong\n      Transitions\n        Kernel.Pulse : @Ping\n");
            run.Compile();
            Assert.Equal(0, run.ExitCode);
        }

        [Fact]
        public void OptimizedFormsAndChainRegisters()
        {
            MetaTextLine main = Custom().ObjTree("handlers.utx").QueryNode("Demo");
            Assert.Equal("89", main.QueryNode("HlrInit").KeyValue);  // 1+8+16 and 64
            Assert.Equal("67", main.QueryNode("HlrPing").KeyValue);  // 1+2, plain Verify out of @ states, and 64
            // HlrInit enters @Running where HlrCount runs: their locals must not share a register
            HashSet<string> a = Registers(main.QueryNode("HlrInit")), b = Registers(main.QueryNode("HlrCount"));
            // Without these checks, two empty sets would trivially pass the Overlaps test.
            Assert.NotEmpty(a);
            Assert.NotEmpty(b);
            Assert.False(a.Overlaps(b));
        }

        static HashSet<string> Registers(MetaTextLine h)
        {
            // Collects the distinct register names in the serialized handler, for example "$%3".
            return new HashSet<string>(Regex.Matches(h.Serialize(""), @"\$%\d+").Select(m => m.Value));
        }

        [Fact]
        public void AsmTurnsReceiveAndDropsEmptyActions()
        {
            // With --asm the compiler writes handlers.htx, and the test reads that file instead of
            // handlers.utx.
            MetaTextLine main = Custom("--asm").ObjTree("handlers.htx").QueryNode("Demo");
            MetaTextLine count = main.QueryNode("HlrCount");
            Assert.Null(count.QueryNode("Receive"));
            Assert.NotNull(count.QueryNode("Store").QueryNode("Value"));
            MetaTextLine empty = main.QueryNode("HlrEmpty");
            Assert.Null(empty.QueryNode("Set"));
            // Bit 32 must be clear in HlrEmpty's type once its empty Set is removed.
            Assert.Equal(0, int.Parse(empty.KeyValue) & 32);
        }
    }
}
