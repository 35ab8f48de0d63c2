using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Zalnovel.Ai;
using Zalnovel.Core;
using Zalnovel.Diagnostics;
using Zalnovel.Model;
using Zalnovel.Parsing;
using Zalnovel.Platform;
using Zalnovel.Refactoring;

namespace Zalnovel.Tools.HCL
{
	public partial class Program
	{
		/// <summary>
		/// Set by the expansions in Convert's loop when they changed the tree; true at start so
		/// the loop runs once.
		/// </summary>
		static bool FChanged=true;

		/// <summary>
		/// The transformation rules fired on each handler before ProcessMetaVariables: empty
		/// sections (Set, Send, Raise without children, Store without children unless
		/// "Store : 1") of the handler and its Verify sections are removed; a Verify whose only
		/// section "NN : -" has no conditions (an Except without Try) is replaced by that
		/// section's actions (the Set sections are joined later by TryMinimizeSetSections).
		/// </summary>
		static RuleEngine FTransformator=new RuleEngine()
			.Add("Remove empty sections", h => Scopes(h).Any(n => n.Nodes.Any(IsEmptySection)), h => ForTree(h, n => n.Nodes.RemoveAll(IsEmptySection), true))
			.Add("Flatten unconditional Verify", IsUnconditionalVerify, h =>
			{
				MetaTextLine verify=h.QueryNode("Verify");
				h.AddRange(verify.Nodes[0].Nodes);
				h.RemoveNode(verify);
			});

		static HashSet<string> FGlobalVariables=new HashSet<string>();
		static MetaTextLine FHclMappings=new MetaTextLine(0, "Mappings", "");
		static MetaTextLine FHclTransforms=new MetaTextLine(-1, "", "");

		/// <summary>
		/// Templates of dsl.utx by name.
		/// </summary>
		static Dictionary<string,MetaTextLine> FTemplates=new Dictionary<string, MetaTextLine>();

		/// <summary>
		/// Sections whose children are data (entries, messages), not actions: the passes don't look
		/// for constructs inside them.
		/// </summary>
		static readonly HashSet<string> FDataSections=new HashSet<string> { "Store", "Set", "Send", "Raise", "Answer" };

		/// <summary>
		/// "$" names that are no global variables: Self, the state timeout (bound to "$%") and the
		/// meta variables that ProcessMetaVariables replaces.
		/// </summary>
		static readonly HashSet<string> FNotGlobals=new HashSet<string> { H.Registers.Self, "$StateTimeOut", "$Machine", "$State", "$SystemRoot" };

		/// <summary>
		/// Every "$Name" written in the machine's .utx files (handlers.utx, dsl.utx, ...) goes into
		/// FGlobalVariables; byte arrays ("$" and hex digits) and FNotGlobals are left out.
		/// </summary>
		static void LoadGlobalVariables(string root)
		{
			foreach(string file in Directory.GetFiles(root, "*.utx"))
				foreach(Match m in Regex.Matches(File.ReadAllText(file, Encoding.GetEncoding(1251)), @"\$[A-Za-z_]\w*"))
					if (!HexString.IsHexString(m.Value.Substring(1)) && !FNotGlobals.Contains(m.Value)) FGlobalVariables.Add(m.Value);
		}

		/// <summary>
		/// A KeyValue that opens a lambda not closed on its line ("?x : &lt;Add:?a," with "1&gt;"
		/// on the more indented line below, which the parser reads as a child) takes the lines
		/// below it, in order, until the lambda closes: "?x : &lt;Add:?a, 1&gt;".
		/// </summary>
		static void FixMultilineLambdaSelector(MetaTextLine l)
		{
			while(l.KeyValue.StartsWith("<") && H.FindClose(l.KeyValue, 0)<0 && l.NodesCount>0)
			{
				MetaTextLine c=l.Nodes[0];
				l.Nodes.RemoveAt(0);
				l.Nodes.InsertRange(0, c.Nodes);
				l.KeyValue+=" "+c.Value;
			}
			l.InvokeOnNodes(FixMultilineLambdaSelector);
		}

