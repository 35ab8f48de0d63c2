using System;
using System.Collections.Generic;
using Zalnovel.Ai;
using Zalnovel.Model;

namespace Zalnovel.Tools.HCL
{
	public partial class Program
	{
		static Dictionary<string,MetaTextLine> FHandlers=new Dictionary<string, MetaTextLine>();
		static HashSet<string> FHandlersToDelete=new HashSet<string>();
		static HashSet<string> FVisited=new HashSet<string>();
		static RuleEngine FOptimizer=new RuleEngine();

		static string FindGoal(string root) { return null; }
		static void RewriteModuleUtx(string root, string obj, string goal) { }
		static MetaTextLine ValidateHandlersUsage(MetaTextLine stateMachine) { return stateMachine.QueryNode(FMachineName); }
		static int RunOptimization(MetaTextLine handlers, MetaTextLine main, MetaTextLine machine, bool bSmallOptimization) { return 0; }
		static int RunHNextOptimization(MetaTextLine handlers, MetaTextLine main, MetaTextLine machine) { return 0; }
		static bool CanRemoveReceiveSections(MetaTextLine h) { return false; }
		static int RemoveReceive(MetaTextLine h, MetaTextLine main, MetaTextLine machine) { return 0; }
		static void RewriteStateMachine(MetaTextLine machine) { }
		static bool CheckOptimizedVerify(MetaTextLine h, MetaTextLine verify, MetaTextLine machine) { return false; }
		static bool CheckOptimizedRaiseStore(MetaTextLine h) { return false; }
	}
}
