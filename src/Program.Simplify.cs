using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Zalnovel.Core;
using Zalnovel.Model;
using Zalnovel.Refactoring;

namespace Zalnovel.Tools.HCL
{
	public partial class Program
	{
		static int FCounter;
		static Dictionary<string,string> FVariables=new Dictionary<string, string>();
		/// <summary>
		/// The long lambda heads and the short forms that OptimizeForms writes and
		/// HNextGenerator.Convert reads: K tobytes, O tostring, G length, D increment, E decrement,
		/// g transform, h recognize.
		/// </summary>
		static Dictionary<string,string> FForms=new Dictionary<string, string>
		{
			{"<ToBytes:", "<K:"}, {"<ToString:", "<O:"}, {"<Length:", "<G:"}, {"<Increment:", "<D:"},
			{"<Decrement:", "<E:"}, {"<Transform:", "<g:"}, {"<Recognize:", "<h:"}
		};
		static Dictionary<string,string> FActivatorRule=new Dictionary<string, string>();
		static Dictionary<string,int> FGlobalVariablesUsage=new Dictionary<string, int>();
		static int FUsedRegisters;
		static int FMaxUsedRegister;
		static int FMaxLocalVariableIndex;
		static bool FNeedRegisterForActivator;
		static readonly Regex FRegisterLength=new Regex(@"(\$%\d+)\.Length\b");
		static readonly Regex FEventParam=new Regex(@"\?event\.(\w+)");

		/// <summary>
		/// The node and all its descendants, parents first.
		/// </summary>
		static IEnumerable<MetaTextLine> Tree(MetaTextLine n)
		{
			yield return n;
			foreach(MetaTextLine c in n.Nodes.ToList())
				foreach(MetaTextLine x in Tree(c)) yield return x;
		}

		/// <summary>
		/// Like Tree, but does not enter the data sections (FDataSections), whose children are
		/// entries and messages, not actions.
		/// </summary>
		static IEnumerable<MetaTextLine> Scopes(MetaTextLine n)
		{
			yield return n;
			if (FDataSections.Contains(n.Key)) yield break;
			foreach(MetaTextLine c in n.Nodes.ToList())
				foreach(MetaTextLine x in Scopes(c)) yield return x;
		}

		/// <summary>
		/// The names in a value: runs of letters, digits and "_?$%." outside quotes, each cut at
		/// its first dot, so "?x.Data" gives "?x".
		/// </summary>
		static IEnumerable<string> Names(string value)
		{
			int i=0;
			while(i<value.Length)
			{
				if (value[i]=='"')
				{
					int end=value.IndexOf('"', i+1);
					i=end<0 ? value.Length : end+1;
					continue;
				}
				int start=i;
				while(i<value.Length && (char.IsLetterOrDigit(value[i]) || "_?$%.".IndexOf(value[i])>=0)) i++;
				if (i==start) { i++; continue; }
				string name=value.Substring(start, i-start);
				int dot=name.IndexOf('.', 1);
				yield return dot>0 ? name.Substring(0, dot) : name;
			}
		}

		/// <summary>
		/// The names every node of the handler reads. A Set entry's own key, a Store parameter's
		/// variable and a SetTo register are written, not read; inside messages only SetTo writes.
		/// </summary>
		static void Reads(MetaTextLine n, string parent, HashSet<string> result)
		{
			if (parent!="Set" || !H.IsLocalVariable(n.Key)) result.UnionWith(Names(n.Key));
			if ((parent!="Store" && n.Key!="SetTo") || !H.IsLocalVariable(n.KeyValue)) result.UnionWith(Names(n.KeyValue));
			foreach(MetaTextLine c in n.Nodes) Reads(c, parent=="Send" || n.Key=="Send" || n.Key=="Raise" ? "Send" : n.Key, result);
		}

		/// <summary>
		/// Every variable the handler assigns: Set keys, Store variables and SetTo registers.
		/// </summary>
		static List<string> Writes(MetaTextLine h)
		{
			List<string> result=new List<string>();
			foreach(MetaTextLine n in Tree(h))
			{
				if (n.Key=="Set") result.AddRange(n.Nodes.Select(e => e.Key));
				if (n.Key=="Store") result.AddRange(n.Nodes.Select(e => e.KeyValue));
				if (n.Key=="SetTo") result.Add(n.KeyValue);
			}
			return result;
		}

		/// <summary>
		/// Renames whole names in the keys and values of the subtree; a Receive section, where
		/// ?event is the answer, is left alone.
		/// </summary>
		static void Rewrite(MetaTextLine n, Dictionary<string,string> rules)
		{
			if (n.Key=="Receive" || rules.Count==0) return;
			n.Key=Refactor.UpdateValue(n.Key, rules);
			n.KeyValue=Refactor.UpdateValue(n.KeyValue, rules);
			foreach(MetaTextLine c in n.Nodes) Rewrite(c, rules);
		}

