/*
 * Translates handler trees parsed from meta text into text assembly for a stack machine.
 * ConvertHandler resets the per-handler state and routes each handler to one of three converters.
 * Each converter emits a body that first pops the incoming message into $00, then prefixes a
 * "local N" header giving the locals the body reserved through FCounter. Convert turns literals,
 * registers, ?event and ?activator paths and lambda calls into instructions, and
 * GenerateGetArgument caches fetched message parameters in locals through FIndex. Distributor must
 * be set before any register name is converted. The messages, transform names and DFS names
 * collected along the way are dumped afterwards by GetMessagesSegment, GetTransformIndex and
 * GetDfsIndex.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Zalnovel.Core;
using Zalnovel.Diagnostics;
using Zalnovel.Model;
using Zalnovel.Parsing;

namespace Zalnovel.Tools.HCL
{
    /// <summary>
    /// Nearly all state is static, so every instance and every handler converted in the process
    /// shares it; only Messages and FSends belong to an instance. ConvertHandler resets FCounter,
    /// FIndex, FIndexCopy, the namespace and the activator flag. The label counters, FBorder,
    /// FStoredBeforeJump and the transform and DFS registries carry over from one handler to the
    /// next.
    /// </summary>
    class HNextGenerator
    {
        /// <summary>
        /// Whether handler being transformed is 
        /// the handler of an activator node
        /// </summary>
        static bool FIsActivator;

        /// <summary>
        /// Parses the file at s with code page 1251 and hands the result to Messages.LoadSegment. A
        /// path that does not exist is skipped silently, while parse errors reach the caller.
        /// </summary>
        internal void LoadMessagesSegment(string s)
        {
            if (System.IO.File.Exists(s))
                Messages.LoadSegment(MetaTextParser.ParseFile(s, Terminator.Instance, Encoding.GetEncoding(1251)));
        }

        /// <summary>
        /// Defines what code will be generated
        /// </summary>
        public static TargetPlatform Platform { get; set; }

        /// <summary>
        /// Name of namespace of the machine
        /// </summary>
        static string FMachineNamespace;

        /// <summary>
        /// Contains current free local index
        /// </summary>
        static int FCounter;

        /// <summary>
        /// Per-instance message registry: InsertSendTo registers each built message here and emits
        /// the returned value after "message", and GetMessagesSegment dumps it.
        /// </summary>
        private readonly MessagesSegment Messages = new MessagesSegment();

        /// <summary>
        /// List of transform names
        /// </summary>
        public static readonly List<string> FMappings = new List<string>();

        /// <summary>
        /// Index of transform names
        /// </summary>
        public static readonly Dictionary<string, int> FMappingsIndex = new Dictionary<string, int>();

        /// <summary>
        /// List of DFS names
        /// </summary>
        public static readonly List<string> FDfs = new List<string>();

        /// <summary>
        /// Index of DFS names
        /// </summary>
        public static readonly Dictionary<string, int> FDfsIndex = new Dictionary<string, int>();

        /// <summary>
        /// Gets or sets distributor object
        /// </summary>
        public static RegisterDistributor Distributor { get; set; }

        /// <summary>
        /// Name of current in-machine processing unit
        /// </summary>
        public static string Self = "#25";

        /// <summary>
        /// Name of current handler initiator
        /// </summary>
        public static string Activator = "#26";

        /// <summary>
        /// Used to store known parameters' local indices
        /// </summary>
        static readonly Dictionary<string, int> FIndex = new Dictionary<string, int>();

        /// <summary>
        /// Used to store known parameters' local indices
        /// </summary>
        static readonly Dictionary<string, int> FIndexCopy = new Dictionary<string, int>();

        /// <summary>
        /// Stored parameters border
        /// </summary>
        static int FBorder = 0;

        /// <summary>
        /// Stored parameters border
        /// </summary>
        static int FStoredBeforeJump = 0;

        /// <summary>
        /// Index of next OneOf constant label
        /// </summary>
        static int FOneOfLabels = 0;

        /// <summary>
        /// Index of next RangeCheck constant label
        /// </summary>
        static int FRangeCheckLabels = 0;

        /// <summary>
        /// Map a [transform,mapping] pair to unique zero-based ID
        /// </summary>
        /// <param name="dfs"></param>
        /// <param name="mapping"></param>
        /// <returns></returns>
        private static int QueryMappingId(string dfs, string mapping)
        {
            // The lookup key joins DFS and mapping with a dot, while the stored name joins them
            // with "/Mappings/". The id is the list position, so GetTransformIndex prints each
            // name next to the id emitted in convert or invert. Example: a first call with
            // ("P","Q") stores "P/Mappings/Q" and returns 0, a repeat returns 0 again, and
            // ("P","R") then returns 1.
            var key = dfs + "." + mapping;
            int res;
            if (FMappingsIndex.TryGetValue(key, out res))
                return res;
            res = FMappings.Count;
            FMappingsIndex.Add(key, res);
            FMappings.Add(dfs + "/Mappings/" + mapping);
            return res;
        }

        /// <summary>
        /// Map a DFS name into unique zero-based ID
        /// </summary>
        /// <param name="dfs"></param>
        /// <returns></returns>
        private static int QueryDfsId(string dfs)
        {
            // Names that H.IsRegister accepts are keyed by their converted "#NN" form, so two
            // spellings that Distributor maps to the same index share one id. FDfs keeps the first
            // spelling seen, for the printed index.
            var name = dfs;
            if (H.IsRegister(name))
                name = ConvertRegisterName(name) ?? "";
            int res;
            if (FDfsIndex.TryGetValue(name, out res))
                return res;
            // FDfsIndex and FDfs grow together, so the dictionary count is also the list position
            // of the new name.
            res = FDfsIndex.Count;
            FDfsIndex.Add(name, res);
            FDfs.Add(dfs);
            return res;
        }

        /// <summary>
        /// Converts HNext handler to HNext-A
        /// </summary>
        /// <param name="handler"></param>
        public string ConvertHandler(MetaTextLine handler)
        {
            // The parent's key becomes the namespace that Convert prefixes to unqualified function
            // calls.
            FMachineNamespace = handler.Parent.Key;
            // Local numbering restarts for each handler; each converter then reserves $00 for the
            // incoming message before generating its body.
            FCounter = 0;
            // IsActivator parses KeyValue as an integer, so a non-numeric handler key throws here
            // before any routing.
            FIsActivator = IsActivator(handler);

            // Cached argument locals belong to the previous handler's numbering and must not leak
            // into this one.
            FIndex.Clear();
            FIndexCopy.Clear();
            Console.WriteLine("Processing " + handler.Key);
            // Key value "1" produces only raise sends. The listed values and "130" go through the
            // verify converter, and any other value is treated as a plain send handler.
            switch (handler.KeyValue)
            {
                case "1":
                    return ConvertFastRaiseHandler(handler);
                case "2":
                case "3":
                case "19":
                case "35":
                case "51":
                case "67":
                case "66":
                // Verifying and forwarding message
                case "130":
                    return ConvertVerifyHandler(handler);
                default:
                    return ConvertSendHandler(handler);
            }
        }

        /// <summary>
        /// Each child node of the handler is a message sent to Self; no store, set or verify step
        /// runs. FCounter is bumped first so that $00 is taken. The local header is formatted after
        /// the body because the body may reserve more locals; with no extra locals the result
        /// starts with "local 1".
        /// </summary>
        private string ConvertFastRaiseHandler(MetaTextLine handler)
        {
            var code = "";
            FCounter++;
            var body = "  pop\t$00\n";
            foreach (var raise in handler.Nodes)
            {
                body = InsertSendTo(body, Self, raise);
                body += "  send\n";
            }

            body += "  end\n";
            code += string.Format("  local\t{0}\n", FCounter);
            return code + body;
        }

        /// <summary>
        /// Sections run in a fixed order. Store fills registers from the message, then Set updates
        /// values from expressions that may read those registers. Only after that are the Send and
        /// Raise messages built, so their parameters see the updated state.
        /// </summary>
        public string ConvertSendHandler(MetaTextLine handler)
        {
            var code = "";
            FCounter++;
            var body = "  pop\t$00\n";
            GenerateStore(handler, ref body);
            GenerateSet(handler, ref body);
            GenerateSend(handler, ref body);
            GenerateRaise(handler, ref body);
            body += "  end\n";
            code += string.Format("  local\t{0}\n", FCounter);
            return code + body;
        }

        /// <summary>
        /// Generates raise instructions
        /// </summary>
        /// <param name="handler"></param>
        /// <param name="code"></param>
        private void GenerateRaise(MetaTextLine handler, ref string code)
        {
            // Raise is optional; each of its children is sent to Self, after any Send output.
            var raise = handler.QueryNode("Raise");
            if (raise == null)
                return;
            foreach (var message in raise.Nodes)
            {
                code = InsertSendTo(code, Self, message);
                code += "  send\n";
            }
        }

        /// <summary>
        /// Generates send secion
        /// </summary>
        /// <param name="handler"></param>
        /// <param name="code"></param>
        private void GenerateSend(MetaTextLine handler, ref string code)
        {
            // Send has two shapes. With an empty key value, each child is an optional send whose
            // key value is its own target spec. Otherwise the Send key value is one spec applied
            // to all its messages. A spec is "target", "target,delay" or "target,delay,condition",
            // split on commas and trimmed.
            var send = handler.QueryNode("Send");
            if (send == null)
                return;
            if (string.IsNullOrEmpty(send.KeyValue))
            {
                foreach (var optionalSend in send.Nodes)
                {
                    foreach (var message in optionalSend.Nodes)
                    {
                        // Each message gets its own lSS label, so the condition check of the
                        // previous message can jump here. Example: with FSends at 0 and two
                        // messages, labels lSS00 and lSS01 precede them and lSS02 follows the
                        // group.
                        code += $"lSS{FSends:D2}:\n";
                        var target = optionalSend.KeyValue.Split(',');
                        switch (target.Length)
                        {
                            case 1:
                                code = InsertSendTo(code, optionalSend.KeyValue, message);
                                code += "  send\n";
                                break;

                            // Unlike the three-part form, a two-part spec always emits the sleep,
                            // whatever the delay value.
                            case 2:
                                code += Convert(target[1].Trim());
                                code += "  sleep\n";
                                code = InsertSendTo(code, target[0].Trim(), message);
                                code += "  send\n";
                                break;

                            case 3:
                                {
                                    // A leading "!" negates the condition: the rest is converted
                                    // and "not 1" is appended.
                                    var c = target[2].Trim();
                                    if (c.StartsWith("!"))
                                    {
                                        code += Convert(c.Substring(1).Trim());
                                        code += "  not\t1\n";
                                    }
                                    else
                                        code += Convert(c);
                                    // The njump target is the label placed right after this
                                    // message's send, so a failed condition skips both the delay
                                    // and the send.
                                    code += $"  njump\tlSS{FSends + 1:D2}\n";
                                    // A delay of "*" or "0" means no sleep in this form.
                                    if (target[1].Trim() != "*" && target[1].Trim() != "0")
                                    {
                                        code += Convert(target[1].Trim());
                                        code += "  sleep\n";
                                    }
                                    code = InsertSendTo(code, target[0].Trim(), message);
                                    code += "  send\n";
                                }

                                break;
                        }

                        FSends++;
                    }

                    // The trailing label closes the group of this optional send and gives the last
                    // message's njump a target.
                    code += $"lSS{FSends:D2}:\n";
                    FSends++;
                }

                return;
            }

            {
                // A single spec covers all messages: the delay and condition are emitted once and
                // guard the whole batch.
                var target = send.KeyValue.Split(',');
                switch (target.Length)
                {
                    case 1:
                        foreach (var message in send.Nodes)
                        {
                            code = InsertSendTo(code, send.KeyValue, message);
                            code += "  send\n";
                        }

                        break;

                    case 2:
                        code += Convert(target[1].Trim());
                        code += "  sleep\n";
                        foreach (var message in send.Nodes)
                        {
                            code = InsertSendTo(code, target[0].Trim(), message);
                            code += "  send\n";
                        }

                        break;

                    case 3:
                        {
                            var c = target[2].Trim();
                            if (c.StartsWith("!"))
                            {
                                code += Convert(c.Substring(1).Trim());
                                code += "  not\t1\n";
                            }
                            else
                                code += Convert(c);
                            // Here FSends is advanced before the messages, so the njump target
                            // lSS{FSends+1} equals the label written after them. Example: FSends 5
                            // gives njump lSS06, FSends becomes 6, the label lSS06 follows the
                            // sends and FSends ends at 7.
                            code += $"  njump\tlSS{FSends + 1:D2}\n";
                            if (target[1].Trim() != "*" && target[1].Trim() != "0")
                            {
                                code += Convert(target[1].Trim());
                                code += "  sleep\n";
                            }
                            FSends++;
                            foreach (var message in send.Nodes)
                            {
                                code = InsertSendTo(code, target[0].Trim(), message);
                                code += "  send\n";
                            }

                            code += $"lSS{FSends:D2}:\n";
                            FSends++;
                        }

                        break;
                }
            }
        }

        /// <summary>
        /// Odd handler key values mark activator handlers: "3" gives 3 &amp; 1 = 1, true, and "2"
        /// gives false. In an activator handler the activator is the incoming message in $00
        /// itself; otherwise it is read from the Activator register.
        /// </summary>
        private static bool IsActivator(MetaTextLine handler)
        {
            var v = int.Parse(handler.KeyValue);
            return (v & 1) == 1;
        }

        private static void GenerateSet(MetaTextLine handler, ref string code)
        {
            // With a key value, the object it names is pushed and loaded before the child
            // assignments run: either a register or the activator's Properties.
            var set = handler.QueryNode("Set");
            if (set == null)
                return;
            if (!string.IsNullOrEmpty(set.KeyValue))
            {
                // The activator is $00 inside an activator handler, otherwise the Activator
                // register filled by an earlier Store with key value 1.
                if (set.KeyValue == "?activator.Properties")
                {
                    if (FIsActivator)
                        code += "  push\t$00\n";
                    else
                        code += "  push\t" + Activator + "\n";
                    code += $"  lds\tProperties\n";
                    code += "  get\n";
                }
                else
                    code += "  push\t" + ConvertRegisterName(set.KeyValue) + "\n";
                code += "  load\n";
            }

            // Each child assigns its converted key value expression to the register named by its
            // key; the key "$%" is closed with stt instead of a register pop.
            foreach (var expr in set.Nodes)
            {
                code += Convert(expr.KeyValue);
                if (expr.Key == "$%")
                    code += "  stt\t\n"; // we do not need to load aggregated value state
                else
                {
                    code += $"  pop\t{ConvertRegisterName(expr.Key)}\n";
                }
            }
        }

        private static void GenerateStore(MetaTextLine handler, ref string code)
        {
            // Store copies message parameters into registers. Each child's key is a parameter read
            // from $00 through the argument cache, and its key value is the destination register.
            // With key value "1", the whole message is first kept in the Activator register, which
            // Convert and InsertSendTo read in non-activator handlers.
            var store = handler.QueryNode("Store");
            if (store == null)
                return;
            if (store.KeyValue == "1")
            {
                code += $"  push\t$00\n";
                code += $"  pop\t{Activator}\n";
            }

            foreach (var arg in store.Nodes)
            {
                code += GenerateGetArgument("$00", arg.Key);
                code += $"  pop\t{ConvertRegisterName(arg.KeyValue)}\n";
            }
        }

        private static string GenerateGetArgument(string message, string param)
        {
            // Fetched values are cached per "message.param" string. The key is built before the
            // special names are mapped, so repeated references to the same parameter reuse one
            // local through push instead of fetching again. Every fetch path ends with peek into
            // the local numbered by FCounter, which then advances.
            string cacheKey = message + "." + param;
            int id;
            if (FIndex.TryGetValue(cacheKey, out id))
            {
                return $"  push\t${id:D2}\n";
            }

            // Three built-in names are swapped for HNext.MessageParamToAsm operands given as
            // negative numbers; any other name passes unchanged.
            switch (param)
            {
                case "Kind":
                    param = "-5";
                    break;
                case "SourceId":
                    param = "-2";
                    break;
                case "Generation":
                    param = "-4";
                    break;
            }

            // For "X.Length" the source X is fetched and cached first, then the length is taken
            // and stored with peek under the full key.
            if (param.EndsWith(".Length"))
            {
                // Seven characters is the length of ".Length". Example: "Track.Length" first
                // fetches "Track", which is cached as "$00.Track" if new. It then appends length
                // and caches the result under "$00.Track.Length" in the next local.
                param = param.Substring(0, param.Length - 7);
                var code = GenerateGetArgument(message, param);
                code += "  length\n";
                code += $"  peek\t${FCounter:D2}\n";
                FIndex.Add(cacheKey, FCounter);
                FCounter++;
                return code;
            }

            // For "A.B" the first part is fetched through the cache, then field B is read from it
            // and stored with peek, like the length case.
            int v = param.IndexOf(".", StringComparison.Ordinal);
            // v > 0 requires a non-empty first part. The nested field gets the same three name
            // swaps as a whole parameter, but only the first part goes through the cache.
            if (v > 0)
            {
                var k = param.Substring(0, v);
                var code = GenerateGetArgument(message, k);
                var field = param.Substring(v + 1);
                if (field == "SourceId") field = "-2";
                if (field == "Generation") field = "-4";
                if (field == "Kind") field = "-5";
                code += $"  lds\t{HNext.MessageParamToAsm(field)}\n";
                code += "  get\n";
                code += $"  peek\t${FCounter:D2}\n";
                FIndex.Add(cacheKey, FCounter);
                FCounter++;
                return code;
            }

            // For "X[expr]", the text between the first "[" and the final character is the index.
            // X is fetched through the cache, and GenerateExpression pushes the index before get.
            if (H.IsIndexAccessExpression(param))
            {
                var index1 = param.IndexOf("[", StringComparison.Ordinal);
                var indexExpr = param.Substring(index1 + 1, param.Length - index1 - 2);
                param = param.Substring(0, index1);
                var code2 = GenerateGetArgument(message, param);
                code2 += GenerateExpression(indexExpr);
                code2 += "  get\n";
                code2 += $"  peek\t${FCounter:D2}\n";
                FIndex.Add(cacheKey, FCounter);
                FCounter++;
                return code2;
            }

            // A plain parameter reads field param of the message and stores it in the next local.
            string code1 = "  push\t" + message + "\n";
            code1 += $"  lds\t{HNext.MessageParamToAsm(param)}\n";
            code1 += "  get\n";
            code1 += $"  peek\t${FCounter:D2}\n";
            FIndex.Add(cacheKey, FCounter);
            // Only plain fetches are copied to FIndexCopy, and only while its count is below
            // FBorder + FStoredBeforeJump. ConvertVerifyHandler sets those two values so that the
            // values fetched before the first conditional jump are the ones recorded.
            if (FIndexCopy.Count < FBorder + FStoredBeforeJump)
                FIndexCopy.Add(cacheKey, FCounter);
            FCounter++;
            return code1;
        }

        /// <summary>
        /// Verify handlers test the message against a list of sections, each an alternative with
        /// its own checks and actions. Every failed check jumps to the label of a later section
        /// chosen by the FindNextSectionLabel helpers, and every section ends with end. Store and
        /// Set run first and only once; the values they fetch are recorded in FIndexCopy, since
        /// FBorder is raised to 1000 for them.
        /// </summary>
        public string ConvertVerifyHandler(MetaTextLine handler)
        {
            var code = "";
            FCounter++;
            // Calc border
            var body = "  pop\t$00\n";
            FBorder = 1000;
            GenerateStore(handler, ref body);
            GenerateSet(handler, ref body);
            // The border becomes the number of cached values computed before any branch. With
            // FStoredBeforeJump at 1000, further fetches are still recorded until the first
            // conditional jump resets it to 0.
            FBorder = FIndexCopy.Count;
            FStoredBeforeJump = 1000;
            var conds = handler.QueryNode("Verify");
            int j = 0;
            int maxSection = 0;
            if (conds != null)
            {
                var needsGenerationCheck = IsGenerationCheckNeeded(conds);
                // Holds the last source id tested. It starts with a fixed placeholder, so a first
                // section whose id differs from it gets a source check.
                var previousSourceId = "hclhcl";
                foreach (var section in conds.Nodes)
                {
                    // Section labels are l00, l01 and so on, in order. j is incremented right
                    // away, so within the loop l{j} names the label of the next section.
                    body += $"l{j:D2}:\n";
                    j++;
                    var forwarding = new Dictionary<string, string>();
                    // A section may be entered by a jump from a point where locals cached later in
                    // an earlier section were never computed. The cache is therefore cut back to
                    // the copy made before the first branch whenever it has grown past the border.
                    if (FIndex.Count > FBorder)
                    {
                        FIndex.Clear();
                        foreach (var item in FIndexCopy)
                            FIndex.Add(item.Key, item.Value);
                    }

                    // A "-" section lists free conditions rather than parameters grouped under a
                    // source id.
                    if (section.KeyValue == "-")
                    {
                        foreach (var field in section.Nodes)
                        {
                            if (H.IsKeyword(field.Key))
                                continue;
                            // A field without a key value is an assignment "reg <- expr": the
                            // right side is converted and popped into the register named on the
                            // left.
                            if (string.IsNullOrEmpty(field.KeyValue))
                            {
                                int a = field.Key.IndexOf("<-", StringComparison.Ordinal);
                                string k = field.Key.Substring(0, a).Trim();
                                string v = field.Key.Substring(a + 2).Trim();
                                body += Convert(v);
                                body += $"  pop\t{ConvertRegisterName(k)}\n";
                            }
                            else
                            {
                                // Otherwise the key is an expression and the key value is its
                                // expected value. A SetTo child stores the computed value in a
                                // register and pushes it back, so it can still be compared.
                                body += Convert(field.Key);
                                if (field.KeyValue == "")
                                    field.KeyValue = "null";
                                var setTo1 = field.QueryNode("SetTo");
                                if (setTo1 != null)
                                {
                                    body += $"  pop\t{ConvertRegisterName(setTo1.KeyValue)}\n";
                                    body += $"  push\t{ConvertRegisterName(setTo1.KeyValue)}\n";
                                }


                                // A "*" value means no check, so no jump is emitted for this
                                // field.
                                if (field.KeyValue != "*")
                                {
                                    // When a range or one-of check is converted before the first
                                    // jump, FStoredBeforeJump is narrowed from 1000 to the current
                                    // copy count plus one.
                                    if (IsVerificator(field.KeyValue) && FStoredBeforeJump > 0)
                                        FStoredBeforeJump = FIndexCopy.Count + 1;
                                    body += Convert(field.KeyValue);
                                    // IsVerificator values leave a boolean themselves; any other
                                    // value is compared with eq 2 against the computed key.
                                    if (!IsVerificator(field.KeyValue))
                                        body += "  eq\t2\n";
                                    body += $"  njump\tl{FindNextSectionLabelMode2(j, conds, field):D2}\n";
                                    // After the first conditional jump no more fetched values are
                                    // copied, and the border freezes at the copy count.
                                    FStoredBeforeJump = 0;
                                    FBorder = FIndexCopy.Count;
                                }

                                maxSection = Math.Max(maxSection, j);
                            }
                        }
                    }
                    else
                    {
                        // A section keyed by a source id first compares the message's SourceId
                        // with it, and "*" accepts any source. The comparison is emitted only when
                        // the id differs from the last one tested, so consecutive sections with
                        // the same id test it once.
                        if (section.KeyValue != "*" && previousSourceId != section.KeyValue)
                        {
                            body += GenerateGetArgument("$00", "SourceId");
                            body += Convert(section.KeyValue);
                            body += "  eq\t2\n";
                            // A source mismatch skips every following section with the same id.
                            // Example: with ids A, A, B, a mismatch in section 0 (j = 1) jumps to
                            // l02.
                            var next = FindNextSectionLabelOnSourceFilter(j, conds, section);
                            body += $"  njump\tl{next:D2}\n";
                            maxSection = Math.Max(maxSection, next);
                            previousSourceId = section.KeyValue;
                            FStoredBeforeJump = 0;
                            FBorder = FIndexCopy.Count;
                        }

                        foreach (var arg in section.Nodes)
                        {
                            if (H.IsKeyword(arg.Key))
                                continue;
                            // Each argument node's key value is a generation. When the "*"
                            // sections disagree on generations, a value other than "0" is compared
                            // with the message Generation, and a mismatch jumps to l{j}, the next
                            // section. Example: in section 0, j is already 1, so the jump goes to
                            // l01.
                            if (needsGenerationCheck && arg.KeyValue != "0")
                            {
                                body += GenerateGetArgument("$00", "Generation");
                                body += Convert(arg.KeyValue);
                                body += "  eq\t2\n";
                                body += $"  njump\tl{j:D2}\n";
                                maxSection = Math.Max(maxSection, j);
                                FStoredBeforeJump = 0;
                                FBorder = FIndexCopy.Count;
                            }

                            foreach (var comp in arg.Nodes)
                            {
                                // Each component's key names a message parameter fetched through
                                // the cache. Its key value is the expected value, and an empty
                                // value is compared with null.
                                body += GenerateGetArgument("$00", comp.Key);
                                var setTo1 = comp.QueryNode("SetTo");
                                // SetTo copies the fetched value into a new local and records it.
                                // The copy is moved to its destination only after all checks of
                                // the section pass, so a failing section leaves registers
                                // untouched.
                                if (setTo1 != null)
                                {
                                    body += $"  peek\t${FCounter:D2}\n";
                                    forwarding.Add($"${FCounter:D2}", setTo1.KeyValue);
                                    FCounter++;
                                }

                                if (comp.KeyValue == "") comp.KeyValue = "null";
                                if (IsVerificator(comp.KeyValue) && FStoredBeforeJump > 0)
                                    FStoredBeforeJump = FIndexCopy.Count + 1;
                                body += Convert(comp.KeyValue);
                                if (!IsVerificator(comp.KeyValue))
                                    body += "  eq\t2\n";
                                // FindNextSectionLabel picks the first later section whose checks
                                // this failure does not already decide to fail.
                                var x = FindNextSectionLabel(j, conds, comp);
                                body += $"  njump\tl{x:D2}\n";
                                maxSection = Math.Max(maxSection, x);
                                FStoredBeforeJump = 0;
                                FBorder = FIndexCopy.Count;
                            }
                        }
                    }

                    // A forwarded value goes to the converted register when H.IsRegister accepts
                    // the destination; otherwise the destination text is used as the pop operand
                    // unchanged.
                    foreach (var fwd in forwarding)
                    {
                        body += $"  push\t{fwd.Key}\n";
                        if (H.IsRegister(fwd.Value))
                            body += "  pop\t" + ConvertRegisterName(fwd.Value) + "\n";
                        else
                            body += $"  pop\t{fwd.Value}\n";
                    }
                    // A section that passed all its checks runs its own Store, Set, Send and Raise
                    // in the same order as a send handler. It ends there, so control never falls
                    // into the next section.
                    GenerateStore(section, ref body);
                    GenerateSet(section, ref body);
                    GenerateSend(section, ref body);
                    GenerateRaise(section, ref body);
                    body += "  end\n";
                }

                // The label after the last section catches jumps that skip every section; it uses
                // the same two-digit format as the section labels.
                body += "l" + j.ToString().PadLeft(2, '0') + ":\n";

                // maxSection holds the largest section number seen by the mode 2 checks and the
                // largest jump target of the other checks. The trailing end is emitted only when
                // maxSection reaches j, the section count, or when there are no sections at all.
                if (conds.Nodes.Count == 0 || maxSection == j)
                    body += "  end\n";
            }
            else
                body += "  end\n";

            
            // The header uses FCounter after the whole body, which includes the locals reserved by
            // fetches, SetTo copies and range checks.
            code += $"  local\t{FCounter}\n";
            return code + body;
        }

        private static bool IsGenerationCheckNeeded(MetaTextLine verify)
        {
            // Generation checks are needed only when the non-keyword argument nodes of "*"
            // sections do not all share one key value. Example: values 1 and 1 return false, while
            // 1 and 2 return true. An empty value leaves id empty, so the next value becomes the
            // reference.
            var id = "";
            foreach (var section in verify.Nodes)
            {
                if (section.KeyValue == "*")
                {
                    foreach (var arg in section.Nodes)
                    {
                        if (H.IsKeyword(arg.Key))
                            continue;
                        if (String.IsNullOrEmpty(id))
                            id = arg.KeyValue;
                        else
                        {
                            if (id != arg.KeyValue)
                                return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// For comparison with fields configured for forwarding
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static bool IsVerificator(string value)
        {
            // Only lambdas starting with <M: or <L: count. Convert turns M into GenerateRangeCheck
            // and L into GenerateOneOfCheck; both work on the value already on the stack and leave
            // a boolean, so callers skip the eq 2 comparison for them.
            if (MetaText.IsLambda(value))
                return value.Trim().StartsWith("<M:") || value.Trim().StartsWith("<L:");
            return false;
        }

        /// <summary>
        /// For a source filter failure, returns the first later section with a different source ID,
        /// or the section count (the trailing label) when all remaining ones share it.
        /// </summary>
        private static int FindNextSectionLabelOnSourceFilter(int counter, MetaTextLine verify,
            MetaTextLine section)
        {
            // counter is already the index of the next section. For a "*" id it is returned as is;
            // otherwise the scan skips the sections that share the id. Example: ids A, A, B with
            // counter 1 give 2.
            if (counter < verify.Nodes.Count)
            {
                if (section.KeyValue == "*")
                    return counter;
                for (int i = counter; i < verify.Nodes.Count; i++)
                {
                    if (verify.Nodes[i].KeyValue != section.KeyValue)
                        return i;
                }

                return verify.NodesCount;
            }

            return counter;
        }

        /// <summary>
        /// Evals mode 2 filter jump address
        /// </summary>
        /// <param name="counter"></param>
        /// <param name="verify"></param>
        /// <param name="cond"></param>
        /// <returns></returns>
        int FindNextSectionLabelMode2(int counter, MetaTextLine verify,
            MetaTextLine cond)
        {
            // known collects the conditions placed before cond in the same section; each was
            // checked before cond. UnpackCondition swaps True/False keyed entries, so the
            // expression is always the key.
            var known = new Dictionary<string, string>();
            for (int i = 0; i < cond.Parent.Nodes.Count && cond.Parent.Nodes[i] != cond; i++)
            {
                var x = UnpackCondition(cond.Parent.Nodes[i]);
                known.Add(x.Item1, x.Item2);
            }

            // A section that is not of the "-" kind is always a valid target. A "-" section is
            // skipped when one of its conditions contradicts a known one, or when it tests cond's
            // key against the same value that just failed.
            if (counter < verify.Nodes.Count)
            {
                for (int i = counter; i < verify.Nodes.Count; i++)
                {
                    if (verify.Nodes[i].KeyValue != "-")
                        return i;
                    var invalidated = false;
                    foreach (var value in verify.Nodes[i].Nodes)
                    {
                        if (!H.IsKeyword(value.Key))
                        {
                            invalidated = IsConditionInvalidated(value, known);
                            if (invalidated) break;
                        }
                    }

                    // This check replaces the earlier result. If the section tests the same key,
                    // only whether its value equals the failed one decides, even when an earlier
                    // condition contradicted known.
                    var currentValue = verify.Nodes[i].QueryNode(cond.Key);
                    if (currentValue != null)
                        invalidated = currentValue.KeyValue == cond.KeyValue;
                    if (!invalidated)
                        return i;
                }
            }

            // When every later section is excluded, or counter is already past the end, counter
            // itself, the next section number, is returned.
            return counter;
        }

        /// <summary>
        /// Converts condition to tuple
        /// </summary>
        /// <param name="l"></param>
        /// <returns></returns>
        private static Tuple<string, string> UnpackCondition(MetaTextLine l)
        {
            // Example: a node keyed True with value expr unpacks to (expr, True), the same as an
            // ordinary node keyed expr with value True.
            if (l.Key == "True" || l.Key == "False")
                return new Tuple<string, string>(l.KeyValue, l.Key);
            return new Tuple<string, string>(l.Key, l.KeyValue);
        }

        private static bool IsConditionInvalidated(MetaTextLine l,
            Dictionary<string, string> known)
        {
            // A condition on an expression that is not among known never excludes a section.
            var x = UnpackCondition(l);
            string knownValue;
            if (known.TryGetValue(x.Item1, out knownValue))
            {
                return IsInvalidated(x.Item2, knownValue);
            }

            return false;
        }

        private static int FindNextSectionLabel(int counter, MetaTextLine verify,
            MetaTextLine arg)
        {
            // known holds the components checked before arg within the same argument node; they
            // ran before arg.
            var known = new Dictionary<string, string>();
            for (int i = 0; i < arg.Parent.Nodes.Count && arg.Parent.Nodes[i] != arg; i++)
            {
                known.Add(arg.Parent.Nodes[i].Key, arg.Parent.Nodes[i].KeyValue);
            }

            if (counter < verify.Nodes.Count)
            {
                for (int i = counter; i < verify.Nodes.Count; i++)
                {
                    // The later section must have an argument node with the same key and the same
                    // generation value; otherwise that section is returned as the target.
                    var section = verify.Nodes[i].QueryNode(arg.Parent.Key);
                    if (section == null || section.KeyValue != arg.Parent.KeyValue)
                        return i;
                    // A section that requires exactly the value that just failed would fail again,
                    // so it is skipped.
                    var currentValue = section.QueryNode(arg.Key);
                    if (currentValue != null && MetaTextLine.IsEqual(currentValue, arg))
                        continue;
                    var invalidated = false;
                    // The known components are compared in order, but only while the section also
                    // tests them. The first known component it lacks stops the comparison, and a
                    // contradiction on any compared one skips the section.
                    foreach (var comp in known)
                    {
                        var lateCheck = section.QueryNode(comp.Key);
                        if (lateCheck != null)
                        {
                            if (IsInvalidated(lateCheck.KeyValue, comp.Value))
                            {
                                invalidated = true;
                                break;
                            }
                        }
                        else
                            break;
                    }

                    if (!invalidated)
                        return i;
                }

                // With every later section excluded, the trailing label after the last section is
                // the target.
                return verify.NodesCount;
            }

            return counter;
        }

        /// <summary>
        /// Two values contradict when their texts differ, except that an L list overlapping the
        /// other value does not contradict. The exceptions are two L lists sharing an argument, an
        /// L list containing the plain value, and a plain value contained in an L list. Example: a
        /// late L call with arguments 1 and 2 against a known 2 returns false, and 3 against 2
        /// returns true. Other lambdas such as M are compared as text.
        /// </summary>
        private static bool IsInvalidated(string late, string known)
        {
            if (MetaText.IsLambda(late))
            {
                if (MetaText.IsLambda(known))
                {
                    var l1 = H.ParseFunctionCall(late);
                    var l2 = H.ParseFunctionCall(known);
                    if (l1.Function == "L" && l2.Function == "L")
                        foreach (var arg in l1.Arguments)
                            if (l2.Arguments.Contains(arg))
                                return false;
                }
                else
                {
                    var l1 = H.ParseFunctionCall(late);
                    if (l1.Function == "L")
                        foreach (var arg in l1.Arguments)
                            if (arg == known)
                                return false;
                }
            }
            else
            {
                if (MetaText.IsLambda(known))
                {
                    var l2 = H.ParseFunctionCall(known);
                    if (l2.Function == "L")
                        foreach (var arg in l2.Arguments)
                            if (arg == late)
                                return false;
                }
            }

            return late != known;
        }

        /// <summary>
        /// Generates instructions wich refers to target
        /// </summary>
        /// <param name="code"></param>
        /// <param name="target"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        private string InsertSendTo(string code, string target, MetaTextLine msg)
        {
            // The target is pushed first and then the message; callers append send. A bare
            // register or bare lambda without children is sent as the value it yields. ?event
            // resends the incoming message and ?activator resends the activator. ?event.X pushes
            // field X of $00 directly, without the argument cache or HNext.MessageParamToAsm.
            code += Convert(target);
            if (H.IsRegister(msg.Key) && msg.NodesCount == 0)
                code += "  push\t" + ConvertRegisterName(msg.Key) + "\n";
            else if (MetaText.IsLambda(msg.Value.Trim()) && msg.NodesCount == 0)
            {
                code += Convert(msg.Value.Trim());
            }
            else if (msg.Key == "?event")
            {
                code += "  resend\t$00\n";
            }
            else if (msg.Key.StartsWith("?event."))
            {
                code += $"  push\t$00\n";
                code += $"  lds\t{msg.Key.Substring(7,msg.Key.Length-7)}\n";
                code += $"  get\t\n";
            }
            else if (msg.Key == "?activator")
            {
                if (FIsActivator)
                    code += "  resend\t$00\n";
                else 
                    code += "  resend\t" + Activator + "\n";
            }
            else
            {
                // Otherwise a new message is built from the registered id. Each parameter whose
                // value HNext.IsConstant rejects is computed and set into it; constant parameters
                // add no code here.
                code += $"  message\t{Messages.RegisterMessage(msg)}\n";

                foreach (var b in msg.Nodes)
                {
                    if (!HNext.IsConstant(b.KeyValue))
                    {
                        code += Convert(b.KeyValue);
                        // SetTo on a parameter also copies the computed value into a register with
                        // peek, but only when H.IsRegister accepts the SetTo name.
                        var setTo = b.QueryNode("SetTo");
                        if (setTo != null)
                        {
                            if (H.IsRegister(setTo.KeyValue))
                                code += "  peek\t" + ConvertRegisterName(setTo.KeyValue) + "\n";
                        }

                        code += $"  lds\t{HNext.MessageParamToAsm(b.Key)}\n";
                        code += $"  set\n";
                    }
                }
            }

            return code;
        }

        /// <summary>
        /// Returns the dump of every message registered by this instance so far.
        /// </summary>
        public string GetMessagesSegment()
        {
            return Messages.DumpSegment();
        }

        public static string GetTransformIndex(string context)
        {
            var result = "<root> : Kernel/TransformIndex\n";
            result += context;
            result += "\n";
            for (int i = 0; i < FMappings.Count; i++)
            {
                result += "  " + i + " : \"" + FMappings[i] + "\"\n";
            }

            return result;
        }

        public static string GetDfsIndex(string context)
        {
            // Same layout as GetTransformIndex, listing each DFS name next to the id that
            // transform and recognize instructions carry.
            var result = "<root> : Kernel/DfsIndex\n";
            result += context;
            result += "\n";
            for (int i = 0; i < FDfs.Count; i++)
            {
                result += "  " + i + " : \"" + FDfs[i] + "\"\n";
            }

            return result;
        }


        private static string GenerateGet(string expr, bool isMessage)
        {
            // Reads a dotted path from the object on the stack, with one get per segment. Only the
            // first segment goes through HNext.MessageParamToAsm, and Length at any level becomes
            // length. Example: "Data.Length" gives lds of the mapped Data, get, then length.
            int i = expr.IndexOf(".", StringComparison.InvariantCulture);
            if (i > 0)
            {
                string code = isMessage ? $"  lds\t{HNext.MessageParamToAsm(expr.Substring(0, i))}\n" : $"  lds\t{expr.Substring(0, i)}\n";
                code += "  get\n";
                code += GenerateGet(expr.Substring(i + 1), false);
                return code;
            }

            if (expr == "Length")
                return "  length\n";
            else
            {
                string code2 = isMessage ? $"  lds\t{HNext.MessageParamToAsm(expr)}\n" : $"  lds\t{expr}\n";
                code2 += "  get\n";
                return code2;
            }
        }

        /// <summary>
        /// Arguments are converted from last to first, so the first argument's code runs last and
        /// ends on top of the stack. Example: [a, b] emits b's code, then a's.
        /// </summary>
        private static string EvalArguments(IList<string> arguments)
        {
            var result = "";
            for (int i = arguments.Count - 1;
                i >= 0;
                --i)
            {
                var arg = arguments[i];
                result += Convert(arg);
            }

            return result;
        }

        /// <summary>
        /// Checks run in a fixed order and the first match wins: characters, registers,
        /// "#"-prefixed names, &lt;Empty&gt;, &lt;master&gt;, a ".Length" suffix, index access, the
        /// ?event and ?activator forms, lambda calls, and finally any other text as an lds literal.
        /// Because the suffix test comes first, "?event.Data.Length" converts "?event.Data" through
        /// the argument cache and then appends length.
        /// </summary>
        private static string Convert(string data)
        {
            if (H.IsChar(data))
                return string.Format("  push\t{0}\n", H.UnpackChar(data));
            if (H.IsRegister(data))
                return "  push\t" + ConvertRegisterName(data) + "\n";
            // Text starting with "#" is already in assembler register form and is pushed as is.
            if (data.StartsWith("#"))
                return "  push\t" + data + "\n";
            if (data == "<Empty>")
                return "  lds\tnull\n";
            if (data == "<master>")
                return "  lds\t\"master\"\n";
            if (data.EndsWith(".Length"))
            {
                var code = Convert(data.Substring(0, data.Length - 7));
                code += "  length\n";
                return code;
            }

            if (H.IsIndexAccessExpression(data))
            {
                var index1 = data.IndexOf("[", StringComparison.Ordinal);
                var indexExpr = data.Substring(index1 + 1, data.Length - index1 - 2);
                data = data.Substring(0, index1);
                var code = Convert(data);
                code += GenerateExpression(indexExpr);
                code += "  get\n";
                return code;
            }

            // Parameters of the current message go through the argument cache, so repeated uses
            // share one local.
            if (data.StartsWith("?event."))
            {
                return GenerateGetArgument("$00", data.Substring(7, data.Length - 7));
            }

            if (data == "?event")
                return "  push\t$00\n";
            if (data == "?activator")
            {
                if (FIsActivator)
                    return "  push\t$00\n";
                return "  push\t" + Activator + "\n";
            }

            // Inside an activator handler the activator is $00 and its parameters use the cache.
            // Otherwise the path is read from the Activator register with GenerateGet, uncached.
            if (data.StartsWith("?activator."))
            {
                if (FIsActivator)
                    return GenerateGetArgument("$00", data.Substring(11, data.Length - 11));
                string code = $"  push\t{Activator}\n";
                code += GenerateGet(data.Substring(11, data.Length - 11), true);
                return code;
            }

            if (MetaText.IsLambda(data))
            {
                // Calls are dispatched on the parsed Function name. Unless noted below, the result
                // is the converted arguments, last first, followed by one instruction.
                var l = H.ParseFunctionCall(data);
                if (l != null)
                {
                    string code;
                    switch (l.Function)
                    {
                        // The extra empty string is pushed last as one more operand, which is why
                        // the add count is the argument count plus one. Example: two arguments
                        // give add 3.
                        case "A": // standard append for byte vectors
                            code = EvalArguments(l.Arguments);
                            code += "  lds\t\"\"\n";
                            code += $"  add\t{l.Arguments.Count + 1}\n";
                            return code;
                        case "B": // formatting STD function
                            return GenerateFunctionCall("format", l);
                        case "And": // And STD function
                            return GenerateFunctionCall("and", l);
                        case "Mul":
                            return GenerateFunctionCall("mul", l);
                        case "Sub":
                            return GenerateFunctionCall("sub", l);
                        case "C": // Concatenate STD function
                            return GenerateFunctionCall("append", l);
                        case "Crypt":
                            return GenerateFunctionCall("crypt", l);
                        case "DateTimeToString":
                            return GenerateFunctionCall("dtts", l);
                        case "DateToBcd":
                            return GenerateFunctionCall("dtb", l);
                        case "TimeToBcd":
                            return GenerateFunctionCall("ttb", l);
                        case "DateTimeToBcd":
                            return GenerateFunctionCall("dttb", l);
                        case "Now":
                            return GenerateFunctionCall("now", l);
                        // GetState, GetSystemRoot and makedictionary ignore any arguments.
                        case "GetState":
                            return "  vms\t\n";
                        case "GetSystemRoot":
                            return "  vmroot\t\n";
                        case "ToUpper":
                            return GenerateFunctionCall("toupper", l);
                        case "ToLower":
                            return GenerateFunctionCall("tolower", l);
                        case "ParseMetaText":
                            return GenerateFunctionCall("parsemetatext", l);
                        case "LoadMetaTextFile":
                            return GenerateFunctionCall("loadmetatextfile", l);
                        case "WriteMetaTextFile":
                            return GenerateFunctionCall("writemetatextfile", l);
                        case "makedictionary":
                            return "  md\t\n";
                        case "ToBool":
                            return GenerateFunctionCall("tobool", l);
                        case "insertpair":
                            return GenerateFunctionCall("itd", l);
                        case "find":
                            return GenerateFunctionCall("fid", l);
                        case "contains":
                            return GenerateFunctionCall("eid", l);
                        // Read, q, F and G convert their arguments first to last, unlike
                        // EvalArguments, so the last argument ends on top.
                        case "Read":
                            code = "";
                            foreach (var arg in l.Arguments)
                                code += Convert(arg);
                            code += "  readkey\n";
                            return code;
                        case "Write":
                            return GenerateFunctionCall("writekey", l);
                        case "q":
                            code = "";
                            foreach (var arg in l.Arguments)
                                code += Convert(arg);
                            code += "  rrkey\n";
                            return code;
                        // One argument is dereferenced; more are read with get.
                        case "F":
                            code = "";
                            foreach (var arg in l.Arguments)
                                code += Convert(arg);
                            if (l.Arguments.Count == 1)
                                code += "  deref\n";
                            else
                                code += "  get\n";
                            return code;
                        case "G":
                            code = "";
                            foreach (var arg in l.Arguments)
                                code += Convert(arg);
                            code += "  length\n";
                            return code;
                        // D adds its second argument, or 1 when it is absent, to the first: the
                        // step is pushed first, then the value, then add 2. Example: D(x) gives
                        // lds 1, x's code, add 2. E does the same with sub 2.
                        case "D":
                            code = "";
                            if (l.Arguments.Count > 1)
                                code += Convert(l.Arguments[1]);
                            else
                                code += "  lds\t1\n";
                            code += Convert(l.Arguments[0]);
                            code += "  add\t2\n";
                            return code;
                        case "E":
                            code = "";
                            if (l.Arguments.Count > 1)
                                code += Convert(l.Arguments[1]);
                            else
                                code += "  lds\t1\n";
                            code += Convert(l.Arguments[0]);
                            code += "  sub\t2\n";
                            return code;
                        // Prepending each converted argument reverses their order, as
                        // EvalArguments does. With four arguments only the first, second and
                        // fourth are pushed, in the order fourth, second, first. Other argument
                        // counts produce no code.
                        case "H":
                            code = "";
                            switch (l.Arguments.Count)
                            {
                                case 2:
                                    foreach (var arg in l.Arguments)
                                        code = Convert(arg) + code;
                                    code += "  scall\tSystem.Vector.Copy\n";
                                    break;
                                case 3:
                                    foreach (var arg in l.Arguments)
                                        code = Convert(arg) + code;
                                    code += "  scall\tSystem.Vector.Copy@1\n";
                                    break;
                                case 4:
                                    code = Convert(l.Arguments[0]) + code;
                                    code = Convert(l.Arguments[1]) + code;
                                    code = Convert(l.Arguments[3]) + code;
                                    code += "  scall\tSystem.Vector.Shrink\n";
                                    break;
                            }

                            return code;
                        // With two arguments this is division: the second argument is pushed
                        // first, then the first, then div 2. Three and four arguments follow the
                        // same patterns as H but call the string routines.
                        case "I":
                            code = "";
                            switch (l.Arguments.Count)
                            {
                                case 2:
                                    code = Convert(l.Arguments[1]);
                                    code += Convert(l.Arguments[0]);
                                    code += "  div\t2\n";
                                    break;
                                case 3:
                                    foreach (var arg in l.Arguments)
                                        code = Convert(arg) + code;
                                    code += "  scall\tSystem.String.Substring@1\n";
                                    break;
                                case 4:
                                    code = Convert(l.Arguments[0]) + code;
                                    code = Convert(l.Arguments[1]) + code;
                                    code = Convert(l.Arguments[3]) + code;
                                    code += "  scall\tSystem.String.Shrink\n";
                                    break;
                            }

                            return code;
                        case "J":
                            return GenerateFunctionCall("append", l);
                        case "K":
                            return GenerateFunctionCall("tobytes", l);
                        // L and M work on the value already on the stack; see GenerateOneOfCheck
                        // and GenerateRangeCheck. M with a count other than two or four leaves the
                        // switch and yields the marker line built after it.
                        case "L":
                            return GenerateOneOfCheck(l.Arguments);
                        case "M":
                            if (l.Arguments.Count == 2)
                            {
                                var register = "";
                                return GenerateRangeCheck(l.Arguments[0], l.Arguments[1], ref register);
                            }

                            if (l.Arguments.Count == 4)
                            {
                                return GenerateRangeCheck(l.Arguments[0], l.Arguments[1], l.Arguments[2],
                                    l.Arguments[3]);
                            }

                            break;
                        case "O":
                            return GenerateFunctionCall("tostring", l);
                        // Q tests one bit of the value already on the stack. The bit number 1 to 8
                        // becomes a mask, the value is and-ed with it, and the expected result is
                        // pushed for the caller's comparison. Example: Q(3, 1) emits lds 4, and 2,
                        // lds 4, so a following eq 2 holds when that bit is set; a second argument
                        // of 0 pushes 0 instead.
                        case "Q":
                            code = "";
                            string mask = MakeMask(l.Arguments[0]);
                            code += $"  lds\t{mask}\n";
                            code += "  and\t2\n";
                            if (l.Arguments[1] == "0")
                                code += "  lds\t0\n";
                            else
                                code += $"  lds\t{mask}\n";
                            return code;
                        // R, like w, leaves the startswith or endswith result with true pushed
                        // after it, for a following eq 2 to compare.
                        case "R":
                            code = EvalArguments(l.Arguments);
                            code += "  startswith\t\n";
                            code += "  lds\ttrue\n";
                            return code;
                        case "S":
                            return GenerateFunctionCall("mod", l);
                        case "T":
                            return GenerateFunctionCall("tohex", l);
                        case "U":
                            code = Convert(l.Arguments[0]);
                            code += "  toint\n";
                            return code;
                        case "Y":
                            return GenerateFunctionCall("lhs", l);
                        case "Z":
                            return GenerateFunctionCall("rhs", l);
                        // With one argument, a 1 is emitted before the argument, so it lies under
                        // the argument on the stack.
                        case "V":
                            code = EvalArguments(l.Arguments);
                            if (l.Arguments.Count == 1)
                                code = "  lds\t1\n" + code;
                            code += "  event\n";
                            return code;
                        // Only the separator request yields code, the Platform separator as a
                        // quoted literal; anything else produces an empty string.
                        case "W":
                            if (l.Arguments.Count == 1)
                            {
                                if (l.Arguments[0] == "separator")
                                    return "  lds\t\"" + Platform.Separator + "" + "\"\n";
                            }

                            return "";
                        // A missing second argument gives the tobcd operand 6.
                        case "ToBcd":
                        case "e":
                            code = Convert(l.Arguments[0]);
                            if (l.Arguments.Count > 1)
                                code += "  tobcd\t" + l.Arguments[1] + "\n";
                            else
                                code += "  tobcd\t6\n";
                            return code;
                        case "c":
                            code = Convert(l.Arguments[0]);
                            code += "  not\n";
                            return code;
                        case "d":
                            code = EvalArguments(l.Arguments);
                            code += "  scall\tSystem.Emv.BcdToInt\n";
                            return code;
                        case "BcdToUInt64":
                            code = EvalArguments(l.Arguments);
                            code += "  scall\tSystem.Emv.BcdToUInt64\n";
                            return code;
                        // With two arguments, g and h convert both and also use the first
                        // argument's text as a DFS name for the id. With three arguments only the
                        // third is converted, and the first two pick the mapping id. Other counts
                        // leave the switch and yield the marker line.
                        case "g":
                            if (l.Arguments.Count == 2)
                            {
                                code = Convert(l.Arguments[0]) + Convert(l.Arguments[1]);
                                int idx = QueryDfsId(l.Arguments[0]);
                                code += $"  transform\t{idx}\n";
                                return code;
                            }

                            if (l.Arguments.Count == 3)
                            {
                                code = Convert(l.Arguments[2]);
                                int idx = QueryMappingId(l.Arguments[0], l.Arguments[1]);
                                code += $"  convert\t{idx}\n";
                                return code;
                            }

                            break;
                        case "h":
                            if (l.Arguments.Count == 2)
                            {
                                code = Convert(l.Arguments[0]) + Convert(l.Arguments[1]);
                                int idx = QueryDfsId(l.Arguments[0]);
                                code += $"  recognize\t{idx}\n";
                                return code;
                            }

                            if (l.Arguments.Count == 3)
                            {
                                code = Convert(l.Arguments[2]);
                                int idx = QueryMappingId(l.Arguments[0], l.Arguments[1]);
                                code += $"  invert\t{idx}\n";
                                return code;
                            }

                            break;
                        case "l":
                            code = EvalArguments(l.Arguments);
                            code += "  scall\tSystem.Emv.GetPanCrc\n";
                            return code;
                        case "m":
                            return GenerateFunctionCall("mul", l);
                        // Each argument is "key=value". Items are emitted last to first, each
                        // pushing its value and then its key, and toarray collects twice as many
                        // entries as there are arguments. Example: two items give toarray 4.
                        case "n":
                            code = "";
                            var index = l.Arguments.Count - 1;
                            while (index >= 0)
                            {
                                var arg = l.Arguments[index];
                                var equalsIndex = arg.IndexOf("=", StringComparison.Ordinal);
                                var x = arg.Substring(0, equalsIndex).Trim();
                                var y = arg.Substring(equalsIndex + 1).Trim();
                                code += ConvertMakeByteVectorMapItem(x, y);
                                --index;
                            }

                            code += $"  toarray\t{l.Arguments.Count * 2}\n";
                            return code;
                        case "o":
                            code = EvalArguments(l.Arguments);
                            code += $"  toarray\t{l.Arguments.Count}\n";
                            return code;
                        case "u":
                            code = EvalArguments(l.Arguments);
                            code += "  reflect\tenumitem\n";
                            return code;
                        case "v":
                            code = EvalArguments(l.Arguments);
                            code += "  bcdtostring\t\n";
                            return code;
                        case "w":
                            code = EvalArguments(l.Arguments);
                            code += "  endswith\t\n";
                            code += "  lds\ttrue\n";
                            return code;
                        case "ToInt8":
                            code = EvalArguments(l.Arguments);
                            code += $"  toint8\t{l.Arguments.Count}\n";
                            return code;
                        case "ToInt16":
                            code = EvalArguments(l.Arguments);
                            code += $"  toint16\t{l.Arguments.Count}\n";
                            return code;
                        case "ToInt32":
                            code = EvalArguments(l.Arguments);
                            code += $"  toint32\t{l.Arguments.Count}\n";
                            return code;
                        case "ToInt64":
                            code = EvalArguments(l.Arguments);
                            code += $"  toint64\t{l.Arguments.Count}\n";
                            return code;
                        case "Rand":
                            code = EvalArguments(l.Arguments);
                            code += "  rand\t\n";
                            return code;
                        case "MakeForwardIterator":
                            code = EvalArguments(l.Arguments);
                            code += "  mfi\t\n";
                            return code;
                        case "MakeRearwardIterator":
                            code = EvalArguments(l.Arguments);
                            code += "  mri\t\n";
                            return code;
                        // Unknown names are calls. Names starting with "System." use scall, dotted
                        // names are called as written, and bare names are qualified with the
                        // machine namespace from ConvertHandler. Example: Foo in machine M becomes
                        // call M.Foo.
                        default:
                            code = EvalArguments(l.Arguments);
                            if (l.Function.StartsWith("System."))
                                code += "  scall\t" + l.Function + "\n";
                            else 
                            {
                                if(l.Function.IndexOf(".")>0)
                                    code += "  call\t" + l.Function + "\n";
                                else
                                    code += "  call\t" + FMachineNamespace + "." + l.Function + "\n";
                            }

                            return code;
                    }

                    // Reached only by M, g and h with argument counts they do not handle; the
                    // returned text is a marker line rather than an instruction.
                    return "lambda" + l.Function + "!\n";
                }

                // A lambda whose call text does not parse yields a bare marker line.
                return "lambda!\n";
            }

            // Anything else, such as a number or a quoted string, is loaded as a literal operand.
            return "  lds\t" + data + "\n";
        }

        private static string GenerateFunctionCall(string func, FunctionCall fcall)
        {
            // The instruction's operand is the argument count. Example: B with two arguments gives
            // both arguments converted, last first, then format 2.
            string code = EvalArguments(fcall.Arguments);
            code += $"  {func}\t{fcall.Arguments.Count}\n";
            return code;
        }

        /// <summary>
        /// [ ! [ a b ] ... [ x y ] ]
        /// </summary>
        /// <param name="key"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        private static string ConvertMakeByteVectorMapItem(string key, string val)
        {
            // Produces one key/value pair for the n map: the value is pushed first and the key
            // last. An unquoted key is quoted. A value in brackets is unwrapped, quoted unless it
            // is an expression or starts with "$", converted, and then wrapped by append 1.
            string code = "";
            if (!MetaText.IsString(key))
                key = "\"" + key + "\"";
            if (val.StartsWith("[") && val.EndsWith("]"))
            {
                val = val.Substring(1, val.Length - 2);
                if (!MetaText.IsExpression(val) && !val.StartsWith("$"))
                    val = "\"" + val + "\"";
                code += Convert(val);
                code += "  append\t1\n";
            }
            else
                code += Convert(val);

            code += Convert(key);
            return code;
        }

        private static string MakeMask(string bit)
        {
            // Bit numbers 1 to 8 map to powers of two: "3" gives 4 and "8" gives 128. Anything
            // else gives 0.
            switch (bit)
            {
                case "1":
                    return "1";
                case "2":
                    return "2";
                case "3":
                    return "4";
                case "4":
                    return "8";
                case "5":
                    return "16";
                case "6":
                    return "32";
                case "7":
                    return "64";
                case "8":
                    return "128";
            }

            return "0";
        }

        /// <summary>
        /// Builds the index for an index access on the collection already on the stack. "L-R" and
        /// "L+R" split at the first "-", which is tested before "+". The collection is peeked into
        /// local FCounter, R is converted and the collection is pushed again. Then its length (when
        /// L is Length) or field L is read, and sub 2 or add 2 combines the two. Example:
        /// "Length-1" gives peek, the code for 1, push, length, sub 2. Anything else is loaded as a
        /// literal index.
        /// </summary>
        private static string GenerateExpression(string idx)
        {
            var generated = "";
            if (idx.Contains("-"))
            {
                int i = idx.IndexOf("-", StringComparison.InvariantCulture);
                var left = idx.Substring(0, i);
                generated += $"  peek\t${FCounter:D2}\n";
                generated += Convert(idx.Substring(i + 1));
                generated += $"  push\t${FCounter:D2}\n";
                if (left == "Length")
                {
                    generated += "  length\n";
                }
                else
                {
                    generated += Convert(left);
                    generated += "  get\n";
                }

                generated += "  sub\t2\n";
                return generated;
            }

            if (idx.Contains("+"))
            {
                int i = idx.IndexOf("+", StringComparison.InvariantCulture);
                var left = idx.Substring(0, i);
                generated += $"  peek\t${FCounter:D2}\n";
                generated += Convert(idx.Substring(i + 1));
                generated += $"  push\t${FCounter:D2}\n";
                if (left == "Length")
                {
                    generated += "  length\n";
                }
                else
                {
                    generated += Convert(left);
                    generated += "  get\n";
                }

                generated += "  add\t2\n";
                return generated;
            }

            return "  lds\t" + idx + "\n";
        }

        /// <summary>
        /// Pops the value into a new local, reserved before the entries are converted since an
        /// entry may cache an argument in a local of its own, and compares it with each entry,
        /// jumping to the True label on the first match. The label numbers are fixed beforehand:
        /// rightCase plus the count of values equals the counter after the loop.
        /// </summary>
        private static string GenerateOneOfCheck(IList<string> values)
        {
            // Example: values a and b with FOneOfLabels at 0 emit lO00 and lO01 before their
            // comparisons, and both jump to lO02 on a match. The no-match path loads False and
            // jumps to lO03, lO02 loads True, and the counter ends at 4. ConvertHandler never
            // resets FOneOfLabels, so the labels stay unique across handlers.
            var local = FCounter++;
            var code = $"  pop\t${local:D2}\n";
            var rightCase = FOneOfLabels;
            foreach (var value in values)
            {
                code += $"lO{FOneOfLabels:D2}:\n";
                code += $"  push\t${local:D2}\n";
                code += Convert(value);
                code += "  eq\t2\n";
                code += $"  cjump\tlO{rightCase + values.Count:D2}\n";
                FOneOfLabels++;
            }

            code += "  lds\tFalse\n";
            code += $"  jump\tlO{FOneOfLabels + 1:D2}\n";
            code += $"lO{FOneOfLabels:D2}:\n";
            code += "  lds\tTrue\n";
            code += $"lO{FOneOfLabels + 1:D2}:\n";
            FOneOfLabels += 2;
            return code;
        }

        /// <summary>
        /// The two ranges are tried as alternatives. If the first holds, cjump goes to lrsNN, which
        /// loads true; otherwise the second range's result stays and jump skips to the label after
        /// it. The shared reg lets the second range push the value the first one stored. Example:
        /// FRangeCheckLabels at 0 uses lrs00 and lrs01 and ends at 2.
        /// </summary>
        private static string GenerateRangeCheck(string l1, string u1, string l2, string u2)
        {
            string reg = "";
            string code = GenerateRangeCheck(l1, u1, ref reg);
            code += $"  cjump\tlrs{FRangeCheckLabels:D2}\n";
            code += GenerateRangeCheck(l2, u2, ref reg);
            code += $"  jump\tlrs{FRangeCheckLabels + 1:D2}\n";
            code += $"lrs{FRangeCheckLabels:D2}:\n";
            code += "  lds\ttrue\n";
            code += $"lrs{FRangeCheckLabels + 1:D2}:\n";
            FRangeCheckLabels += 2;
            return code;
        }

        /// <summary>
        /// A lower bound is written as "[x" or "(x" and an upper bound as "y]" or "y)"; the bracket
        /// picks ge or gr, le or ls, and the rest is converted. "..]" or "..)" leaves only a lower
        /// bound, and "[.." or "(.." only an upper one. Example: ("[1", "10)") with FCounter 3
        /// gives peek $03, the code for 1, ge, push $03, the code for 10, ls, mul 2.
        /// </summary>
        private static string GenerateRangeCheck(string l, string u, ref string register)
        {
            var code = "";
            if (u == "..)" || u == "..]")
            {
                // A register stored by an earlier range is pushed; otherwise the value on the
                // stack is compared directly.
                if (!string.IsNullOrEmpty(register))
                {
                    code += $"  push\t${register}\n";
                }

                code += Convert(l.Substring(1));
                if (l.StartsWith("["))
                {
                    code += "  ge\n";
                }
                else
                {
                    code += "  gr\n";
                }
            }
            else
            {
                bool hasLowerBound = false;
                if (l != "(.." && l != "[..")
                {
                    hasLowerBound = true;
                    if (string.IsNullOrEmpty(register))
                    {
                        // The first range with a lower bound reserves the local, and register
                        // carries its number back so the paired range can reuse it.
                        register = $"{FCounter:D2}";
                        FCounter++;
                        code += $"  peek\t${register}\n";
                    }
                    else
                        code += $"  push\t${register}\n";
                    code += Convert(l.Substring(1));
                    if (l.StartsWith("["))
                    {
                        code += "  ge\n";
                    }
                    else
                    {
                        code += "  gr\n";
                    }

                    code += $"  push\t${register}\n";
                }
                else
                {
                    if (!string.IsNullOrEmpty(register))
                    {
                        code += $"  push\t${register}\n";
                    }
                }
                

                // upper bound
                code += Convert(u.Substring(0, u.Length - 1));
                if (u.EndsWith("]"))
                {
                    code += "  le\n";
                }
                else
                {
                    code += "  ls\n";
                }

                // When both bounds exist, mul 2 combines the two comparison results.
                if (hasLowerBound)
                    code += "  mul\t2\n";
            }

            return code;
        }

        /// <summary>
        /// Converts register name in HCL representation
        /// into register name of HNext assembler language
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private static string ConvertRegisterName(string data)
        {
            // Example: index 7 gives "#07". Indexes with three digits are not truncated, so 123
            // gives "#123". Distributor must be set before the first conversion.
            var id = Distributor.GetRegisterIndex(data);
            return "#" + id.ToString().PadLeft(2, '0');
        }

        /// <summary>
        /// True once any convert or invert instruction has reserved a mapping id.
        /// </summary>
        public static bool HasTransformIndex()
        {
            return FMappings.Count > 0;
        }

        /// <summary>
        /// True once any transform or recognize instruction has reserved a DFS id.
        /// </summary>
        public static bool HasDfsIndex()
        {
            return FDfs.Count > 0;
        }

        /// <summary>
        /// Label counter for the lSS labels in GenerateSend. It is kept per instance and not reset
        /// by ConvertHandler, so each handler converted by this instance continues the numbering.
        /// </summary>
        private int FSends = 0;
    }
}
