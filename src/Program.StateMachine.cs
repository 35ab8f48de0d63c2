using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Zalnovel.Ai;
using Zalnovel.Core;
using Zalnovel.Diagnostics;
using Zalnovel.Model;
using Zalnovel.Parsing;

namespace Zalnovel.Tools.HCL
{
	public partial class Program
	{
		static Dictionary<string,MetaTextLine> FHandlers=new Dictionary<string, MetaTextLine>();
		static HashSet<string> FHandlersToDelete=new HashSet<string>();
		static HashSet<string> FVisited=new HashSet<string>();

		/// <summary>
		/// Handler optimization rules, fired on each machine's handlers before their types are
		/// calculated. "Send to Self becomes Raise": every `Send : $Z` of the handler or of its
		/// Verify sections becomes a Raise (its messages join an existing Raise of the same node),
		/// so CalculateHandlerTypes sees bit 8 instead of 4.
		/// </summary>
		static RuleEngine FOptimizer=new RuleEngine()
			.Add("Send to Self becomes Raise", h => h.CheckOnTree(IsSelfSend), RaiseSelfSends);

		static bool IsSelfSend(MetaTextLine n)
		{
			return n.Key=="Send" && n.KeyValue==H.Registers.Self;
		}

		static void RaiseSelfSends(MetaTextLine l)
		{
			foreach(MetaTextLine send in l.Nodes.Where(IsSelfSend).ToList())
			{
				MetaTextLine raise=l.QueryNode("Raise");
				if (raise==null) { send.Key="Raise"; send.KeyValue=""; }
				else { raise.AddRange(send.Nodes); l.RemoveNode(send); }
			}
			l.InvokeOnNodes(RaiseSelfSends);
		}

		/// <summary>
		/// The goal of the compile is the module that holds the machine: the tree of the machine
		/// folder's module.utx (the same text Convert copied into obj), or null without one.
		/// </summary>
		static MetaTextLine FindGoal(string root)
		{
			return MetaTextParser.ParseFile(root+Path.DirectorySeparatorChar+"module.utx");
		}

		/// <summary>
		/// Writes the module into obj/module.utx with what this compile found for the machine:
		/// its node (named after the machine folder, created when missing, so Convert finds it
		/// again at its end) gets `Globals` listing each global bound to a register
		/// (`$Counter : $%0`, `$StateTimeOut : $%`). Nothing is written without a module.
		/// </summary>
		static void RewriteModuleUtx(string root, string obj, MetaTextLine goal)
		{
			if (goal==null) return;
			MetaTextLine globals=goal.QueryOrCreateNode(Path.GetFileName(root)).QueryOrCreateNode("Globals");
			globals.Clear();
			foreach(KeyValuePair<string,string> v in FVariables)
				if (v.Key.StartsWith("$")) globals.AddChildren(v.Key, v.Value);
			LongFile.WriteAllBytes(obj+Path.DirectorySeparatorChar+"module.utx", Encoding.GetEncoding(1251).GetBytes(goal.Serialize("").TrimStart()));
		}

		/// <summary>
		/// Returns the machine node (with Options and States) of the state machine file. A
		/// transition whose Handler is not among the handlers (FHandlers) ends the program with
		/// `[FATAL]` and exit code 1, since later passes (DetectHandlerAddress) expect every
		/// transition's handler to exist. Every handler that no transition names goes into
		/// FHandlersToDelete.
		/// </summary>
		static MetaTextLine ValidateHandlersUsage(MetaTextLine stateMachine)
		{
			MetaTextLine machine=stateMachine.QueryNode(FMachineName);
			HashSet<string> used=new HashSet<string>();
			foreach(MetaTextLine state in machine.QueryNode("States").Nodes)
				foreach(MetaTextLine transition in state.QueryNode("Transitions").Nodes)
				{
					MetaTextLine handler=transition.QueryNode("Handler");
					if (handler==null) continue;
					if (!FHandlers.ContainsKey(handler.KeyValue))
						Terminator.Instance.Terminate("Handler "+handler.KeyValue+" of transition "+state.Key+" / "+transition.Value+" does not exist");
					used.Add(handler.KeyValue);
				}
			FHandlersToDelete.UnionWith(FHandlers.Keys.Where(k => !used.Contains(k)));
			return machine;
		}

		/// <summary>
		/// Known global substitutions at the start of the handlers: a handler's own Set (without
		/// KeyValue) that gives a global or register (`$...`) a constant (number or string) runs
		/// before its Send and Raise, so those read the constant instead. Returns the number of
		/// values changed; a changed value names the global no more, so the loop ends. --small
		/// (the small optimization) substitutes nothing.
		/// </summary>
		static int RunOptimization(MetaTextLine handlers, MetaTextLine main, MetaTextLine machine, bool bSmallOptimization)
		{
			if (bSmallOptimization) return 0;
			int count=0;
			foreach(MetaTextLine h in main.Nodes)
			{
				MetaTextLine set=h.QueryNode("Set");
				if (set==null || set.KeyValue!="") continue;
				Dictionary<string,string> rules=new Dictionary<string, string>();
				foreach(MetaTextLine v in set.Nodes)
					if (v.Key.StartsWith("$") && (MetaText.IsString(v.KeyValue) || double.TryParse(v.KeyValue, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _)))
						rules[v.Key]=v.KeyValue;
					else rules.Remove(v.Key);
				if (rules.Count==0) continue;
				foreach(MetaTextLine action in h.Nodes.Where(n => n.Key=="Send" || n.Key=="Raise"))
					count+=Substitute(action, rules);
			}
			return count;
		}