		/// <summary>
		/// Joins sibling nodes with this key and the same KeyValue into the first of them: the
		/// generator reads only the first Set and the first Send of a handler or section.
		/// </summary>
		static void Join(MetaTextLine handlers, string key)
		{
			foreach(MetaTextLine n in Scopes(handlers))
			{
				foreach(MetaTextLine s in n.Nodes.Where(x => x.Key==key).ToList())
				{
					MetaTextLine first=n.Nodes.First(x => x.Key==key && x.KeyValue==s.KeyValue);
					if (first==s) continue;
					first.AddRange(s.Nodes);
					n.RemoveNode(s);
				}
			}
		}

		/// <summary>
		/// Several Set sections of one handler or section, with the same KeyValue, become one, in
		/// their order.
		/// </summary>
		static void TryMinimizeSetSections(MetaTextLine handlers) { Join(handlers, "Set"); }

		/// <summary>
		/// Drops Set entries that assign a variable to itself ("?x : ?x").
		/// </summary>
		static void RemoveRedundandCalculations(MetaTextLine handlers)
		{
			foreach(MetaTextLine n in Scopes(handlers))
				if (n.Key=="Set") n.Nodes.RemoveAll(e => e.Key==e.KeyValue && e.NodesCount==0);
		}

		/// <summary>
		/// Numbers the sections of every Verify 00, 01, ... in order. A "Default" section (the
		/// Switch case ProcessSwitches copies unnumbered) moves to the end and becomes "NN : -"
		/// with no conditions, so it is taken when no section before it matched.
		/// </summary>
		static void UpdateStepNumbers(MetaTextLine handlers)
		{
			foreach(MetaTextLine v in Scopes(handlers).Where(n => n.Key=="Verify").ToList())
			{
				List<MetaTextLine> sections=v.Nodes.Where(s => s.Key!="Default").Concat(v.Nodes.Where(s => s.Key=="Default")).ToList();
				v.Nodes.Clear();
				foreach(MetaTextLine s in sections)
				{
					if (s.Key=="Default") s.KeyValue="-";
					s.Key=v.NodesCount.ToString("D2");
					v.AddChildren(s);
				}
			}
		}

		/// <summary>
		/// Sends of one handler or section to the same target (the same KeyValue, Raise turned
		/// into "Send : $Z" among them) are joined into the first, their messages in order.
		/// </summary>
		static void CollapseSend(MetaTextLine handlers) { Join(handlers, "Send"); }

		/// <summary>
		/// Drops a Set entry that gives a local a constant or a variable when the same Set assigns
		/// that local again before anything reads it. Lambdas are kept: a call may do something.
		/// </summary>
		static void MinimizeCalculations(MetaTextLine handlers)
		{
			foreach(MetaTextLine set in Scopes(handlers).Where(n => n.Key=="Set").ToList())
			{
				for(int i=set.NodesCount-1; i>=0; i--)
				{
					MetaTextLine e=set.Nodes[i];
					if (!H.IsLocalVariable(e.Key) || MetaText.IsLambda(e.KeyValue) || e.NodesCount>0) continue;
					for(int j=i+1; j<set.NodesCount; j++)
					{
						MetaTextLine f=set.Nodes[j];
						if (Names(f.KeyValue).Contains(e.Key) || (f.Key!=e.Key && Names(f.Key).Contains(e.Key))) break;
						if (f.Key==e.Key) { set.Nodes.RemoveAt(i); break; }
					}
				}
			}
		}

		/// <summary>
		/// Writes the long lambda names in their short forms (FForms) in every handler, as
		/// OptimizeForms does at the end, so handlers without a state machine get them too.
		/// </summary>
		static void UpdateLambdas(MetaTextLine handlers) { RunOnAllHandlers(handlers, OptimizeForms); }

		/// <summary>
		/// A Store parameter written without a variable ("Param") is stored into the local of its
		/// name ("Param : ?Param"), since the generator stores into the KeyValue.
		/// </summary>
		static void ExpandStoreSections(MetaTextLine handlers)
		{
			foreach(MetaTextLine n in Scopes(handlers).Where(n => n.Key=="Store"))
				foreach(MetaTextLine p in n.Nodes)
					if (p.KeyValue=="" && H.IsLocalVariable("?"+p.Key)) p.KeyValue="?"+p.Key;
		}