		/// <summary>
		/// Accepts, in a handler, "Try" holding conditions "expression : expected" and actions, and
		/// "Except" holding actions. Each becomes, in order, a section "NN : -" appended to the
		/// handler's Verify (created when missing): the checks of Try first, and the Except
		/// section, which has no conditions, is the one taken when they fail. root is not needed.
		/// </summary>
		static void ExpandTryExcept(string root, MetaTextLine handlers)
		{
			RunOnAllHandlers(handlers, h =>
			{
				foreach(MetaTextLine n in h.Nodes.Where(x => x.Key=="Try" || x.Key=="Except").ToList())
				{
					MetaTextLine verify=h.QueryOrCreateNode("Verify");
					verify.AddChildren(verify.NodesCount.ToString("D2"), "-").AddRange(n.Nodes);
					h.RemoveNode(n);
				}
			});
		}

		/// <summary>
		/// Reads dsl.utx of the machine folder, if there is one: "Templates" holds templates
		/// "Name : ?param, ?param" with their body below; "Mappings" holds mappings "Name" with
		/// their entries "from : to", copied into FHclMappings, which FHclTransforms (the DFS
		/// written to hcl.dfs.utx) then holds.
		/// </summary>
		static void LoadDsl(string root)
		{
			MetaTextLine dsl=MetaTextParser.ParseFile(root+Path.DirectorySeparatorChar+"dsl.utx");
			if (dsl==null) return;
			foreach(MetaTextLine t in dsl.QueryNode("Templates")?.Nodes ?? new List<MetaTextLine>()) FTemplates[t.Key]=t;
			MetaTextLine mappings=dsl.QueryNode("Mappings");
			if (mappings==null) return;
			FHclMappings.AddRange(mappings.Nodes);
			FHclTransforms.AddChildren(FHclMappings);
		}

		/// <summary>
		/// A node "Name : arg, arg" (in a handler, a Verify section or a Switch case) that names a
		/// template is replaced, in place, by a copy of the template body in which each parameter is
		/// renamed to its argument (Refactor.UpdateValue on keys and values). Sets FChanged.
		/// </summary>
		static void ExpandDslTemplates(MetaTextLine handlers)
		{
			RunOnAllHandlers(handlers, h => Walk(h, c =>
			{
				MetaTextLine t;
				if (!FTemplates.TryGetValue(c.Key, out t)) return null;
				Dictionary<string,string> rules=new Dictionary<string, string>();
				List<string> names=H.SplitArguments(t.KeyValue), values=H.SplitArguments(c.KeyValue);
				for(int i=0; i<names.Count && i<values.Count; i++) rules[names[i]]=values[i];
				List<MetaTextLine> body=t.Nodes.Select(x => x.Clone()).ToList();
				foreach(MetaTextLine b in body)
					ForTree(b, x => { x.Key=Refactor.UpdateValue(x.Key, rules); x.KeyValue=Refactor.UpdateValue(x.KeyValue, rules); });
				return body;
			}));
		}

		/// <summary>
		/// A "SetTo : target" under a node "name : value" is read by the generator only in a
		/// message param (under Send, Raise or Answer) and in a Verify condition (a field of a
		/// section or of an argument group). Anywhere else (Store params, Set entries) it becomes
		/// the entry "target : value" (for a Set entry "target : name") at the end of the Set of
		/// its block, the handler or the Verify section holding it. Sets FChanged.
		/// </summary>
		static void ExpandSetTo(MetaTextLine handlers)
		{
			RunOnAllHandlers(handlers, h => ExpandSetTo(h, h));
		}

		static void ExpandSetTo(MetaTextLine n, MetaTextLine block)
		{
			foreach(MetaTextLine c in n.Nodes.ToList())
			{
				MetaTextLine setTo=c.QueryNode("SetTo");
				if (setTo!=null && !IsSetToRead(c))
				{
					block.QueryOrCreateNode("Set").AddChildren(setTo.KeyValue, n.Key=="Set" ? c.Key : c.KeyValue);
					c.RemoveNode(setTo);
					FChanged=true;
				}
				ExpandSetTo(c, n.Key=="Verify" ? c : block);
			}
		}

