using System;
using System.Collections.Generic;
using Zalnovel.Ai;
using Zalnovel.Model;

namespace Zalnovel.Tools.HCL
{
	public partial class Program
	{
		static bool FChanged=true;
		static RuleEngine FTransformator=new RuleEngine();
		static HashSet<string> FGlobalVariables=new HashSet<string>();
		static MetaTextLine FHclMappings=new MetaTextLine(0, "Mappings", "");
		static MetaTextLine FHclTransforms=new MetaTextLine(-1, "", "");

		static void LoadGlobalVariables(string root) { }
		static void FixMultilineLambdaSelector(MetaTextLine handlers) { }
		static void ExpandTryExcept(string root, MetaTextLine handlers) { }
		static void LoadDsl(string root) { }
		static void ExpandDslTemplates(MetaTextLine handlers) { }
		static void FixParents(MetaTextLine node)
		{
			foreach(MetaTextLine n in node.Nodes)
			{
				n.Parent=node;
				FixParents(n);
			}
		}
		static void ExpandSetTo(MetaTextLine handlers) { }
		static void ExpandCall(string root, MetaTextLine handlers) { }
		static void ExpandAnswer(MetaTextLine handlers) { }
		static void ExpandOn(MetaTextLine handlers) { }
		static void ExpandAsync(MetaTextLine handlers) { }
		static void ExpandAwait(MetaTextLine handlers) { }
		static void UpdateStartSection(MetaTextLine handlers) { }
	}
}
