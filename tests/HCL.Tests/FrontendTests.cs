/*
 * Compiles without --asm and inspects the handlers.utx that the front end writes to obj. It checks
 * that the example's sugar constructs and its templates are rewritten into core forms such as
 * Verify, Send, Raise and Set. A Call to a missing handler must end the run with a fatal message.
 */
using System.IO;
using System.Linq;
using Xunit;
using Zalnovel.Model;

namespace HCL.Tests
{
    public class FrontendTests
    {
        /// <summary>
        /// Depth-first search of the descendants of n, not n itself; returns the first node whose
        /// Key matches, or null.
        /// </summary>
        static MetaTextLine Find(MetaTextLine n, string key)
        {
            foreach (MetaTextLine c in n.Nodes)
            {
                MetaTextLine f = c.Key == key ? c : Find(c, key);
                if (f != null) return f;
            }
            return null;
        }

        [Fact]
        public void EachConstructOfTheExampleBecomesCoreForms()
        {
            TestRun run = new TestRun().Compile();
            Assert.Equal(0, run.ExitCode);
            MetaTextLine demo = run.ObjTree("handlers.utx").QueryNode("Demo");

            // None of these keys may remain at any depth of the Demo handlers.
            foreach (string key in new[] { "Try", "Except", "Answer", "Notify", "Call", "SetTo", "On", "Async", "Await", "1>" })
                Assert.Null(Find(demo, key));
            // Exactly one handler is named Start.
            Assert.Single(demo.Nodes, h => h.Key == "Start");

            MetaTextLine verify = demo.QueryNode("HlrTry").QueryNode("Verify");
            // HlrTry's Verify has two sections: Failed is sent from the second, and OnLevel0 is
            // raised from the first.
            Assert.Equal(2, verify.NodesCount);
            Assert.Equal("Send", Find(verify.Nodes[1], "Failed").Parent.Key);
            Assert.Equal("Raise", Find(verify.Nodes[0], "OnLevel0").Parent.Key);

            MetaTextLine front = demo.QueryNode("HlrFront");
            // The first assignment in HlrFront's Set must end with ", 1>".
            Assert.EndsWith(", 1>", front.QueryNode("Set").Nodes[0].KeyValue);
            Assert.Equal("\"level\"", Find(front, "Note").QueryNode("Text").KeyValue);
            Assert.Equal("0", front.QueryNode("Set").Nodes.Last().KeyValue); // Call : HlrUnused, whose body is "$Limit : 0"
            // Raise lists OnLevel0 and the two generated handlers in this order, and the async one
            // carries a sum child.
            Assert.Equal(new[] { "OnLevel0", "HlrFrontAsync1", "HlrFrontAwait2" }, front.QueryNode("Raise").GetChildKeyNames());
            Assert.NotNull(front.QueryNode("Raise").QueryNode("HlrFrontAsync1").QueryNode("sum"));

            // The generated handlers hold the moved bodies: the async one stores sum and contains
            // Later, and the await one sends Awaited, then Done.
            Assert.NotNull(demo.QueryNode("HlrFrontAsync1").QueryNode("Store").QueryNode("sum"));
            Assert.NotNull(Find(demo.QueryNode("HlrFrontAsync1"), "Later"));
            Assert.Equal(new[] { "Awaited", "Done" }, demo.QueryNode("HlrFrontAwait2").QueryNode("Send").GetChildKeyNames());
            Assert.NotNull(Find(demo.QueryNode("OnLevel0"), "LevelChanged"));
            Assert.NotNull(Find(demo.QueryNode("Start"), "Started"));
            Assert.NotNull(demo.QueryNode("Start").QueryNode("Set"));

            // Line breaks are reduced to "\n" before the dfs output is searched for the Mappings
            // block.
            Assert.Contains("Mappings\n  Short\n    1 : \"One\"", run.ObjText("hcl.dfs.utx").Replace("\r", ""));
        }

        [Fact]
        public void TemplateArgumentsReplaceItsParametersAlsoInNestedTemplates()
        {
            TestRun run = new TestRun();
            File.Delete(Path.Combine(run.Machine, "Demo.utx"));
            // Greet takes three parameters. Wrap calls Greet with 8, its own ?what and 1, so one
            // template is used inside another.
            run.Write("dsl.utx", "Templates\n  Greet : ?to, ?text, ?n\n    Send : ?to\n      Hello\n        Text : ?text\n        Size : <Add:?n, 2>\n          SetTo : $Last\n"
                + "  Wrap : ?what\n    Greet : 8, ?what, 1\n");
            // "a, b" and <Add:5, 6> both contain commas, yet each must reach Greet as a single
            // argument.
            run.Write("handlers.utx", "<root> : Kernel/Handlers/Demo\nDemo\n  HlrA\n    Greet : 7, \"a, b\", <Add:5, 6>\n  HlrB\n    Wrap : \"w\"\n");
            run.Compile();
            Assert.Equal(0, run.ExitCode);
            MetaTextLine demo = run.ObjTree("handlers.utx").QueryNode("Demo");

            MetaTextLine send = demo.QueryNode("HlrA").QueryNode("Send");
            Assert.Equal("7", send.KeyValue);
            Assert.Equal("\"a, b\"", send.QueryNode("Hello").QueryNode("Text").KeyValue);
            // Arguments replace parameters as text: ?n in <Add:?n, 2> becomes <Add:5, 6>, giving
            // <Add:<Add:5, 6>, 2>.
            Assert.Equal("<Add:<Add:5, 6>, 2>", send.QueryNode("Hello").QueryNode("Size").KeyValue);
            // a SetTo in a message param is read by the generator and stays
            Assert.NotNull(send.QueryNode("Hello").QueryNode("Size").QueryNode("SetTo"));

            send = demo.QueryNode("HlrB").QueryNode("Send");
            Assert.Equal("8", send.KeyValue);
            Assert.Equal("\"w\"", send.QueryNode("Hello").QueryNode("Text").KeyValue);
            // No Greet or Wrap call is left anywhere in Demo.
            Assert.Null(Find(demo, "Greet") ?? Find(demo, "Wrap"));
        }

        [Fact]
        public void CallOfAMissingHandlerEndsTheProgram()
        {
            TestRun run = new TestRun();
            run.Write("handlers.utx", "<root> : Kernel/Handlers/Demo\nDemo\n  HlrA\n    Call : HlrNone\n");
            run.Compile();
            Assert.Equal(1, run.ExitCode);
            // The fatal message quotes the offending line.
            Assert.Contains("[FATAL] Call : HlrNone", run.Output);
        }
    }
}