		/// <summary>
		/// After the scope's Store copied message parameters into variables, prefix+Param in the
		/// targets is read from that variable. Variables the handler assigns anywhere else are
		/// left out, and so is the Store itself.
		/// </summary>
		static void ReadStored(MetaTextLine handler, MetaTextLine scope, string prefix, IEnumerable<MetaTextLine> targets)
		{
			MetaTextLine store=scope.QueryNode("Store");
			if (store==null) return;
			List<string> writes=Writes(handler);
			Dictionary<string,string> rules=new Dictionary<string, string>();
			foreach(MetaTextLine p in store.Nodes)
				if (MetaText.IsVariable(p.KeyValue) && writes.Count(w => w==p.KeyValue)==1) rules[prefix+p.Key]=p.KeyValue;
			foreach(MetaTextLine t in targets.ToList())
				if (t!=store) Rewrite(t, rules);
		}

		/// <summary>
		/// "?event.Param" is read from the variable that the handler's own Store copied Param
		/// into (the Store runs first in the handler). A Param that no Store copies yet gets a
		/// local of its own in that Store, so the handler reads its message once. Handlers with
		/// a Receive, where ?event is the answer, keep "?event.Param".
		/// </summary>
		static void OptimizeEventUsage(MetaTextLine handlers)
		{
			RunOnAllHandlers(handlers, h =>
			{
				if (!h.CheckOnTree(n => n.Key=="Receive"))
				{
					foreach(Match m in FEventParam.Matches(string.Join("\n", Tree(h).Select(n => n.Value))))
					{
						MetaTextLine store=h.QueryOrCreateNode("Store");
						if (store.QueryNode(m.Groups[1].Value)==null) store.AddChildren(m.Groups[1].Value, "?"+MakeLocalVariableName("event"+m.Groups[1].Value));
					}
				}
				ReadStored(h, h, "?event.", h.Nodes);
			});
		}

		/// <summary>
		/// A local that a Set gives the whole message ("?e : ?event"), and that nothing else
		/// assigns, is dropped: its reads become "?event" ("?e.X" gives "?event.X"). Handlers
		/// with a Receive, where ?event is the answer, are left alone.
		/// </summary>
		static void RemoveEventVariable(MetaTextLine handlers)
		{
			RunOnAllHandlers(handlers, h =>
			{
				if (h.CheckOnTree(n => n.Key=="Receive")) return;
				foreach(MetaTextLine set in Scopes(h).Where(n => n.Key=="Set").ToList())
				{
					foreach(MetaTextLine e in set.Nodes.ToList())
					{
						if (e.KeyValue!="?event" || !H.IsLocalVariable(e.Key) || Writes(h).Count(w => w==e.Key)!=1) continue;
						set.RemoveNode(e);
						Rewrite(h, new Dictionary<string, string> { { e.Key, "?event" } });
					}
				}
			});
		}

		/// <summary>
		/// Removes Set sections left with no entries and no KeyValue.
		/// </summary>
		static void MinimizeSetSections(MetaTextLine handlers)
		{
			foreach(MetaTextLine n in Scopes(handlers))
				n.Nodes.RemoveAll(s => s.Key=="Set" && s.NodesCount==0 && s.KeyValue=="");
		}

		/// <summary>
		/// Drops Set entries and Store parameters that give a local which the handler never
		/// reads. A Set entry whose value holds a lambda is kept (a call may do something).
		/// </summary>
		static void RemoveUnusedLocalVariables(MetaTextLine handlers)
		{
			RunOnAllHandlers(handlers, h =>
			{
				HashSet<string> read=new HashSet<string>();
				Reads(h, "", read);
				foreach(MetaTextLine n in Scopes(h))
				{
					if (n.Key=="Set") n.Nodes.RemoveAll(e => H.IsLocalVariable(e.Key) && !read.Contains(e.Key) && !e.KeyValue.Contains("<") && e.NodesCount==0);
					if (n.Key=="Store") n.Nodes.RemoveAll(e => H.IsLocalVariable(e.KeyValue) && !read.Contains(e.KeyValue));
				}
			});
			MinimizeSetSections(handlers);
		}

		/// <summary>
		/// A handler whose own "Store : 1" makes its message the activator reads
		/// "?activator.Param" from the variable that Store copied Param into.
		/// </summary>
		static void SimplifyActivatorUsage(MetaTextLine cmd)
		{
			if (cmd.QueryNode("Store")?.KeyValue=="1") ReadStored(cmd, cmd, "?activator.", cmd.Nodes);
		}

		/// <summary>
		/// The same for each Verify section with its own "Store : 1": the section's Send and
		/// Raise, which run after that Store, read "?activator.Param" from the stored variable.
		/// </summary>
		static void SimplifyActivatorUsageInSendRaise(MetaTextLine cmd)
		{
			MetaTextLine verify=cmd.QueryNode("Verify");
			if (verify==null) return;
			foreach(MetaTextLine s in verify.Nodes)
				if (s.QueryNode("Store")?.KeyValue=="1") ReadStored(cmd, s, "?activator.", s.Nodes.Where(n => n.Key=="Send" || n.Key=="Raise"));
		}