		/// <summary>
		/// Applies the rules to the KeyValues of the tree; a SetTo target is written, not read,
		/// and stays.
		/// </summary>
		static int Substitute(MetaTextLine l, Dictionary<string,string> rules)
		{
			int count=0;
			string value=Refactoring.Refactor.UpdateValue(l.KeyValue, rules);
			if (l.Key!="SetTo" && value!=l.KeyValue) { l.KeyValue=value; count++; }
			foreach(MetaTextLine n in l.Nodes) count+=Substitute(n, rules);
			return count;
		}

		static readonly string[] FEmptyActions={ "Store", "Set", "Send", "Raise", "Receive", "Verify" };

		/// <summary>
		/// Removes the action nodes of handlers and of their Verify sections that make the
		/// generator emit nothing: Store, Set, Send, Raise, Receive or Verify without children and
		/// KeyValue (`Store : 1` saves the activator, `Set : x` loads x). Returns how many went.
		/// </summary>
		static int RunHNextOptimization(MetaTextLine handlers, MetaTextLine main, MetaTextLine machine)
		{
			int count=0;
			foreach(MetaTextLine h in main.Nodes)
			{
				List<MetaTextLine> owners=new List<MetaTextLine> { h };
				MetaTextLine verify=h.QueryNode("Verify");
				if (verify!=null) owners.AddRange(verify.Nodes);
				foreach(MetaTextLine o in owners)
					count+=o.Nodes.RemoveAll(n => n.NodesCount==0 && n.KeyValue=="" && FEmptyActions.Contains(n.Key));
			}
			return count;
		}

		/// <summary>
		/// True for a handler with a `Receive` section (children `Param : variable`, the
		/// parameters of the received message to keep).
		/// </summary>
		static bool CanRemoveReceiveSections(MetaTextLine h)
		{
			return h.QueryNode("Receive")!=null;
		}

		/// <summary>
		/// Clears the handler's receive buffer: the Receive section is removed and its
		/// `Param : variable` lines go into the handler's Store (created when missing), which the
		/// generator reads (GenerateStore copies each parameter of $00 into the variable).
		/// Returns 1.
		/// </summary>
		static int RemoveReceive(MetaTextLine h, MetaTextLine main, MetaTextLine machine)
		{
			MetaTextLine receive=h.QueryNode("Receive");
			h.QueryOrCreateNode("Store").AddRange(receive.Nodes);
			h.RemoveNode(receive);
			return 1;
		}

		/// <summary>
		/// Makes each transition follow the handler index: the Handler node of a transition gets
		/// a `Type` child with the type code of that handler in FHandlers (written by
		/// CalculateHandlerTypes), so the machine file shows what kind of handler each
		/// transition runs.
		/// </summary>
		static void RewriteStateMachine(MetaTextLine machine)
		{
			foreach(MetaTextLine state in machine.QueryNode("States").Nodes)
				foreach(MetaTextLine transition in state.QueryNode("Transitions").Nodes)
				{
					MetaTextLine handler=transition.QueryNode("Handler");
					if (handler!=null) handler.QueryOrCreateNode("Type").KeyValue=FHandlers[handler.KeyValue].KeyValue;
				}
		}

		/// <summary>
		/// A Verify-only handler has the optimized form when it isn't tied to `@` states
		/// (IsMonoliteHandler) and every section is a source filter (not `-`) whose conditions
		/// are plain values (no lambda, no SetTo) and whose actions are Store, Raise and a Send
		/// to one target, as CheckOptimizedSendStore allows them, without Set.
		/// </summary>
		static bool CheckOptimizedVerify(MetaTextLine h, MetaTextLine verify, MetaTextLine machine)
		{
			if (verify==null || !IsMonoliteHandler(h.Key, machine)) return false;
			foreach(MetaTextLine section in verify.Nodes)
			{
				MetaTextLine send=section.QueryNode("Send");
				if (section.KeyValue=="-" || section.QueryNode("Set")!=null || !CheckOptimizedSendStore(section) || (send!=null && send.KeyValue.Contains(","))) return false;
				if (section.Nodes.Any(a => !H.IsKeyword(a.Key) && a.CheckOnTree(c => c.Key=="SetTo" || MetaText.IsLambda(c.KeyValue)))) return false;
			}
			return true;
		}

		/// <summary>
		/// A Raise and Store handler has the optimized form when its Raise holds no Receive and
		/// its Store targets are plain, as CheckOptimizedSendStore checks them.
		/// </summary>
		static bool CheckOptimizedRaiseStore(MetaTextLine h)
		{
			return h.QueryNode("Raise").QueryNode("Receive")==null && CheckOptimizedSendStore(h);
		}
	}
}
