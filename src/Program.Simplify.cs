using System;
using System.Collections.Generic;
using Zalnovel.Model;
using Zalnovel.Refactoring;

namespace Zalnovel.Tools.HCL
{
	public partial class Program
	{
		static int FCounter;
		static Dictionary<string,string> FVariables=new Dictionary<string, string>();
		static Dictionary<string,string> FForms=new Dictionary<string, string>();
		static Dictionary<string,string> FActivatorRule=new Dictionary<string, string>();
		static Dictionary<string,int> FGlobalVariablesUsage=new Dictionary<string, int>();
		static int FUsedRegisters;
		static int FMaxUsedRegister;
		static int FMaxLocalVariableIndex;
		static bool FNeedRegisterForActivator;

		static void TryMinimizeSetSections(MetaTextLine handlers) { }
		static void RemoveRedundandCalculations(MetaTextLine handlers) { }
		static void UpdateStepNumbers(MetaTextLine handlers) { }
		static void CollapseSend(MetaTextLine handlers) { }
		static void MinimizeCalculations(MetaTextLine handlers) { }
		static void UpdateLambdas(MetaTextLine handlers) { }
		static void ExpandStoreSections(MetaTextLine handlers) { }
		static void OptimizeEventUsage(MetaTextLine handlers) { }
		static void RemoveEventVariable(MetaTextLine handlers) { }
		static void MinimizeSetSections(MetaTextLine handlers) { }
		static void RemoveUnusedLocalVariables(MetaTextLine handlers) { }
		static void SimplifyActivatorUsage(MetaTextLine cmd) { }
		static void SimplifyActivatorUsageInSendRaise(MetaTextLine cmd) { }
		static void ExpandStore(MetaTextLine cmd) { }

		static void RefreshLocalVariableNames(MetaTextLine node, Func<string,string> renamer) { }
		static string UpdateVariable(string name) { return name; }
		static string IntroduceRegisters(string name) { return name; }
		static string MinimizeVariableNames(string name) { return name; }
		static string MakeLocalVariableName(string seed) { return seed; }
		static string Update(string value) { return Refactor.UpdateValue(value, FVariables); }
		static void CountGlobalVariables(MetaTextLine l) { }
		static void OptimizeGlobalVariables(MetaTextLine l) { }
		static void FixLengthOnRegister(MetaTextLine handlers) { }
	}
}