		/// <summary>
		/// True when a message section lies above n, or a Verify section is reached from n
		/// without passing an action section.
		/// </summary>
		static bool IsSetToRead(MetaTextLine n)
		{
			for(MetaTextLine p=n.Parent; p!=null; p=p.Parent)
			{
				if (p.Key=="Send" || p.Key=="Raise" || p.Key=="Answer" || p.Parent?.Key=="Verify") return true;
				if (H.IsKeyword(p.Key)) return false;
			}
			return false;
		}

		/// <summary>
		/// "Call : Name" (in a handler, a Verify section or a Switch case) is replaced, in place, by
		/// a copy of the body of the handler Name of the same machine. A missing handler ends the
		/// program with a "[FATAL]" line (the output would lack the call's code). Sets FChanged.
		/// </summary>
		static void ExpandCall(string root, MetaTextLine handlers)
		{
			RunOnAllHandlers(handlers, h => Walk(h, c =>
			{
				if (c.Key!="Call") return null;
				MetaTextLine target=h.Parent.QueryNode(c.KeyValue);
				if (target==null) Terminator.Instance.Terminate("Call : "+c.KeyValue+" in "+h.Key+": no such handler in "+root);
				return target.Nodes.Select(x => x.Clone()).ToList();
			}));
		}

		/// <summary>
		/// "Answer" holding messages becomes "Send : ?activator.SourceId" with the same messages
		/// (RemoveActivatorSourceId resolves the target later).
		/// </summary>
		static void ExpandAnswer(MetaTextLine handlers)
		{
			RunOnAllHandlers(handlers, h => ForTree(h, n =>
			{
				if (n.Key!="Answer") return;
				n.Key="Send";
				n.KeyValue="?activator.SourceId";
			}, true));
		}

		/// <summary>
		/// A machine-level entry "On : $Name" holding actions runs them whenever a block sets $Name:
		/// it becomes the handler "On" + Name + FCounter (FCounter++), and every block (handler or
		/// Verify section) outside the On entries whose Set has the entry "$Name" raises that
		/// handler's name: its Raise (created when missing) gets the message of that name.
		/// </summary>
		static void ExpandOn(MetaTextLine handlers)
		{
			foreach(MetaTextLine m in handlers.Nodes)
			{
				List<MetaTextLine> ons=m.Nodes.Where(x => x.Key=="On").ToList();
				foreach(MetaTextLine on in ons)
				{
					string name="On"+on.KeyValue.TrimStart('$')+FCounter++;
					foreach(MetaTextLine h in m.Nodes.Except(ons))
						ForTree(h, n => { if (n.Nodes.Any(s => s.Key=="Set" && s.QueryNode(on.KeyValue)!=null)) n.QueryOrCreateNode("Raise").AddChildren(name, ""); }, true);
					on.Key=name;
					on.KeyValue="";
				}
			}
		}

		/// <summary>
		/// "Async" holding actions, in a handler H or a section of it: the actions become the
		/// handler H + "Async" + FCounter (FCounter++) of the same machine, and the block raises it
		/// to Self (its Raise gets the message of that name) and goes on. The locals the actions
		/// use are passed as params "name : ?name" of the message and saved by the new handler's
		/// "Store" in the same locals; ?event and ?activator there mean the new message.
		/// </summary>
		static void ExpandAsync(MetaTextLine handlers)
		{
			Unfold(handlers, "Async");
		}

		/// <summary>
		/// "Await" holding actions: like Async (handler H + "Await" + FCounter), but the actions
		/// written after the Await in its block move into the new handler too, after the awaited
		/// ones, so they run only once those have run. The block's Raise stays: it holds what
		/// ExpandOn and ExpandAsync raised for the block.
		/// </summary>
		static void ExpandAwait(MetaTextLine handlers)
		{
			Unfold(handlers, "Await");
		}

		/// <summary>
		/// Makes a sub-handler of every node with this key, in every handler, new ones included.
		/// </summary>
		static void Unfold(MetaTextLine handlers, string key)
		{
			foreach(MetaTextLine m in handlers.Nodes)
				for(int i=0; m.Key!="<root>" && i<m.NodesCount; i++)
				{
					MetaTextLine h=m.Nodes[i];
					Walk(h, c => c.Key==key ? MakeSubHandler(h, c) : null);
				}
		}

