/*
 * Runs the compiler pipeline that turns a machine directory's handler tree (handlers.utx) into
 * processed handler files and, when assembly output is on, into HNext assembly, segment and index
 * files in the obj directory. Convert drives everything: it parses the tree, runs a fixed sequence
 * of expansion and transformation passes, assigns registers to global variables per machine node,
 * and then, only if a file named after the machine exists, optimizes handlers against that state
 * machine and renames locals to registers. Static fields carry state between these stages, so the
 * call order inside Convert matters. The helpers rewrite Switch nodes into Verify sections, fill
 * transition handler references, copy library files and compile the machine's CodeBase sources.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using Zalnovel.Core;
using Zalnovel.Platform;
using Zalnovel.Parsing;
using Zalnovel.Diagnostics;
using Zalnovel.Model;
using Zalnovel.Ai;

namespace Zalnovel.Tools.HCL
{
	public partial class Program
	{
		/// <summary>
		/// Applies f through InvokeOnNodes to every top-level handler group except the
		/// "&lt;root&gt;" node.
		/// </summary>
		static void RunOnAllHandlers(MetaTextLine handlers, Action<MetaTextLine> f)
		{
			foreach(MetaTextLine h in handlers.Nodes)
			{
				if (h.Key=="<root>") continue;
				h.InvokeOnNodes(f);
			}
		}

		/// <summary>
		/// Unlike the other overload, this one looks only at the direct children of each group. It
		/// logs every match and returns the sum of the transformator results, which callers use as
		/// a "something changed" count.
		/// </summary>
		static int RunOnAllHandlers(MetaTextLine handlers, string title, Func<MetaTextLine,bool> predicate, Func<MetaTextLine,int> transformator)
		{
			List<MetaTextLine> list=new List<MetaTextLine>();

			foreach(MetaTextLine h in handlers.Nodes)
			{
				if (h.Key=="<root>") continue;
				foreach(MetaTextLine l in h.Nodes)
				{
					if (!predicate(l)) continue;
					Console.WriteLine("[AI] "+title+" : "+l.Key);
					list.Add(l);
				}
			}

			// Matches are collected first, so the transformator runs only after the enumeration of
			// the node lists has finished and can change those lists.
			int t=0;
			foreach(MetaTextLine l in list)
			{
				t+=transformator(l);
			}
			return t;
		}

		/// <summary>
		/// Set once the meta-variable pass has run and read later when the transform and DFS index
		/// files are written.
		/// </summary>
		static string FMachineName;
		/// <summary>
		/// Created anew on each Convert call; a later step hands it to HNextGenerator and reads its
		/// register limits.
		/// </summary>
		static RegisterDistributor FDistributor;
		static bool FUseRegisters;
		static string FToolchainRoot;

		static void Convert(string root, string output, string obj, bool bSmallOptimization, bool bGenerateAsm)
		{
			// Every .utx file in root is copied into obj, overwriting any older copy. After an
			// IOException it waits one second and retries once; a second failure is not caught.
			foreach(string file in Directory.GetFiles(root, "*.utx"))
			{
				// копируем .utx файлы непосредственно после их генерации из .c
				try
				{
					LongFile.Copy(file, obj+Path.DirectorySeparatorChar+Path.GetFileName(file), true);
				}
				catch(System.IO.IOException e)
				{
					Console.WriteLine("[FATAL] "+e);
					Console.WriteLine("[HCL] Ожидаем 1 секунду и повторяем попытку");
					System.Threading.Thread.Sleep(1000);
					LongFile.Copy(file, obj+Path.DirectorySeparatorChar+Path.GetFileName(file), true);
				}
			}

			MetaTextLine handlers=MetaTextParser.ParseFile(root+Path.DirectorySeparatorChar+"handlers.utx");
			// A null parse result ends the conversion with no output written.
			if (handlers==null) return;

			// The machine name is the last path segment of root, so a root ending in "Pump" gives
			// "Pump"; references resolves to root/../../references.
			string machineName=Path.GetFileName(root);
			Console.WriteLine("[HCL] Machine "+machineName);
			HNextGenerator.Platform=new TargetPlatform();
			HNextGenerator.Platform.Detect(root, machineName);

			string references=root+Path.DirectorySeparatorChar+".."+Path.DirectorySeparatorChar+".."+Path.DirectorySeparatorChar+"references";

			// Settings come from the node named after the machine, or else from the second
			// top-level node. A value of "1" forces assembly generation even if the caller passed
			// false.
			MetaTextLine settings=handlers.QueryNode(machineName) ?? (handlers.NodesCount>1 ? handlers.Nodes[1] : null);
			if (settings!=null && settings.KeyValue=="1")
				bGenerateAsm=true;
			HNextGenerator hnext=new HNextGenerator();

			FDistributor=new RegisterDistributor(bGenerateAsm ? 1 : 0);
			if (bGenerateAsm)
			{
				// CodeBase sources are compiled before the messages file is loaded from obj, and
				// the .hasm files they produce are queued in FAsmFiles.
				CompileHNextCode(root, obj, machineName, references);
				string messages=obj+Path.DirectorySeparatorChar+"messages.hdef";
				hnext.LoadMessagesSegment(messages);
			}

			LoadGlobalVariables(root);
			FixMultilineLambdaSelector(handlers);

			ExpandTryExcept(root, handlers);
			LoadDsl(root);

			// The body runs only if FChanged is already set on entry. It repeats as long as one of
			// its passes sets FChanged again, so DSL templates and calls that expand into new
			// templates or calls keep being expanded until nothing more changes.
			while(FChanged)
			{
				FChanged=false;
				handlers.InvokeOnNodes(RemoveRaise);
				ExpandDslTemplates(handlers);
				FixParents(handlers);
				ExpandSetTo(handlers); // специально дополнительный вызов ExpandSetTo(), иначе SelectWithEnd в DSL может наделать много непотребства
				FixParents(handlers);
				ExpandCall(root, handlers);
				FixParents(handlers);
			}

			ExpandSetTo(handlers);
			FixParents(handlers);
			ProcessSwitches(handlers);
			FixParents(handlers);
			ExpandCall(root, handlers);
			FixParents(handlers);
			ExpandAnswer(handlers);
			
			Console.WriteLine("[AI] Применение правил трансформации");
			// Fire returns the number of rules that fired, which is only logged.
			int rc=FTransformator.Fire(handlers);
			Console.WriteLine("[AI] Сработало правил: {0}",rc);
			FixParents(handlers);

			FixParents(handlers);

			ProcessMetaVariables(handlers, machineName);
			FMachineName=machineName;

			// Обрабатываются интерполированные строки
			ProcessInterpolatedStrings(handlers);

			// Расширение 'on' методов обработки переменных, из которых будут использоваться только первые TypeCount шт
			FCounter=0;
			ExpandOn(handlers);
			FixParents(handlers);

			// Разворачиваем async и await в подпроцедуры
			ExpandAsync(handlers);
			FixParents(handlers);

			ExpandAwait(handlers);
			FixParents(handlers);

			// Обновляем секции Start
			UpdateStartSection(handlers); // теоретически этот вызов не нужен, т.к. на этот момент Start уже содержит правильные строки

			// Упрощается код и производятся другие оптимизации
			ExpandSetTo(handlers);
			FixParents(handlers);
			TryMinimizeSetSections(handlers);
			FixParents(handlers);
			RemoveRedundandCalculations(handlers);
			FixParents(handlers);
			UpdateStepNumbers(handlers);
			ExpandSetTo(handlers);
			CollapseSend(handlers);
			MinimizeCalculations(handlers);
			FixParents(handlers);

			UpdateLambdas(handlers);
			FixParents(handlers);
			ExpandStoreSections(handlers);
			FixParents(handlers);

			OptimizeEventUsage(handlers);
			RemoveEventVariable(handlers);
			FixParents(handlers);

			MinimizeSetSections(handlers);
			FixParents(handlers);

			RemoveUnusedLocalVariables(handlers);
			FixParents(handlers);

			EvaluateStaticLambdas(handlers);
			FixParents(handlers);

			FixLength(handlers);

			// Only commands whose value is "1" or empty get their Store sections expanded; all
			// commands get the activator simplifications.
			foreach(MetaTextLine h in handlers.Nodes)
			{
				if (h.Key=="<root>") continue;
				foreach(MetaTextLine cmd in h.Nodes)
				{
					// упрощение Store для метатекста, генератор сам адаптируется под него
					SimplifyActivatorUsage(cmd);
					SimplifyActivatorUsageInSendRaise(cmd);
					if (cmd.KeyValue=="1" || string.IsNullOrEmpty(cmd.KeyValue))
						ExpandStore(cmd);
				}
			}

			FixParents(handlers);

			MetaTextLine main=null;
			// main is reassigned on every iteration, so after the loop it holds the last non-root
			// machine node, and every later stage works on that node.
			foreach(MetaTextLine machineNode in handlers.Nodes)
			{
				if (machineNode.Key=="<root>") continue;

				FUseRegisters=false;
				main=machineNode;
				FVariables.Clear();
				// First pass: each state is indexed in FHandlers and marked "1". FVariables is
				// cleared only once before this loop, while FCounter restarts at zero for each
				// state.
				foreach(MetaTextLine state in machineNode.Nodes)
				{
					FHandlers.Add(state.Key, state);
					FCounter=0;
					RefreshLocalVariableNames(state, UpdateVariable);
					state.KeyValue="1";
				}

				// Second pass: the locals are renamed again, this time with FVariables cleared for
				// every state so that each state gets its own name table.
				foreach(MetaTextLine state in machineNode.Nodes)
				{
					FVariables.Clear();
					FCounter=0;
					RefreshLocalVariableNames(state, UpdateVariable);
				}

				FUseRegisters=true;
				FixParents(handlers);

				// Self and the timeout are dropped before counting, so they never compete for
				// distributor registers. The timeout is bound to "$%" further down.
				FGlobalVariables.Remove("Self");
				FGlobalVariables.Remove("<$StateTimeOut>");
				FGlobalVariablesUsage.Remove("<$StateTimeOut>");
				machineNode.InvokeOnNodes(CountGlobalVariables);
				FVariables.Clear();

				// сортировка глобальных переменных по использованию
				if (!bSmallOptimization)
				{
					// Usage is sorted in ascending order and the least used entries are dropped
					// until the list fits MaxAvailable. With counts a=3, b=9, c=1 and MaxAvailable
					// 2, c is dropped and a then b are assigned.
					List<KeyValuePair<string,int>> usage=FGlobalVariablesUsage.ToList();
					usage.Sort(delegate(KeyValuePair<string, int> firstPair, KeyValuePair<string, int> nextPair) {return firstPair.Value.CompareTo(nextPair.Value);});
					while(usage.Count>FDistributor.MaxAvailable) usage.RemoveAt(0);
					foreach(KeyValuePair<string,int> pair in usage)
					{
						FDistributor.Assign(pair.Key);
					}
					FDistributor.Export(FVariables);
				}
				else
				{
					// просто переносим распределение из предыдущего префикса, без увеличения размера стека
					FDistributor.Export(FVariables);
				}

				// Removing the keys first means the Add calls below never meet an entry that
				// already exists.
				FVariables.Remove("<$StateTimeOut>"); FVariables.Remove("$StateTimeOut");
				FVariables.Add("<$StateTimeOut>", "$%"); FVariables.Add("$StateTimeOut", "$%"); // таймаут привязывается к выделенному специально для него регистру

				// FUsedRegisters records the count for this machine, while FMaxUsedRegister keeps
				// the largest count seen across all machines.
				FUsedRegisters=FDistributor.MaxUsedRegister;
				FMaxUsedRegister=Math.Max(FMaxUsedRegister, FDistributor.MaxUsedRegister);
				// оптимизация глобальных переменных в регистры
				machineNode.InvokeOnNodes(OptimizeGlobalVariables);

				RewriteModuleUtx(root, obj, FindGoal(root));
			}

			if (bGenerateAsm)
			{
				Console.WriteLine("[HCL] Подготовка к генерации кода");
				RunOnAllHandlers(handlers, MarkActivators);
			}

			// The second phase runs only when root contains a .utx file named after the machine.
			// Without it, only the processed handlers and the DFS file are written.
			string stain=root+Path.DirectorySeparatorChar+machineName+".utx";
			if (File.Exists(stain))
			{
				// переразвертываем обработчики из STAIN автомата
				MetaTextLine stateMachine=MetaTextParser.ParseFile(stain);
				MetaTextLine machine=ValidateHandlersUsage(stateMachine);

				// отсекаем обработчики, которые были включены в Kernel и больше не используются
				main?.RemoveNodes(FHandlersToDelete);
				RemoveActivatorSourceId(handlers);

				FixParents(handlers);
				// RunOptimization is repeated until a pass reports zero changes, with a garbage
				// collection between passes.
				while (RunOptimization(handlers, main, machine, bSmallOptimization)>0) { GC.Collect(); }
				main?.RemoveNodes(FHandlersToDelete);

				// приступаем к генерации HNext специфического кода
				if (bGenerateAsm)
				{
					int optimizationRuns=0;
					// The outer loop ends only when a round removes no receive sections and its
					// first RunOptimization call reports no changes. The inner loops exhaust the
					// general and HNext optimizations on each round.
					do
					{
						// очистить приемные буфера зашитых обработчиков и выполнить подстановки
						optimizationRuns=RunOnAllHandlers(handlers, "Подготовка к преобразованию в байт-код", CanRemoveReceiveSections, (MetaTextLine h)=>RemoveReceive(h, main, machine));
						// 17.11.2017 оптимизация, которая выполняет известные глобальные подстановки в начале зашитых обработчиков
						optimizationRuns+=RunOptimization(handlers, main, machine, bSmallOptimization);
						FixParents(machine);
						while (RunOptimization(handlers, main, machine, bSmallOptimization)>0) { GC.Collect(); }
						while (RunHNextOptimization(handlers, main, machine)>0) { GC.Collect(); }
					} 
					while(optimizationRuns>0);

					main?.RemoveNodes(FHandlersToDelete);
				}

				// Rules are fired on each handler group's direct children, and the handler types
				// are then computed against the state machine.
				foreach(MetaTextLine h in handlers.Nodes)
				{
					if (h.Key=="<root>") continue;
					Console.WriteLine("[AI] Оптимизация обработчиков");
					rc=FOptimizer.Fire(h.Nodes);
					Console.WriteLine("[AI] Сработало правил: {0}",rc);

					CalculateHandlerTypes(h, machine, bGenerateAsm);
				}

				FixParents(machine);

				// обновляем индекс, поскольку FOptimizer все меняет
				MakeHandlersIndex(main);

				RewriteStateMachine(machine);

				// меняем имена локальных переменных
				if (main!=null)
				{
					FUseRegisters=true;
					FMaxLocalVariableIndex=FDistributor.MaxAvailable;
					FVariables.Clear();
					// Register numbering starts at r, which is FUsedRegisters-1 of the last
					// machine processed. Each monolithic activator handler restarts from r with an
					// empty name table, so these handlers reuse the same registers.
					FCounter=FUsedRegisters-1;
					int r=FCounter;
					foreach(MetaTextLine m in main.Nodes)
					{
						// регистр ресивера
						if (IsActivatorCode(m.KeyValue) && IsMonoliteHandler(m.Key, machine))
						{
							FVariables.Clear();
							FCounter=r;
							RefreshLocalVariableNames(m, IntroduceRegisters);
						}
						// регистр терминальных обработчиков
						else if (IsTerminalHandler(m.Key, machine))
						{
							UpdateLocalVariableNamesInTerminalHandler(m);
						}
					}

					FCounter=r;
					FVariables.Clear();
					FixParents(machine);
					FixParents(handlers);

					// генерация переменных по правилу sidX
					List<HashSet<string>> chains=ConstructHandlerChains(main, machine);

					// All handlers in one chain share a single name table and counter that start
					// at r, so a variable keeps one register across the chain. Monolithic
					// activators were already renamed above and are skipped here.
					foreach(HashSet<string> chain in chains)
					{
						FCounter=r;
						FVariables.Clear();
						foreach(string x in chain)
						{
							MetaTextLine h=main.QueryNode(x);
							if (h!=null)
							{
								if (!IsActivatorCode(h.KeyValue) || ! IsMonoliteHandler(h.Key, machine))
								{
									RefreshLocalVariableNames(h, IntroduceRegisters);
								}
							}
							else
								Console.WriteLine("[FATAL] Handler corruption "+x);
						}
					}

					// Without assembly output the names are only shortened, with numbering that
					// starts from 0.
					if (!bGenerateAsm)
					{
						FCounter=0;
						foreach(MetaTextLine m in main.Nodes)
						{
							RefreshLocalVariableNames(m, MinimizeVariableNames);
						}
					}

					main.InvokeOnNodes(OptimizeForms);
				}
				FixLengthOnRegister(handlers);

				FixParents(machine);

				MakeHandlersIndex(main);
				RewriteStateMachine(machine);

				if (bGenerateAsm)
				{
					// Оптимизация для терминальных обработчиков
					RunOnAllHandlers(handlers, BuildUnifiedStore);
					// If a register is still free, one more is allocated and "$Z" is renamed to
					// it. For example, with FMaxUsedRegister 5 and MaxAvailable 8, "$Z" gets
					// register 6.
					if (FMaxUsedRegister<FDistributor.MaxAvailable)
					{
						FVariables.Clear();
						FMaxUsedRegister++;
						FVariables.Add("$Z", FDistributor.GetRegister(FMaxUsedRegister));
						RunOnAllHandlers(handlers, RenameVariables);
					}

					// макросы для определения и распаковки ссылки на конструктор
					string buffer="function HlrUnitLoad\n  pop\t#"+FMaxUsedRegister.ToString("D2")+"\n  end\n";

					// Self uses the top used register and Activator the next one; with
					// FMaxUsedRegister 6 these are "#06" and "#07". That extra register is counted
					// only if FNeedRegisterForActivator is set.
					HNextGenerator.Self="#"+FMaxUsedRegister.ToString("D2");
					HNextGenerator.Activator="#"+(FMaxUsedRegister+1).ToString("D2");
					HNextGenerator.Distributor=FDistributor;
					if (FNeedRegisterForActivator) FMaxUsedRegister++;

					// собрать в единое целое код HNext
					Dictionary<string,string> cache=new Dictionary<string, string>();
					Dictionary<string,string> prefix=new Dictionary<string, string>();

					// Handlers whose generated code is identical are emitted once. If A and B
					// produce the same code, only "function A" is written and prefix maps B to A.
					foreach(MetaTextLine m in main.Nodes)
					{
						string code=hnext.ConvertHandler(m);

						string found;
						if (cache.TryGetValue(code, out found))
						{
							prefix.Add(m.Key, found);
							continue;
						}

						string header="function "+m.Key+"\n";
						buffer+=header+code;
						cache.Add(code, m.Key);
					}
					cache.Clear();

					File.WriteAllText(obj+Path.DirectorySeparatorChar+"handlers.hasm", buffer);
					File.WriteAllText(obj+Path.DirectorySeparatorChar+"messages.hdef", hnext.GetMessagesSegment(), Encoding.GetEncoding(1251));
					GenerateMessagesSegment(obj+Path.DirectorySeparatorChar+"messages.hdef", obj+Path.DirectorySeparatorChar+"messages.segment");

					// handlers.hasm goes first in the list and system.def, if present, goes last.
					// The list is cleared afterwards, so the older block further down finds files
					// only when this phase did not run.
					FAsmFiles.Insert(0, obj+Path.DirectorySeparatorChar+"handlers.hasm");

					// -- сериализация специфического состояния HNext
					LongFile.WriteAllBytes(obj+Path.DirectorySeparatorChar+"handlers.htx", Encoding.GetEncoding(1251).GetBytes(handlers.Serialize("").TrimStart()));

					string systemRef=references+Path.DirectorySeparatorChar+"system.def";
					if (File.Exists(systemRef)) FAsmFiles.Add(systemRef);
					GenerateCodeSegment(FAsmFiles, obj+Path.DirectorySeparatorChar);
					FAsmFiles.Clear();

					if (HNextGenerator.HasTransformIndex())
					{
						LongFile.WriteAllText(obj+Path.DirectorySeparatorChar+"transform.index.utx", HNextGenerator.GetTransformIndex(FMachineName), Encoding.GetEncoding(1251));
					}

					if (HNextGenerator.HasDfsIndex())
					{
						LongFile.WriteAllText(obj+Path.DirectorySeparatorChar+"dfs.index.htx", HNextGenerator.GetDfsIndex(FMachineName), Encoding.GetEncoding(1251));
					}

					// получить карту перемещения кода
					MetaTextLine specificCode=MetaTextParser.ParseFile(obj+Path.DirectorySeparatorChar+"code.def", Terminator.Instance);
					// Each handler looks up the code.def entry of the function that actually holds
					// its code (its own, or the first duplicate's) and is replaced by that entry's
					// value.
					foreach(MetaTextLine h in main.Nodes)
					{
						string source;
						prefix.TryGetValue(h.Key, out source);
						source=source ?? h.Key;
						MetaTextLine n=specificCode.QueryNode(source);
						if (n!=null)
						{
							h.Nodes.Clear();
							h.KeyValue=n.KeyValue;
						}
					}

					MetaTextLine options=machine.QueryNode("Options");
					options.KeyValue="1";
					// The register count written is one more than the highest register index; with
					// FMaxUsedRegister 7, Registers becomes 8.
					options.AddChildren("Registers", FMaxUsedRegister+1);

					// The transition handler references are resolved only after the loop above has
					// put the code.def values into main's handlers.
					SetHandlerAddresses(machine.QueryNode("States"), main);
				}

				string temp=stateMachine.Serialize("").TrimStart();
				LongFile.WriteAllBytes(obj+Path.DirectorySeparatorChar+machineName+".utx", Encoding.GetEncoding(1251).GetBytes(temp));
			}

			string htx=handlers.Serialize("").TrimStart();

			// With assembly output the tree goes to handlers.idx and the copy of handlers.utx made
			// at the start is removed. Otherwise that copy is overwritten with the processed tree.
			if (bGenerateAsm)
			{
				LongFile.WriteAllBytes(obj+Path.DirectorySeparatorChar+"handlers.idx", Encoding.GetEncoding(1251).GetBytes(htx));
				LongFile.Delete(obj+Path.DirectorySeparatorChar+"handlers.utx");
			}
			else
				LongFile.WriteAllBytes(obj+Path.DirectorySeparatorChar+"handlers.utx", Encoding.GetEncoding(1251).GetBytes(htx));

			// The header line binds the serialized transforms to Kernel/DFS under this machine's
			// name.
			if (FHclMappings.NodesCount>0)
			{
				htx="<root>: Kernel/DFS/"+machineName+Environment.NewLine+FHclTransforms.Serialize("").TrimStart();
				LongFile.WriteAllBytes(obj+Path.DirectorySeparatorChar+"hcl.dfs.utx", Encoding.GetEncoding(1251).GetBytes(htx));
			}

			// рудименты HS8XX
			if (bGenerateAsm)
			{
				// FAsmFiles is non-empty here only if the state-machine phase did not run and
				// CodeBase sources queued .hasm files.
				if (FAsmFiles.Count>0)
				{
					GenerateCodeSegment(FAsmFiles, obj+Path.DirectorySeparatorChar);

					if (File.Exists(obj+Path.DirectorySeparatorChar+"code.def"))
					{
						LongFile.Copy(obj+Path.DirectorySeparatorChar+"code.def", root+Path.DirectorySeparatorChar+".."+Path.DirectorySeparatorChar+".."+Path.DirectorySeparatorChar+"include"+Path.DirectorySeparatorChar+"system.def", true);
					}
				}

				MetaTextLine module=MetaTextParser.ParseFile(obj+Path.DirectorySeparatorChar+"module.utx", Terminator.Instance);
				MetaTextLine node=module.QueryNode(machineName);
				if (node!=null)
				{
					// Segment entries are added only for non-empty segment files, and CodeBase is
					// removed from the machine node before module.utx is written back.
					MetaTextLine segments=node.AddChildren("Segments", "");
					string c=LoadSegment(obj+Path.DirectorySeparatorChar+"code.segment");
					string d=LoadSegment(obj+Path.DirectorySeparatorChar+"data.segment");
					string m=LoadSegment(obj+Path.DirectorySeparatorChar+"messages.segment");
					if (!string.IsNullOrEmpty(c)) segments.AddChildren("Code", c);
					if (!string.IsNullOrEmpty(d)) segments.AddChildren("Data", d);
					if (!string.IsNullOrEmpty(m)) segments.AddChildren("Messages", m);
					node.RemoveNode("CodeBase");
				}

				string data=module.Serialize("").TrimStart();
				File.WriteAllBytes(obj+Path.DirectorySeparatorChar+"module.utx", Encoding.GetEncoding(1251).GetBytes(data));

				// копируем файлы HSystem
				CopyLibraryFiles(references, root+Path.DirectorySeparatorChar+".."+Path.DirectorySeparatorChar+".."+Path.DirectorySeparatorChar+"include");
			}
		}

		/// <summary>
		/// Only the Handler entries of each state's Transitions are rewritten; states without
		/// Transitions, and transitions without a Handler, are left as they are.
		/// </summary>
		static void SetHandlerAddresses(MetaTextLine states, MetaTextLine main)
		{
			// слепок таблицы переходов для лучшего контроля
			foreach(MetaTextLine state in states.Nodes)
			{
				MetaTextLine transitions=state.QueryNode("Transitions");
				if (transitions!=null)
				{
					foreach(MetaTextLine transition in transitions.Nodes)
					{
						MetaTextLine handler=transition.QueryNode("Handler");
						if (handler!=null)
						{
							// обработчик остался на месте, проставляем на него ссылку
							handler.KeyValue=DetectHandlerAddress(main, handler.KeyValue);
						}
					}
				}
			}
		}

		/// <summary>
		/// The handler key is expected to be among main's direct children, and the value returned
		/// is that node's KeyValue.
		/// </summary>
		static string DetectHandlerAddress(MetaTextLine main, string handler)
		{
			return main.QueryNode(handler).KeyValue;
		}

		private static void MakeHandlersIndex(MetaTextLine main)
		{
			// The index is rebuilt from scratch from main's direct children, keyed by handler key.
			FHandlers.Clear();
			foreach(MetaTextLine h in main.Nodes)
			{
				FHandlers.Add(h.Key, h);
			}
		}

		/// <summary>
		/// Runs recursively over the whole tree. A node with a Switch child gets one Verify section
		/// per case, and each section carries its own copy of the node's actions.
		/// </summary>
		private static void ProcessSwitches(MetaTextLine l)
		{
			MetaTextLine switchNode=l.QueryNode("Switch");
			if (switchNode!=null)
			{
				// When the Switch value is not already a variable, a new local named "?" plus a
				// generated name holds it, and a hidden Set entry assigns the value to it.
				string name="?"+MakeLocalVariableName(FCounter.ToString());
				FCounter++;

				if (MetaText.IsVariable(switchNode.KeyValue))
				{
					name=switchNode.KeyValue;
					Console.WriteLine("Using "+name);
				}
				else
				{
					// создается скрытый Set
					MetaTextLine set=l.QueryOrCreateNode("Set");
					set.AddChildren(name, switchNode.KeyValue);
				}

				MetaTextLine verify=l.QueryOrCreateNode("Verify");

				int counter=0;
				foreach(MetaTextLine c in switchNode.Nodes)
				{
					if (c.Key!="Default")
					{
						// Case sections are keyed by a zero-padded counter that also advances on
						// Default. Cases A, Default and B give "00", "Default" and "02". Each
						// section tests the selector against the case key.
						MetaTextLine section=verify.AddChildren(counter.ToString().PadLeft(2,'0'), "-");
						section.AddChildren(name, c.Key);
						foreach(MetaTextLine h in c.Nodes) section.AddChildren(h.Clone());
						CloneActionBlock(section, l);
					}
					else
					{
						MetaTextLine section=c.Clone();
						verify.AddChildren(section);
						CloneActionBlock(section, l);
					}

					counter++;
				}

				// The node's own actions and its Switch are removed, because every branch now
				// holds copies of them.
				l.RemoveNode("Send");
				l.RemoveNode("Raise");
				l.RemoveNode("Answer");
				l.RemoveNode("Invoke");
				l.RemoveNode(switchNode);
			}

			// The recursion runs after the rewrite, so a Switch nested in a case body is handled
			// inside its new Verify section.
			foreach(MetaTextLine h in l.Nodes) ProcessSwitches(h);
		}

		/// <summary>
		/// Appends clones in the order Send, Raise, Answer, Invoke. Cloning keeps the section
		/// independent of l's own nodes, which the caller removes next.
		/// </summary>
		private static void CloneActionBlock(MetaTextLine section, MetaTextLine l)
		{
			MetaTextLine action=l.QueryNode("Send");
			if (action!=null)
			{
				section.AddChildren(action.Clone());
			}

			action=l.QueryNode("Raise");
			if (action!=null)
			{
				section.AddChildren(action.Clone());
			}

			action=l.QueryNode("Answer");
			if (action!=null)
			{
				section.AddChildren(action.Clone());
			}

			action=l.QueryNode("Invoke");
			if (action!=null)
			{
				section.AddChildren(action.Clone());
			}


		}

		/// <summary>
		/// On an IOException the copy is tried once more after one second, again with overwrite.
		/// </summary>
		static void CopyLibraryFiles(string root, string target)
		{
			// Copies the .hlib files, then the .href files, from root into target, overwriting
			// existing copies.
			foreach(string file in Directory.GetFiles(root, "*.hlib"))
			{
				try
				{
					LongFile.Copy(file, target+Path.DirectorySeparatorChar+Path.GetFileName(file), true);
				}
				catch(System.IO.IOException e)
				{
					Console.WriteLine("[FATAL] "+e);
					Console.WriteLine("[HCL] Ожидаем 1 секунду и повторяем попытку");
					System.Threading.Thread.Sleep(1000);
					LongFile.Copy(file, target+Path.DirectorySeparatorChar+Path.GetFileName(file), true);
				}
			}

			// копируем обновленные файлы процессора символьного кода
			foreach(string file in Directory.GetFiles(root, "*.href"))
			{
				try
				{
					LongFile.Copy(file, target+Path.DirectorySeparatorChar+Path.GetFileName(file), true);
				}
				catch(System.IO.IOException e)
				{
					Console.WriteLine("[FATAL] "+e);
					Console.WriteLine("[HCL] Ожидаем 1 секунду и повторяем попытку");
					System.Threading.Thread.Sleep(1000);
					LongFile.Copy(file, target+Path.DirectorySeparatorChar+Path.GetFileName(file), true);
				}
			}
		}

		static void CompileHNextCode(string root, string obj, string machineName, string references)
		{
			// Nothing is compiled when module.utx lacks a node for the machine or that node has no
			// CodeBase.
			MetaTextLine module=MetaTextParser.ParseFile(obj+Path.DirectorySeparatorChar+"module.utx", Terminator.Instance);
			MetaTextLine machine=module.QueryNode(machineName);
			MetaTextLine codebase=machine?.QueryNode("CodeBase");

			if (codebase!=null)
			{
				foreach(MetaTextLine file in codebase.Nodes)
				{
					Console.WriteLine("Компиляция: "+file.Key);
					// Each source becomes obj/name.object and then obj/name.hasm, so "pump.c"
					// gives "pump.object" and "pump.hasm". The .hasm file is queued for code
					// segment generation.
					string objName=Path.GetFileNameWithoutExtension(file.Key);
					string o=obj+Path.DirectorySeparatorChar+objName+".object";
					Compile(root+Path.DirectorySeparatorChar+file.Key, o, references);
					string h=obj+Path.DirectorySeparatorChar+objName+".hasm";
					Generate(o, GetLibraries(obj, root), h);
					FAsmFiles.Add(h);
				}
			}
		}

		/// <summary>
		/// Returns the libraries found in s followed by those in root/../../references.
		/// </summary>
		private static IList<string> GetLibraries(string s, string root)
		{
			// кладутся в lib результирующей сборки
			List<string> list=GetLibraries(s);

			// кладутся только как библиотеки текущей машины состояний
			string references=root+Path.DirectorySeparatorChar+".."+Path.DirectorySeparatorChar+".."+Path.DirectorySeparatorChar+"references";
			list.AddRange(GetLibraries(references));

			return list;
		}
	}
}