		/// <summary>
		/// In an activator handler, whose message is ?event, the leading Set entries that read a
		/// parameter of it ("?x : ?event.Param") move into its Store ("Param : ?x"), which runs
		/// just before the Set; the generator reads both forms alike. A Set with a KeyValue (a
		/// load) is left as it is.
		/// </summary>
		static void ExpandStore(MetaTextLine cmd)
		{
			MetaTextLine set=cmd.QueryNode("Set");
			if (set==null || set.KeyValue!="") return;
			while(set.NodesCount>0)
			{
				MetaTextLine e=set.Nodes[0];
				if (!e.KeyValue.StartsWith("?event.") || !MetaText.IsVariable(e.KeyValue) || !MetaText.IsVariable(e.Key) || e.Key.Contains(".") || e.NodesCount>0) break;
				set.Nodes.RemoveAt(0);
				cmd.QueryOrCreateNode("Store").AddChildren(e.KeyValue.Substring(7), e.Key);
			}
			if (set.NodesCount==0) cmd.RemoveNode(set);
		}

		/// <summary>
		/// Renames the locals of one handler: each local, in the order first met, gets the name
		/// the renamer gives it, everywhere in the handler. The map (FVariables) starts empty for
		/// every handler, so the same name in two handlers is two variables; the renamers count
		/// on from FCounter, so handlers renamed one after another (a chain) get apart names.
		/// </summary>
		static void RefreshLocalVariableNames(MetaTextLine node, Func<string,string> renamer)
		{
			FVariables.Clear();
			foreach(MetaTextLine n in Tree(node))
				foreach(string name in Names(n.Key).Concat(Names(n.KeyValue)))
					if (H.IsLocalVariable(name)) renamer(name);
			RenameVariables(node);
		}

		/// <summary>
		/// Gives a local the next name "?"+MakeLocalVariableName(FCounter).
		/// </summary>
		static string UpdateVariable(string name)
		{
			string result;
			if (!FVariables.TryGetValue(name, out result))
				FVariables.Add(name, result="?"+MakeLocalVariableName((FCounter++).ToString()));
			return result;
		}

		/// <summary>
		/// Gives a local the next register, ++FCounter (above the globals' registers), and keeps
		/// FMaxUsedRegister the highest register used.
		/// </summary>
		static string IntroduceRegisters(string name)
		{
			string result;
			if (!FVariables.TryGetValue(name, out result))
			{
				FVariables.Add(name, result=FDistributor.GetRegister(++FCounter));
				FMaxUsedRegister=Math.Max(FMaxUsedRegister, FCounter);
			}
			return result;
		}

		/// <summary>
		/// Locals left without a register get the short names of UpdateVariable.
		/// </summary>
		static string MinimizeVariableNames(string name) { return UpdateVariable(name); }

		/// <summary>
		/// A generated local name (callers put "?" before it): "_" and the seed, kept apart from
		/// the names people write.
		/// </summary>
		static string MakeLocalVariableName(string seed) { return "_"+seed; }

		/// <summary>
		/// FVariables applied to a value (whole names, see Refactor.UpdateValue).
		/// </summary>
		static string Update(string value) { return Refactor.UpdateValue(value, FVariables); }

		/// <summary>
		/// Counts each use of a name of FGlobalVariables in the keys and values of the handler
		/// into FGlobalVariablesUsage; the timeout, which has "$%" of its own, is not counted.
		/// </summary>
		static void CountGlobalVariables(MetaTextLine l)
		{
			foreach(MetaTextLine n in Tree(l))
			{
				foreach(string name in Names(n.Key).Concat(Names(n.KeyValue)))
				{
					if (!FGlobalVariables.Contains(name) || name=="$StateTimeOut") continue;
					int count;
					FGlobalVariablesUsage.TryGetValue(name, out count);
					FGlobalVariablesUsage[name]=count+1;
				}
			}
		}

		/// <summary>
		/// Writes the globals of the handler in the registers FVariables maps them to (the
		/// timeout to "$%"); globals FVariables does not hold stay in memory.
		/// </summary>
		static void OptimizeGlobalVariables(MetaTextLine l) { RenameVariables(l); }

		/// <summary>
		/// The length of a register, "$%N.Length", is written "&lt;G:$%N&gt;".
		/// </summary>
		static void FixLengthOnRegister(MetaTextLine handlers)
		{
			foreach(MetaTextLine n in Tree(handlers))
			{
				n.Key=FRegisterLength.Replace(n.Key, "<G:$1>");
				n.KeyValue=FRegisterLength.Replace(n.KeyValue, "<G:$1>");
			}
		}
	}
}