		static List<MetaTextLine> MakeSubHandler(MetaTextLine h, MetaTextLine c)
		{
			MetaTextLine block=c.Parent;
			string name=h.Key+c.Key+FCounter++;
			List<MetaTextLine> body=c.Nodes.ToList();
			if (c.Key=="Await")
			{
				int i=block.Nodes.IndexOf(c)+1;
				List<MetaTextLine> rest=block.Nodes.Skip(i).Where(x => x.Key!="Raise").ToList();
				body.AddRange(rest);
				block.Nodes.RemoveAll(rest.Contains);
			}

			HashSet<string> locals=new HashSet<string>();
			foreach(MetaTextLine b in body)
				ForTree(b, x => { foreach(Match v in Regex.Matches(x.Value, @"\?\w+")) if (H.IsLocalVariable(v.Value)) locals.Add(v.Value); });

			MetaTextLine sub=h.Parent.AddChildren(name, "");
			MetaTextLine message=block.QueryOrCreateNode("Raise").AddChildren(name, "");
			if (locals.Count>0)
			{
				MetaTextLine store=sub.AddChildren("Store", "");
				foreach(string v in locals)
				{
					message.AddChildren(v.Substring(1), v);
					store.AddChildren(v.Substring(1), v);
				}
			}
			sub.AddRange(body);
			return new List<MetaTextLine>();
		}

		/// <summary>
		/// A machine-level entry "Start" holding actions is the handler of the machine's start.
		/// The earlier passes already made its actions core forms; several Start entries of a
		/// machine are merged here into the first, their actions in order.
		/// </summary>
		static void UpdateStartSection(MetaTextLine handlers)
		{
			foreach(MetaTextLine m in handlers.Nodes)
			{
				List<MetaTextLine> starts=m.Nodes.Where(x => x.Key=="Start").ToList();
				for(int i=1; i<starts.Count; i++)
				{
					starts[0].AddRange(starts[i].Nodes);
					m.RemoveNode(starts[i]);
				}
			}
		}

		static void FixParents(MetaTextLine node)
		{
			foreach(MetaTextLine n in node.Nodes)
			{
				n.Parent=node;
				FixParents(n);
			}
		}

		/// <summary>
		/// Calls f on each child of n below which it returns null, going down into every child
		/// but the data sections; a child for which f returns a list is replaced by that list
		/// (FChanged is set). Children already moved away from n are skipped.
		/// </summary>
		static void Walk(MetaTextLine n, Func<MetaTextLine,List<MetaTextLine>> f)
		{
			foreach(MetaTextLine c in n.Nodes.ToList())
			{
				if (!n.Nodes.Contains(c)) continue;
				List<MetaTextLine> body=f(c);
				if (body==null)
				{
					if (!FDataSections.Contains(c.Key)) Walk(c, f);
					continue;
				}
				int i=n.Nodes.IndexOf(c);
				n.Nodes.RemoveAt(i);
				n.Nodes.InsertRange(i, body);
				FChanged=true;
			}
		}

		/// <summary>
		/// Calls f on n and every node below it (Tree); with blocksOnly, not below data sections
		/// (Scopes).
		/// </summary>
		static void ForTree(MetaTextLine n, Action<MetaTextLine> f, bool blocksOnly=false)
		{
			foreach(MetaTextLine x in blocksOnly ? Scopes(n) : Tree(n)) f(x);
		}

		/// <summary>
		/// A Verify with one section "NN : -" holding only actions, none of which (but Set) the
		/// handler has already: the generator reads only the first of each.
		/// </summary>
		static bool IsUnconditionalVerify(MetaTextLine h)
		{
			MetaTextLine verify=h.QueryNode("Verify");
			return verify!=null && verify.NodesCount==1 && verify.Nodes[0].KeyValue=="-"
				&& verify.Nodes[0].Nodes.All(x => H.IsKeyword(x.Key) && (x.Key=="Set" || h.QueryNode(x.Key)==null));
		}

		static bool IsEmptySection(MetaTextLine n)
		{
			return n.NodesCount==0 && (n.Key=="Set" || n.Key=="Send" || n.Key=="Raise" || (n.Key=="Store" && n.KeyValue!="1"));
		}
	}
}
