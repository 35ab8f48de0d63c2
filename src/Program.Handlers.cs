/*
 * Reworks a parsed MetaTextLine tree of handlers in place and drives the external toolchain that
 * builds the output. One group of passes hoists Store variables shared by every Verify branch,
 * marks activator branches, renames local variables, and rewrites meta-variables, interpolated
 * strings, .Length forms and static byte lambdas. CalculateHandlerTypes then replaces each
 * handler's value with a numeric type mask. ConstructHandlerChains walks the machine's States and
 * Transitions from each handler whose mask is odd, and merges the chains that share handlers with
 * local variables. The other helpers write the message segment, hex-encode files and start mvmasm,
 * hncl and mvmgen. These methods share static fields: FVisited is cleared before each top-level
 * chain walk, FVariables is swapped out and restored around a rename, and FActivatorRule holds the
 * SourceId substitution from the point it is detected until it is applied.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zalnovel.Core; 
using Zalnovel.Model;
using Zalnovel.Platform;
using Zalnovel.Refactoring;

namespace Zalnovel.Tools.HCL
{
    public partial class Program
    {
        /// <summary>
        /// Collects only the *.hlib files directly in root, since Directory.GetFiles with a pattern
        /// does not search subdirectories.
        /// </summary>
        private static List<string> GetLibraries(string root)
        {
            var files = new List<string>();
            files.AddRange(Directory.GetFiles(root, "*.hlib"));
            return files;
        }

        #region GlobalVariablesStore
        /// <summary>
        /// Moves Store variables that every Verify branch shares, with equal values, up to a
        /// handler-level Store. For example, branch Stores {x=1,y=2} and {x=1,z=3} intersect to
        /// {x=1}, so x is added to the handler Store and removed from both branches. Nothing
        /// happens when there is no Verify or only one branch.
        /// </summary>
        private static void BuildUnifiedStore(MetaTextLine handler)
        {
            MetaTextLine verify = handler.QueryNode("Verify");
            if (verify == null) return;

            List<MetaTextLine> branches = new List<MetaTextLine>();
            if (verify.Nodes.Count > 1)
            {
                foreach (MetaTextLine @if in verify.Nodes)
                {
                    MetaTextLine store = @if.QueryNode("Store");
                    // A branch without a Store ends the hoist here. The tree is still untouched at
                    // this point, because all edits come after the checks.
                    if (store == null) return;
                    branches.Add(store);
                }
                // Intersect gives null when the branch Stores differ in key or value, or when a
                // shared name holds unequal content in different branches.
                MetaTextLine store2 = Intersect(branches);
                if (store2 == null) return;
                MetaTextLine store1 = handler.QueryNode("Store");
                foreach (MetaTextLine variable in store2.Nodes)
                {
                    MetaTextLine existing = store1?.QueryNode(variable.Name);
                    // A variable already at handler level with a different value aborts the hoist
                    // before anything is changed.
                    if (existing != null && existing.KeyValue != variable.KeyValue) return;
                }

                // A "1" on the intersection means every branch Store carried "1". The flag moves
                // up: the branch values are cleared here and copied to the handler Store below,
                // but only if that Store's value is empty.
                if (store2.KeyValue == "1")
                {
                    for (int i = 0; i < branches.Count; i++)
                        branches[i].KeyValue = "";
                }

                store1 = handler.QueryOrCreateNode("Store");
                if (store1.KeyValue == "") store1.KeyValue = store2.KeyValue;
                foreach (MetaTextLine variable in store2.Nodes)
                {
                    // A variable that the handler-level Store already holds is not added twice.
                    if (store1.QueryNode(variable.Name) == null) store1.AddChildren(variable.Clone());
                    // Each hoisted variable is stripped from every branch, including a variable
                    // the handler Store already held, which the check above proved to be equal.
                    foreach (MetaTextLine @if in branches)
                        @if.RemoveNode(variable.Key);
                }
            }
        }

        /// <summary>
        /// Builds a new Store-like node holding clones of the children that are equal in all nodes.
        /// A single node is just cloned and an empty list gives null. One shared name whose copies
        /// differ makes the whole result null; that name is not simply dropped. Names {x,y} and
        /// {x,z} reduce to {x}.
        /// </summary>
        private static MetaTextLine Intersect(IList<MetaTextLine> nodes)
        {
            if (nodes.Count == 1) return nodes[0].Clone();
            if (nodes.Count == 0) return null;

            HashSet<string> setNames = new HashSet<string>();
            setNames.UnionWith(nodes[0].GetChildKeyNames());

            for (int i = 1; i < nodes.Count; i++)
            {
                if (nodes[0].Key != nodes[i].Key) return null;
                if (nodes[0].KeyValue != nodes[i].KeyValue) return null;
                setNames.IntersectWith(nodes[i].GetChildKeyNames());
            }

            MetaTextLine result = new MetaTextLine(0, nodes[0].Key, nodes[0].KeyValue);
            for (int j = 0; j < nodes.Count; j++)
                if (nodes[j].KeyValue != result.KeyValue) result.KeyValue = "";

            foreach (string name in setNames)
            {
                List<MetaTextLine> list = new List<MetaTextLine>();
                for (int i = 0; i < nodes.Count; i++)
                    list.Add(nodes[i].QueryNode(name));

                if (MetaTextLine.IsEqual(list))
                {
                    result.AddChildren(list[0].Clone());
                    continue;
                }
                return null;
            }
            return result;
        }
        #endregion

        /// <summary>
        /// Flags every Verify branch whose subtree mentions "?activator", or the whole handler when
        /// there is no Verify. It makes sure a Store child exists, sets that Store's value to "1"
        /// and overwrites any value it had, and records in FNeedRegisterForActivator that
        /// registration is needed.
        /// </summary>
        private static void MarkActivators(MetaTextLine h)
        {
            MetaTextLine verify = h.QueryNode("Verify");
            if (verify != null)
            {
                foreach (MetaTextLine v in verify.Nodes)
                {
                    if (v.CheckOnTree(x => x.Value.Contains("?activator")))
                    {
                        MetaTextLine store = v.QueryOrCreateNode("Store");
                        store.KeyValue = "1";
                        FNeedRegisterForActivator = true;
                    }
                }
            }
            else
            {
                if (h.CheckOnTree(x => x.Value.Contains("?activator")))
                {
                    MetaTextLine store = h.QueryOrCreateNode("Store");
                    store.KeyValue = "1";
                    FNeedRegisterForActivator = true;
                }
            }
        }

        /// <summary>
        /// Returns "#" followed by the file's bytes in upper-case hex, so bytes 0A FF give "#0AFF".
        /// A missing file, or a file shorter than two bytes, gives an empty string.
        /// </summary>
        private static string LoadSegment(string path)
        {
            if (File.Exists(path))
            {
                byte[] bytes = File.ReadAllBytes(path);
                if (bytes.Length > 1)
                    return "#" + ByteArrayToHex(bytes);
            }
            return "";
        }

        /// <summary>
        /// Each byte becomes two upper-case hex digits with no separator. A nibble above 9 is
        /// offset by 0x37, so 12 becomes 0x43 ('C'). Smaller nibbles are offset by 0x30, so 5
        /// becomes '5'.
        /// </summary>
        private static string ByteArrayToHex(byte[] barray)
        {
            char[] c = new char[barray.Length * 2];
            for (int i = 0; i < barray.Length; ++i)
            {
                byte b = ((byte)(barray[i] >> 4));
                c[i * 2] = (char)(b > 9 ? b + 0x37 : b + 0x30);
                b = ((byte)(barray[i] & 0xF));
                c[i * 2 + 1] = (char)(b > 9 ? b + 0x37 : b + 0x30);
            }
            return new string(c);
        }

        private static void GenerateCodeSegment(IEnumerable<string> sources, string target)
        {
            // Only one trailing separator is removed, which keeps the quoted target from ending in
            // a separator.
            if (target.EndsWith(string.Format("{0}", Path.DirectorySeparatorChar)))
                target = target.Substring(0, target.Length - 1);

            // Every source is quoted and followed by a space, so the argument list ends with a
            // trailing space.
            string param = "";
            foreach (string source in sources)
                param += "\"" + source + "\" ";

            // The assembler under FToolchainRoot receives the quoted target first and then all the
            // sources.
            Tool.Execute(FToolchainRoot + string.Format("{0}mvmasm.exe", Path.DirectorySeparatorChar), "\"" + target + "\" " + param);
        }

        /// <summary>
        /// Builds the binary message segment. Each top-level message adds the byte 2, then uses its
        /// first child: the value as one byte, the key in code page 1251 ending in a zero byte, the
        /// parameter count, and then each parameter as a zero-terminated name and a variant value.
        /// A final zero byte closes the list.
        /// </summary>
        private static void GenerateMessagesSegment(string source, string target)
        {
            Console.WriteLine("[HCL] Формирование сегмента сообщений");
            MetaTextLine code = Parsing.MetaTextParser.ParseFile(source, Diagnostics.Terminator.Instance);
            List<byte> data = new List<byte>();

            foreach (MetaTextLine message in code.Nodes)
            {
                data.Add(2);
                // Each message must have at least one child. This read comes before the try, so
                // the catch below does not cover a missing child.
                MetaTextLine sibling = message.Nodes[0];
                try
                {
                    // byte.Parse accepts only 0..255. Anything else lands in the catch, which ends
                    // the program before a partly written segment is saved.
                    data.Add(byte.Parse(sibling.KeyValue));
                    data.AddRange(System.Text.Encoding.GetEncoding(1251).GetBytes(sibling.Key));
                    data.Add(0);
                    ByteCode.Append(data, sibling.NodesCount);
                    foreach (MetaTextLine parameter in sibling.Nodes)
                    {
                        data.AddRange(System.Text.Encoding.GetEncoding(1251).GetBytes(parameter.Key));
                        data.Add(0);
                        ByteCode.AppendVariant(data, parameter.KeyValue);
                    }
                }
                catch (Exception)
                {
                    Diagnostics.Terminator.Instance.Terminate("Ошибка записи сообщения: " + message.Key + " - " + sibling.Key);
                }
            }

            // This closing zero is written even when there are no messages, which gives a one-byte
            // file.
            data.Add(0);
            File.WriteAllBytes(target, data.ToArray());
            Console.WriteLine("[HCL] Сегмент сформирован");
        }

        /// <summary>
        /// Runs hncl with three quoted arguments: the source, the target with one trailing
        /// separator removed, and the references string.
        /// </summary>
        private static void Compile(string source, string target, string references)
        {
            if (target.EndsWith(string.Format("{0}", Path.DirectorySeparatorChar)))
                target = target.Substring(0, target.Length - 1);
            Tool.Execute(FToolchainRoot + string.Format("{0}hncl.exe", Path.DirectorySeparatorChar), "\"" + source + "\" \"" + target + "\" \"" + references + "\"");
        }

        /// <summary>
        /// Runs mvmgen with the quoted source and target, then each library quoted and followed by
        /// a space.
        /// </summary>
        private static void Generate(string source, IEnumerable<string> libraries, string target)
        {
            string param = "";
            foreach (string library in libraries)
                param += "\"" + library + "\" ";

            Tool.Execute(FToolchainRoot + string.Format("{0}mvmgen.exe", Path.DirectorySeparatorChar), "\"" + source + "\" \"" + target + "\" " + param);
        }

        #region Types&Pools of handler chains
        /// <summary>
        /// Builds one handler set per activator handler, meaning a handler whose type code is odd,
        /// by following the machine transitions it drives. It then merges these sets with
        /// MergeChains. The result depends on CalculateHandlerTypes having already written the
        /// numeric codes.
        /// </summary>
        private static List<HashSet<string>> ConstructHandlerChains(MetaTextLine main, MetaTextLine machine)
        {
            List<HashSet<string>> rough = new List<HashSet<string>>();

            foreach (MetaTextLine handler in main.Nodes)
                if (IsActivatorCode(handler.KeyValue))
                {
                    // FVisited is cleared before each top-level walk. Each chain can therefore
                    // reach states that earlier chains already visited, while states inside one
                    // walk are expanded only once.
                    FVisited.Clear();
                    rough.Add(BuildHandlersChain(handler.Key, machine));
                }

            List<HashSet<string>> result = new List<HashSet<string>>();

            foreach (HashSet<string> chain in rough)
            {
                // Chains are merged one at a time in handler order, and each call returns a new
                // list that replaces result.
                result = MergeChains(main, result, chain);
            }
            return result;
        }

        /// <summary>
        /// Adds set to the existing groups. If set overlaps an earlier group and any common handler
        /// has local variables, the two are joined and the call recurses so the grown set can
        /// absorb more groups. For example, data [{A,B},{C}] with set {B,D}, where B has a local,
        /// recurses with [{C}] and {A,B,D} and returns [{C},{A,B,D}]. An overlap without locals
        /// keeps the groups apart, so a handler can sit in two groups.
        /// </summary>
        private static List<HashSet<string>> MergeChains(MetaTextLine main, List<HashSet<string>> data, HashSet<string> set)
        {
            List<HashSet<string>> result = new List<HashSet<string>>();
            for (int i = 0; i < data.Count; i++)
            {
                if (data[i].Overlaps(set))
                {
                    HashSet<string> copy = new HashSet<string>(data[i]);
                    copy.IntersectWith(set);

                    if (HaveLocalVariables(main, copy))
                    {
                        for (int j = 0; j < data.Count; j++)
                            if (i != j) result.Add(data[j]);
                        // This mutates the caller's set instance, and the recursion continues with
                        // that enlarged instance.
                        set.UnionWith(data[i]);
                        return MergeChains(main, result, set);
                    }
                }
            }
            result.AddRange(data);
            result.Add(set);
            return result;
        }

        /// <summary>
        /// True as soon as any named handler has a local variable. An empty set gives false.
        /// </summary>
        private static bool HaveLocalVariables(MetaTextLine main, HashSet<string> handlers)
        {
            foreach (string name in handlers)
                if (HaveLocalVariables(main, name))
                    return true;
            return false;
        }

        /// <summary>
        /// A name that is not found under main counts as having no local variables.
        /// </summary>
        private static bool HaveLocalVariables(MetaTextLine main, string handler)
        {
            MetaTextLine l = main.QueryNode(handler);
            return l != null && HaveLocalVariables(l);
        }

        /// <summary>
        /// Any "?" in the key or value of this node or any descendant counts as a local variable,
        /// checked depth first.
        /// </summary>
        private static bool HaveLocalVariables(MetaTextLine l)
        {
            if (l.Key.Contains("?") || l.KeyValue.Contains("?")) return true;
            else
            {
                foreach (MetaTextLine subl in l.Nodes)
                    if (HaveLocalVariables(subl))
                        return true;
                return false;
            }
        }

        /// <summary>
        /// Collects the handlers reachable from handler. First it seeds current with the "@" states
        /// entered by transitions that this handler drives and marks them visited. Then, pass by
        /// pass, it follows each transition out of those states. The machine must have a States
        /// node, and every state must have Transitions, because neither lookup is checked for null.
        /// </summary>
        private static HashSet<string> BuildHandlersChain(string handler, MetaTextLine machine)
        {
            HashSet<string> result = new HashSet<string>();
            result.Add(handler);
            HashSet<string> current = new HashSet<string>();
            MetaTextLine states = machine.QueryNode("States");

            // The seed states are marked visited here. As a result the recursive overload below
            // expands only the states entered after them, not the seeds themselves.
            foreach (MetaTextLine state in states.Nodes)
            {
                MetaTextLine transitions = state.QueryNode("Transitions");
                foreach (MetaTextLine transition in transitions.Nodes)
                {
                    MetaTextLine @if = transition.QueryNode("Handler");
                    if (@if != null)
                        if (@if.KeyValue == handler)
                            if (transition.KeyValue.StartsWith("@"))
                                if (!FVisited.Contains(transition.KeyValue))
                                {
                                    FVisited.Add(transition.KeyValue);
                                    current.Add(transition.KeyValue);
                                }
                }
            }

            HashSet<string> pulses = new HashSet<string>();
            // Pulse targets reached from current states are marked visited and processed in the
            // next pass. The loop stops when a pass finds no new pulse target.
            do
            {
                current.UnionWith(pulses);
                pulses.Clear();

                foreach (string state in current)
                {
                    MetaTextLine sn = states.QueryNode(state);
                    foreach (MetaTextLine transition in sn.QueryNode("Transitions").Nodes)
                    {
                        MetaTextLine hn = transition.QueryNode("Handler");
                        if (hn != null)
                        {
                            // A handler-driven transition is followed by the three-argument
                            // overload. That overload always adds the handler name and expands the
                            // target only if it is a new "@" state.
                            HashSet<string> set = BuildHandlersChain(hn.KeyValue, transition.KeyValue, machine);
                            result.UnionWith(set);
                        }
                        else
                        {
                            if (transition.Key.StartsWith("Kernel.Pulse"))
                                if (FVisited.Add(transition.KeyValue))
                                    pulses.Add(transition.KeyValue);
                        }
                    }
                }
                // current is cleared before the next pass, so that pass processes only the pulse
                // targets the loop just found.
                current.Clear();
            } while (pulses.Count > 0);
            return result;
        }

        private static HashSet<string> BuildHandlersChain(string handler, string state, MetaTextLine machine)
        {
            HashSet<string> result = new HashSet<string>();
            if (!string.IsNullOrEmpty(handler)) result.Add(handler);
            // A visited or non-"@" state still lets the handler name through but stops the walk,
            // which also stops cycles in the machine.
            if (!FVisited.Contains(state) && state.StartsWith("@"))
            {
                FVisited.Add(state);
            }
            else return result;

            MetaTextLine states = machine.QueryNode("States");
            MetaTextLine stateNode = states.QueryNode(state);
            foreach (MetaTextLine transition in stateNode.QueryNode("Transitions").Nodes)
            {
                MetaTextLine hn = transition.QueryNode("Handler");
                if (hn != null)
                {
                    HashSet<string> chainSegment = BuildHandlersChain(hn.KeyValue, transition.KeyValue, machine);
                    result.UnionWith(chainSegment);
                }
                else
                {
                    if (transition.Key.StartsWith("Kernel.Pulse"))
                    {
                        HashSet<string> chainSegment = BuildHandlersChain("", transition.KeyValue, machine);
                        result.UnionWith(chainSegment);
                    }
                }
            }
            return result;
        }

        #endregion

        #region Calculate local variables
        /// <summary>
        /// Gives fresh names to the handler's local variables. The name is taken from the value of
        /// a Store child and from the key of a Set child. The i-th name found, in set enumeration
        /// order, maps to "?" plus MakeLocalVariableName("hcl" + i).
        /// </summary>
        private static void UpdateLocalVariableNamesInTerminalHandler(MetaTextLine handler)
        {
            HashSet<string> localVarNames = new HashSet<string>();
            MetaTextLine store = handler.QueryNode("Store");
            if (store != null)
            {
                foreach (MetaTextLine variable in store.Nodes)
                {
                    if (H.IsLocalVariable(variable.KeyValue))
                    {
                        localVarNames.Add(variable.KeyValue);
                    }
                }
            }
            MetaTextLine set = handler.QueryNode("Set");
            if (set != null)
            {
                foreach (MetaTextLine variable in set.Nodes)
                {
                    if (H.IsLocalVariable(variable.Key))
                    {
                        localVarNames.Add(variable.Key);
                    }
                }
            }

            if (localVarNames.Count > 0)
            {
                // FVariables is saved and emptied so that RenameVariables sees only this handler's
                // mapping. The saved entries are put back afterwards, so later passes keep the
                // global mapping.
                Dictionary<string, string> fvarBackUp = new Dictionary<string, string>(FVariables);
                FVariables.Clear();
                int i = 0;
                foreach (string localVar in localVarNames)
                {
                    FVariables.Add(localVar, "?" + MakeLocalVariableName("hcl" + i));
                    i++;
                }
                RenameVariables(handler);
                FVariables.Clear();
                foreach (var item in fvarBackUp)
                    FVariables.Add(item.Key,item.Value);
            }
        }

        /// <summary>
        /// Passes each key and value through Update, depth first. It writes back only strings that
        /// changed.
        /// </summary>
        private static void RenameVariables(MetaTextLine l)
        {
            string value = l.Key;
            string processed = Update(value);
            if (value != processed) l.Key = processed;

            value = l.KeyValue;
            processed = Update(value);
            if (processed != value) l.KeyValue = processed;

            l.InvokeOnNodes(RenameVariables);
        }

        /// <summary>
        /// True unless h drives some transition into an "@" state. A handler that appears on no
        /// transition is therefore terminal.
        /// </summary>
        private static bool IsTerminalHandler(string h, MetaTextLine machine)
        {
            MetaTextLine states = machine.QueryNode("States");
            foreach (MetaTextLine state in states.Nodes)
            {
                MetaTextLine transitions = state.QueryNode("Transitions");
                foreach (MetaTextLine transition in transitions.Nodes)
                {
                    MetaTextLine @if = transition.QueryNode("Handler");
                    if (@if != null)
                        if (@if.KeyValue == h)
                            if (transition.KeyValue.StartsWith("@"))
                                return false;
                }
            }
            return true;
        }

        /// <summary>
        /// False as soon as h drives a transition that leaves from or enters an "@" state.
        /// Otherwise true, including when h is absent from the machine.
        /// </summary>
        private static bool IsMonoliteHandler(string h, MetaTextLine machine)
        {
            MetaTextLine states = machine.QueryNode("States");
            foreach (MetaTextLine state in states.Nodes)
            {
                MetaTextLine transitions = state.QueryNode("Transitions");
                foreach (MetaTextLine transition in transitions.Nodes)
                {
                    MetaTextLine @if = transition.QueryNode("Handler");
                    if (@if != null)
                        if (@if.KeyValue == h)
                            if (state.Key.StartsWith("@") || transition.KeyValue.StartsWith("@"))
                                return false;
                }
            }
            return true;
        }
        #endregion

        /// <summary>
        /// Replaces exact meta-values: "$Machine" with the quoted machine name, "$State" and
        /// "$SystemRoot" with their getter lambdas, and "$" followed by a hex string with a brace
        /// array, so "$0A1B" becomes "{0x0A, 0x1B}". Then it recurses into the children.
        /// </summary>
        private static void ProcessMetaVariables(MetaTextLine l, string machine)
        {
            if (l.KeyValue == "$Machine") l.KeyValue = "\"" + machine + "\"";
            if (l.KeyValue == "$State") l.KeyValue = "<GetState:>";
            if (l.KeyValue == "$SystemRoot") l.KeyValue = "<GetSystemRoot:>";
            if (l.KeyValue.StartsWith("$") && HexString.IsHexString(l.KeyValue.Substring(1))) l.KeyValue = "{" + MakeHexArray(l.KeyValue.Substring(1)) + "}";
            l.InvokeOnNodes(ProcessMetaVariables, machine);
        }

        [Obsolete("Platform.Hex")]
        private static string MakeHexArray(string s)
        {
            string result = "";
            int count = 0;
            int length = s.Length;
            while (count < length)
            {
                result += ", 0x";
                result += s[count].ToString();
                count++;
                result += s[count].ToString();
                count++;
            }
            return result.Substring(2);
        }

        private static void ProcessInterpolatedStrings(MetaTextLine l)
        {
            if (H.IsInterpolatedString(l.KeyValue)) l.KeyValue = InterpolatedStringToLambda(l.KeyValue);
            l.InvokeOnNodes(ProcessInterpolatedStrings);
        }

        /// <summary>
        /// Drops the two leading characters and the final one, then builds a "&lt;concat:" lambda.
        /// Literal runs are quoted and each {expression} goes through TranslateFormat. For example,
        /// inner text id={x} traces to &lt;concat:,"id=",x&gt;, with a comma directly after the
        /// colon. Text without any braces returns the inner text without quotes.
        /// </summary>
        private static string InterpolatedStringToLambda(string value)
        {
            string s = value.Substring(2, value.Length - 3);
            string result = "<concat:";
            int i = 0;
            int l = s.Length;
            bool isInterpolated = false;
            bool isConcatenated = false;
            while (i < l)
            {
                if (s[i] == '{')
                {
                    i++;
                    if (isConcatenated) result += "\","; else result += ",";
                    isConcatenated = false;
                    string expression = "";
                    // An unclosed brace takes the rest of the text as the expression. The i++
                    // after the branch steps over the closing brace.
                    while (i < l && s[i] != '}')
                    {
                        expression += s[i];
                        i++;
                    }
                    result += TranslateFormat(expression);
                    isInterpolated = true;
                }
                else
                {
                    if (!isConcatenated) result += ",\"";
                    isConcatenated = true;
                    result += s[i];
                }
                i++;
            }
            if (isConcatenated) result += "\"";
            result += ">";
            if (!isInterpolated) return s;
            return result;
        }

        /// <summary>
        /// "$Machine" becomes the quoted FMachineName, and a ":X2" suffix becomes a ToHex lambda,
        /// so "a:X2" gives "&lt;ToHex:a&gt;". Anything else passes through unchanged.
        /// </summary>
        private static string TranslateFormat(string expression)
        {
            if (expression == "$Machine") return "\"" + FMachineName + "\"";
            else if (expression.EndsWith(":X2"))
            {
                return "<ToHex:" + expression.Substring(0, expression.Length - 3) + ">";
            }
            else return expression;
        }

        private static void FixLength(MetaTextLine l)
        {
            l.KeyValue = FixLength(l.KeyValue);
            l.InvokeOnNodes(FixLength);
        }

        /// <summary>
        /// Rewrites a dotted operand followed by ".Length" into a G lambda. For example, "&lt;K:
        /// ?a.b.Length&gt;" scans back from ".Length" to the space, finds the inner dot, and
        /// becomes "&lt;K: &lt;G:?a.b&gt;&gt;". It then rescans the whole string from the start.
        /// </summary>
        private static string FixLength(string p)
        {
            int begin = p.IndexOf(".Length", StringComparison.Ordinal);

            if (begin > 0)
            {
                int point = begin;
                bool wasDot = false;
                begin--;
                // The scan never examines index 0, so an operand at the very start of the string
                // stays unchanged.
                while (begin > 0)
                {
                    switch (p[begin])
                    {
                        case '.':
                            wasDot = true;
                            begin--;
                            break;
                        case ' ':
                        case ',':
                        case ':':
                        case '<':
                            if (wasDot)
                            {
                                string field = p.Substring(begin + 1, point - begin - 1);
                                p = p.Substring(0, begin + 1) + "<G:" + field + ">" + p.Substring(point + 7);
                                return FixLength(p);
                            }
                            // An operand without an inner dot is left alone and the scan moves on
                            // to the next ".Length". When none is left, IndexOf gives -1 and the
                            // loop ends.
                            begin = p.IndexOf(".Length", point + 1, StringComparison.Ordinal);
                            point = begin;
                            begin--;
                            break;
                        default:
                            begin--;
                            break;
                    }
                }
            }

            return p;
        }

        /// <summary>
        /// Applies every FForms replacement to the node's Value first, then removes the space after
        /// the listed one-letter form tags, recursively. Because of this order, tags that FForms
        /// produces are also tightened.
        /// </summary>
        private static void OptimizeForms(MetaTextLine l)
        {
            foreach (var f in FForms)
            {
                l.Value = l.Value.Replace(f.Key, f.Value);
            }
            l.Value = l.Value.Replace("<K: ", "<K:");
            l.Value = l.Value.Replace("<O: ", "<O:");
            l.Value = l.Value.Replace("<G: ", "<G:");
            l.Value = l.Value.Replace("<D: ", "<D:");
            l.Value = l.Value.Replace("<E: ", "<E:");
            l.Value = l.Value.Replace("<h: ", "<h:");
            l.Value = l.Value.Replace("<g: ", "<g:");
            l.InvokeOnNodes(OptimizeForms);
        }

        /// <summary>
        /// Replaces "?activator.SourceId" inside handler children whose value is "1". The first
        /// block takes the replacement from the child's own Store or Set, rewrites Verify, and
        /// leaves Set subtrees alone. The second block works branch by branch: a branch Set that
        /// assigns SourceId wins; otherwise the branch Store's SourceId is reused, or a new local
        /// is created, and the whole branch is rewritten.
        /// </summary>
        private static void RemoveActivatorSourceId(MetaTextLine handlers)
        {
            foreach (MetaTextLine h in handlers.Nodes)
            {
                foreach (MetaTextLine c in h.Nodes)
                {
                    if (DetectActivatorSourceId(c) && c.KeyValue == "1")
                    {
                        MetaTextLine v = c.QueryNode("Verify");
                        if (v != null)
                        {//	Это доработка на случай, если в Verify идет объявление "?activator.SourceId", иначе подстановка этого значения делается 2 раза 
                            MetaTextLine s = c.QueryNode("Store");
                            if (s?.QueryNode("SourceId") != null)
                            {
                                FActivatorRule["?activator.SourceId"] = s.QueryNode("SourceId").KeyValue;
                                RemoveActivatorSourceIdInCodeTreeExceptSet(v);
                            }
                            MetaTextLine set = c.QueryNode("Set");
                            if (set != null)
                            {
                                foreach (MetaTextLine nd in set.Nodes)
                                {
                                    if (nd.KeyValue== "?activator.SourceId")
                                    {
                                        FActivatorRule["?activator.SourceId"] = nd.Key;
                                        RemoveActivatorSourceIdInCodeTreeExceptSet(v);
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    // The check runs again after the first block's rewrites, so if those rewrites
                    // removed every mention, this block is skipped.
                    if (DetectActivatorSourceId(c) && c.KeyValue == "1")
                    {
                        MetaTextLine v = c.QueryNode("Verify");
                        if (v != null)
                        {
                            foreach (MetaTextLine vif in v.Nodes)
                            {
                                MetaTextLine vset = vif.QueryNode("Set");
                                if (vset != null)
                                {
                                    bool setsSourceId = false;
                                    foreach (MetaTextLine nd in vset.Nodes)
                                    {
                                        if (nd.KeyValue == "?activator.SourceId")
                                        {
                                            // The replacement is the Set key unchanged when
                                            // H.IsRegister accepts it; otherwise it is the name
                                            // returned by H.MakeGlobalVariableName.
                                            if (H.IsRegister(nd.Key)) FActivatorRule["?activator.SourceId"] = nd.Key;
                                            else FActivatorRule["?activator.SourceId"] = H.MakeGlobalVariableName(nd.Key);
                                            RemoveActivatorSourceIdInCodeTreeExceptSet(vif);
                                            setsSourceId = true;
                                        }
                                    }
                                    // A branch whose Set supplied the value skips the Store step,
                                    // so its Set subtree is not rewritten.
                                    if (setsSourceId) continue;
                                }

                                // A missing Store is created with an empty value so that SourceId
                                // has somewhere to be kept.
                                MetaTextLine s = vif.QueryNode("Store") ?? vif.AddChildren("Store", "");
                                if (s.QueryNode("SourceId") != null)
                                {
                                    FActivatorRule["?activator.SourceId"] = s.QueryNode("SourceId").KeyValue;
                                }
                                else
                                {
                                    // FActivatorRule is overwritten for each branch, so each
                                    // branch is rewritten with its own SourceId variable.
                                    string tmpSourceId = "?" + MakeLocalVariableName("gvHCLSourceId");
                                    s.AddChildren("SourceId", tmpSourceId);
                                    FActivatorRule["?activator.SourceId"] = tmpSourceId;
                                }
                                RemoveActivatorSourceIdInCodeTree(vif);
                            }
                        }
                        else
                        {
                            MetaTextLine s = c.QueryNode("Store") ?? c.AddChildren("Store", "");
                            if (s.QueryNode("SourceId") != null)
                            {
                                FActivatorRule["?activator.SourceId"] = s.QueryNode("SourceId").KeyValue;
                            }
                            else
                            {
                                string tmpSourceId = "?" + MakeLocalVariableName("gvHCLSourceId");
                                s.AddChildren("SourceId", tmpSourceId);
                                FActivatorRule["?activator.SourceId"] = tmpSourceId;
                            }
                            RemoveActivatorSourceIdInCodeTree(c);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Searches the node and then its descendants, depth first, for the literal
        /// "?activator.SourceId" in Value.
        /// </summary>
        private static bool DetectActivatorSourceId(MetaTextLine h)
        {
            if (h.Value.Contains("?activator.SourceId")) return true;
            else
            {
                foreach (MetaTextLine subl in h.Nodes)
                {
                    if (DetectActivatorSourceId(subl))
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Applies FActivatorRule through Refactor.UpdateValue to every value in the subtree.
        /// </summary>
        private static void RemoveActivatorSourceIdInCodeTree(MetaTextLine l)
        {
            l.KeyValue = Refactor.UpdateValue(l.KeyValue, FActivatorRule);
            l.InvokeOnNodes(RemoveActivatorSourceIdInCodeTree);
        }

        private static void RemoveActivatorSourceIdInCodeTreeExceptSet(MetaTextLine l)
        {
            // Stopping at Set leaves its whole subtree untouched, so the assignment that defines
            // SourceId is not rewritten into itself.
            if (l.Key == "Set") return;
            l.KeyValue = Refactor.UpdateValue(l.KeyValue, FActivatorRule);
            l.InvokeOnNodes(RemoveActivatorSourceIdInCodeTreeExceptSet);
        }

        /// <summary>
        /// Folds MakeByteVector and GetBytes lambdas whose arguments are constant into brace byte
        /// arrays, then recurses into the children.
        /// </summary>
        private static void EvaluateStaticLambdas(MetaTextLine l)
        {
            if (MetaText.IsLambda(l.KeyValue))
            {
                if (l.KeyValue.StartsWith("<MakeByteVector:"))
                {
                    TryEvalMakeByteVectorStatic(l);
                }
                if (l.KeyValue.StartsWith("<GetBytes:"))
                {
                    TryEvalGetBytesStatic(l);
                }
            }
            l.InvokeOnNodes(EvaluateStaticLambdas);
        }

        /// <summary>
        /// Removes the 10-character "&lt;GetBytes:" prefix and the final '&gt;'. Any '&lt;', '&gt;'
        /// or '?' left in the argument means it is not constant, and the value is kept. Otherwise
        /// the unwound text is encoded in code page 1251, so "AB" becomes {0x41,0x42} and an empty
        /// text becomes {}.
        /// </summary>
        private static void TryEvalGetBytesStatic(MetaTextLine l)
        {
            string text = l.KeyValue.Trim();
            text = text.Substring(10);
            text = text.Substring(0, text.Length - 1).Trim();
            if (text.IndexOf("<", StringComparison.Ordinal) != -1) return;
            if (text.IndexOf(">", StringComparison.Ordinal) != -1) return;
            if (text.IndexOf("?", StringComparison.Ordinal) != -1) return;

            string unescaped = MetaText.UnwindString(text);

            byte[] data = System.Text.Encoding.GetEncoding(1251).GetBytes(unescaped);
            string result = "{";
            for (int i = 0; i < data.Length; i++)
            {
                if (i != 0)
                    result += ",";
                result += "0x" + data[i].ToString("X2");
            }
           
            result += "}";
            l.KeyValue = result;
        }

        /// <summary>
        /// Removes the 16-character "&lt;MakeByteVector:" prefix and the final character. The
        /// unwound text is turned into bytes only when its length is even; an odd length leaves the
        /// lambda as it was. The digits themselves are not checked.
        /// </summary>
        private static void TryEvalMakeByteVectorStatic(MetaTextLine l)
        {
            string text = l.KeyValue.Trim();
            text = text.Substring(16);
            text = text.Substring(0, text.Length - 1);
            if (text.IndexOf("<", StringComparison.Ordinal) != -1) return;
            if (text.IndexOf(">", StringComparison.Ordinal) != -1) return;
            if (text.IndexOf("?", StringComparison.Ordinal) != -1) return;
            string unescaped = MetaText.UnwindString(text);
            if (unescaped.Length % 2 == 0)
            {
                l.KeyValue = MakeByteArray(unescaped);
            }
        }

        /// <summary>
        /// Splits the text into two-character pairs, so "0A1B" gives {0x0A,0x1B} with no spaces. An
        /// empty text gives {}.
        /// </summary>
        private static string MakeByteArray(string text)
        {
            string result = "{";
            int l = text.Length / 2;
            for (int i = 0; i < l; i++)
            {
                result += "0x" + text.Substring(i*2, 2);
                if (i != l - 1) result += ",";
            }
            result += "}";
            return result;
        }

        /// <summary>
        /// Turns the Raise child found on each node into a Send whose value is H.Registers.Self,
        /// then recurses through every node, including the renamed one.
        /// </summary>
        private static void RemoveRaise(MetaTextLine l)
        {
            MetaTextLine c = l.QueryNode("Raise");
            if (c != null)
            {
                c.Key = "Send";
                c.KeyValue = H.Registers.Self;
            }
            l.InvokeOnNodes(RemoveRaise);
        }

        /// <summary>
        /// True only for an integer with its low bit set, so "3" is true, while "2", "" and
        /// non-numeric text are false.
        /// </summary>
        private static bool IsActivatorCode(string value)
        {
            int code;
            return int.TryParse(value, out code) && (code & 1) == 1;
        }

        /// <summary>
        /// Replaces each handler's value with a decimal bit mask. The bits are: 1 for an empty
        /// value or "1", 2 for Verify or Receive, 4 for Send, 8 for Raise, 16 for Store, 32 for
        /// Set, and 128 when "?event" appears in the subtree. Bit 64 is added for some of the
        /// combinations below. For example, value "1" with only Send "x" gives 5, and then 69.
        /// </summary>
        private static void CalculateHandlerTypes(MetaTextLine l, MetaTextLine machine, bool bGenerateAsm)
        {
            foreach (MetaTextLine h in l.Nodes)
            {
                int r = (string.IsNullOrEmpty(h.KeyValue) || h.KeyValue == "1") ? 1 : 0;
                if (h.QueryNode("Verify") != null || h.QueryNode("Receive") != null) r |= 2;
                if (h.QueryNode("Send") != null) {
                    r |= 4;
                }
                if (h.QueryNode("Raise") != null) r |= 8;
                if (h.QueryNode("Store") != null) r |= 16;
                if (h.QueryNode("Set") != null) r |= 32;
                if (h.CheckOnTree(x => x.Value.Contains("?event"))) r |= 128;
                // A mask of 4 or 5 means Send is the only body node. A non-empty Send value
                // without commas adds 64. An empty Send value with no Receive and no comma in its
                // children adds both 64 and 8.
                if (r == 4 || r == 5)
                {
                    string value = h.QueryNode("Send").KeyValue;
                    if (!string.IsNullOrEmpty(value) && !value.Contains(","))
                    {
                        r |= 64;
                    }

                    if (string.IsNullOrEmpty(value)) {
                        if (h.QueryNode("Send").QueryNode("Receive") == null) {
                            bool noCommaValues = true;
                            foreach (MetaTextLine snode in h.QueryNode("Send").Nodes) {
                                if (snode.KeyValue.Contains(",")) {
                                    noCommaValues = false;
                                    break;
                                }
                            }
                            if (noCommaValues) {
                                r |= 64;
                                r |= 8;
                            }
                        }
                    }
                }
                // A mask of 2 or 3 means Verify or Receive is the only body node, and
                // CheckOptimizedVerify decides whether 64 is added.
                if (r == 2 || r == 3)
                {
                    if (CheckOptimizedVerify(h, h.QueryNode("Verify"), machine))
                    {
                        r |= 64;
                    }
                }
                // A mask of exactly 8 is a lone Raise whose value was neither empty nor "1". When
                // no assembly is generated, the handler's children are replaced by the Raise's
                // children and its type becomes 1.
                if (r == 8)
                {
                    if (!bGenerateAsm)
                    {
                        r = 1;
                        MetaTextLine n = h.QueryNode("Raise");
                        h.Clear();
                        h.AddRange(n.Nodes);
                    }
                }
                // 25 is 1+8+16, meaning Raise and Store on a handler with bit 1 set.
                if (r == 25)
                {
                    if (CheckOptimizedRaiseStore(h))
                    {
                        r |= 64;
                    }
                }
                // 21 is 1+4+16, meaning Send and Store on a handler with bit 1 set.
                if (r == 21)
                {
                    if (CheckOptimizedSendStore(h))
                    {
                        r |= 64;
                    }
                }
                // The mask is stored as decimal text, which IsActivatorCode later parses to test
                // bit 1.
                h.KeyValue = r.ToString();
            }
        }

        /// <summary>
        /// False when Send has an empty value or its own Receive, or when any Store child key
        /// contains '.' or '['. A missing Send or Store alone does not give false.
        /// </summary>
        private static bool CheckOptimizedSendStore(MetaTextLine handler)
        {
            MetaTextLine send = handler.QueryNode("Send");
            if (send != null)
            {
                if (string.IsNullOrEmpty(send.KeyValue)) return false;
                if (send.QueryNode("Receive") != null) return false;
            }
            MetaTextLine store = handler.QueryNode("Store");
            if (store != null)
            {
                foreach (MetaTextLine n in store.Nodes)
                {
                    if (n.Key.Contains(".") || n.Key.Contains("[")) return false;
                }
            }
            return true;
        }
    }
}
