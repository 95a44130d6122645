/*
 * Registers the add-in's commands: some open modeless multi-file panels, the AIBT_RUN_ and
 * AIBT_SCAN_ commands hand off to static ExecutePending methods on the dialogs, and one finds,
 * loads and opens an external xref-binding assembly through reflection. The single-document path
 * collects block references whose block name starts with "AI图框-" from model space and all layouts,
 * or only the current space, and turns each into a PrintItem with window corners. It then loops a
 * modal selection dialog that plots under a document lock and reopens with the updated items.
 * Before any binder load, its folder is registered with an AssemblyResolve handler that is
 * installed once and shared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace AutoCadAgentPlugin
{
	public partial class BatchPrintCommands
	{
		// ── 多文件批量打印 ─────────────────────────────────────────────────────

		[CommandMethod("AIBT_MULTI_FILE_PRINT", CommandFlags.Modal)]
		public void MultiFilePrint()
		{
			// ShowModelessWindow returns as soon as the window is shown, so this catch covers only
			// building and showing the dialog, not work done later in the panel.
			try
			{
				Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModelessWindow(
					new MultiFilePrintDialog());
			}
			catch (System.Exception ex)
			{
				Echo("[AI 批量打印] 多文件打印失败: " + ex.Message);
			}
		}

		[CommandMethod("AIBT_MULTI_FILE_OPEN", CommandFlags.Modal)]
		public void MultiFileOpen()
		{
			try
			{
				Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModelessWindow(
					new MultiFileOpenDialog());
			}
			catch (System.Exception ex)
			{
				Echo("[AI 批量打印] 多文件打开失败: " + ex.Message);
			}
		}

		[CommandMethod("AIBT_MULTI_XREF_BIND", CommandFlags.Modal)]
		public void MultiXrefBind()
		{
			try
			{
				// The panel is tried only once an assembly with the binder's name is in the
				// AppDomain; echoError makes a missing or unloadable file visible to the user.
				if (EnsureExternalXrefBindLoaded(echoError: true))
				{
					if (!TryShowExternalXrefBindPanel())
					{
						// Reached when reflection finds no usable panel method or it threw; the
						// command string is queued instead, and the trailing space submits it.
						// With no active document, nothing is sent.
						var doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
						doc?.SendStringToExecute("XREFBINDSAVES ", true, false, false);
					}
				}
			}
			catch (System.Exception ex)
			{
				Echo("[AI 批量打印] 批量参照绑定失败: " + ex.Message);
			}
		}

		/// <summary>
		/// Returns true once an assembly named after ExternalXrefBindDllName is in the AppDomain.
		/// The steps run in this order: locate the file, register its folder for dependency
		/// resolution, return early if already loaded, then try the host's DynamicLinker. If that
		/// throws, or returns without the assembly appearing, Assembly.LoadFrom is tried as a
		/// fallback.
		/// </summary>
		internal static bool EnsureExternalXrefBindLoaded(bool echoError)
		{
			string dllPath = FindExternalXrefBindDllPath();
			// Registration happens even when the assembly is already loaded, so its later
			// dependency loads still resolve from the binder's folder.
			RegisterExternalXrefBindResolveDirectory(Path.GetDirectoryName(dllPath) ?? string.Empty);
			if (IsXrefBinderAssemblyLoaded())
			{
				return true;
			}

			// When no candidate exists, FindExternalXrefBindDllPath still returns a path, so this
			// is where the not-found case is reported, naming that path.
			if (!File.Exists(dllPath))
			{
				if (echoError)
				{
					Echo("[AI 批量打印] 未找到外部参照绑定插件: " + dllPath);
				}
				return false;
			}

			try
			{
				if (!Autodesk.AutoCAD.Runtime.SystemObjects.DynamicLinker.IsModuleLoaded(dllPath))
				{
					Autodesk.AutoCAD.Runtime.SystemObjects.DynamicLinker.LoadModule(dllPath, promptOnError: false, createCommand: false);
				}
				if (IsXrefBinderAssemblyLoaded())
				{
					return true;
				}
			}
			catch (System.Exception dynamicEx)
			{
				// The exception may come after the assembly has already entered the AppDomain, so
				// the check is repeated before falling back.
				if (IsXrefBinderAssemblyLoaded())
				{
					return true;
				}
				string fallbackFailure;
				if (TryLoadExternalXrefBindAssembly(dllPath, out fallbackFailure))
				{
					return true;
				}
				if (echoError)
				{
					Echo("[AI 批量打印] 加载外部参照绑定插件失败: " + dynamicEx.Message + "；备用加载失败: " + fallbackFailure);
				}
				return false;
			}

			// Reached when LoadModule did not throw but no assembly with the binder's name is
			// present yet.
			string loadFailure;
			if (TryLoadExternalXrefBindAssembly(dllPath, out loadFailure))
			{
				return true;
			}

			if (echoError)
			{
				Echo("[AI 批量打印] 外部参照绑定插件已加载但无法确认程序集: " + loadFailure);
			}
			return false;
		}

		/// <summary>
		/// Returns the first existing candidate in priority order. Runtime1.01 folders expect the
		/// DLL directly inside them, while plugin-relative and "CAD批量打印插件" folders expect it inside
		/// ExternalXrefBindFolderName. Example: with the plugin in X:\A\B\bin, the plugin-relative
		/// candidates come from X:\A, then X:\A\B\bin, then X:\A\B.
		/// </summary>
		private static string FindExternalXrefBindDllPath()
		{
			string pluginDir = Path.GetDirectoryName(typeof(BatchPrintCommands).Assembly.Location) ?? string.Empty;
			var candidates = new List<string>();
			void AddCandidate(string directory)
			{
				if (string.IsNullOrWhiteSpace(directory)) return;
				candidates.Add(Path.Combine(directory, ExternalXrefBindFolderName, ExternalXrefBindDllName));
			}

			void AddRuntimeCandidate(string directory)
			{
				if (string.IsNullOrWhiteSpace(directory)) return;
				candidates.Add(Path.Combine(directory, ExternalXrefBindDllName));
			}

			AddRuntimeCandidate(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Runtime1.01"));
			AddRuntimeCandidate(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Runtime1.01"));
			// The ready fixed drive that holds Program Files adds two Runtime1.01 locations under
			// its Program Files folders; a drive that throws is skipped so the rest of the scan
			// continues.
			string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
			string programFilesRoot = string.IsNullOrEmpty(programFiles) ? string.Empty : Path.GetPathRoot(programFiles);
			foreach (var drive in System.IO.DriveInfo.GetDrives())
			{
				try
				{
					if (!drive.IsReady || drive.DriveType != System.IO.DriveType.Fixed) continue;
					string root = drive.RootDirectory.FullName;
					if (!string.Equals(root, programFilesRoot, StringComparison.OrdinalIgnoreCase)) continue;
					AddRuntimeCandidate(Path.Combine(root, "Program Files", "Runtime1.01"));
					AddRuntimeCandidate(Path.Combine(root, "Program Files (x86)", "Runtime1.01"));
				}
				catch
				{
				}
			}

			AddCandidate(Path.GetFullPath(Path.Combine(pluginDir, "..", "..")));
			AddCandidate(pluginDir);
			AddCandidate(Path.GetFullPath(Path.Combine(pluginDir, "..")));
			AddCandidate(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "CAD批量打印插件"));
			AddCandidate(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "CAD批量打印插件"));

			// Case-insensitive Distinct drops repeats, such as Program Files reached both through
			// the special folder and through the drive root, and keeps the first occurrence so the
			// priority order holds.
			foreach (string candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
			{
				if (File.Exists(candidate))
				{
					return candidate;
				}
			}
			// When no file exists, the highest-priority candidate is returned so the caller can
			// report it.
			return candidates.FirstOrDefault() ?? Path.Combine(pluginDir, ExternalXrefBindFolderName, ExternalXrefBindDllName);
		}

		/// <summary>
		/// Adds the folder to the shared ExternalXrefBindResolveDirectories collection.
		/// _externalXrefBindResolverInstalled guards the handler so it is attached only once, and
		/// repeated calls only add folders.
		/// </summary>
		private static void RegisterExternalXrefBindResolveDirectory(string directory)
		{
			if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory)) return;
			ExternalXrefBindResolveDirectories.Add(directory);
			if (_externalXrefBindResolverInstalled) return;
			AppDomain.CurrentDomain.AssemblyResolve += ResolveExternalXrefBindAssembly;
			_externalXrefBindResolverInstalled = true;
		}

		/// <summary>
		/// Handles failed loads for any assembly by looking for "&lt;simple name&gt;.dll" in each
		/// registered folder, for example "Foo, Culture=neutral" becomes Foo.dll. Returning null
		/// leaves the load to other handlers or lets it fail normally.
		/// </summary>
		private static Assembly? ResolveExternalXrefBindAssembly(object? sender, ResolveEventArgs args)
		{
			try
			{
				string assemblyName = new AssemblyName(args.Name).Name + ".dll";
				// ToArray iterates over a copy, so a folder registered during the loop cannot
				// break the enumeration.
				foreach (string directory in ExternalXrefBindResolveDirectories.ToArray())
				{
					string candidate = Path.Combine(directory, assemblyName);
					if (File.Exists(candidate))
					{
						return Assembly.LoadFrom(candidate);
					}
				}
			}
			catch
			{
			}
			return null;
		}

		/// <summary>
		/// Loading alone is not enough: a file whose assembly name differs from the expected one
		/// would load but still yield false with a message.
		/// </summary>
		private static bool TryLoadExternalXrefBindAssembly(string dllPath, out string message)
		{
			message = string.Empty;
			try
			{
				Assembly.LoadFrom(dllPath);
				if (IsXrefBinderAssemblyLoaded())
				{
					return true;
				}

				message = "程序集已读取但未出现在当前 AppDomain。";
				return false;
			}
			catch (System.Exception ex)
			{
				message = ex.Message;
				return false;
			}
		}

		/// <summary>
		/// Matches simple assembly names case-insensitively against ExternalXrefBindDllName without
		/// its extension; an assembly whose GetName throws is skipped.
		/// </summary>
		private static bool IsXrefBinderAssemblyLoaded()
		{
			string assemblyName = Path.GetFileNameWithoutExtension(ExternalXrefBindDllName);
			foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
			{
				try
				{
					if (string.Equals(assembly.GetName().Name, assemblyName, StringComparison.OrdinalIgnoreCase))
					{
						return true;
					}
				}
				catch
				{
				}
			}
			return false;
		}

		/// <summary>
		/// Creates CadXrefBinder.XrefBindSaveCommand with its parameterless constructor and calls
		/// ShowXrefBindSavesPanel with no arguments. A matching assembly without that type or
		/// method is skipped. An exception from creating or invoking is echoed with the inner
		/// message first, because Invoke wraps the target's exception, and returns false so the
		/// caller falls back.
		/// </summary>
		private static bool TryShowExternalXrefBindPanel()
		{
			foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
			{
				try
				{
					if (!string.Equals(assembly.GetName().Name, Path.GetFileNameWithoutExtension(ExternalXrefBindDllName), StringComparison.OrdinalIgnoreCase))
					{
						continue;
					}
					Type? commandType = assembly.GetType("CadXrefBinder.XrefBindSaveCommand", throwOnError: false);
					MethodInfo? panelMethod = commandType?.GetMethod("ShowXrefBindSavesPanel");
					if (commandType == null || panelMethod == null)
					{
						continue;
					}
					object? command = Activator.CreateInstance(commandType);
					panelMethod.Invoke(command, null);
					return true;
				}
				catch (System.Exception ex)
				{
					Echo("[AI 批量打印] 直接打开参照绑定面板失败: " + (ex.InnerException?.Message ?? ex.Message));
					return false;
				}
			}
			return false;
		}

		/// <summary>
		/// Makes doc the active document for the duration of the call, because OpenBatchPrintDialog
		/// reads MdiActiveDocument; the finally block restores the previous one even if the dialog
		/// throws. Switching failures are ignored, so the dialog may then run on whichever document
		/// stayed active.
		/// </summary>
		internal static void OpenBatchPrintDialogForDocument(Document? doc)
		{
			if (doc == null) return;
			Document? originalDocument = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
			try
			{
				Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument = doc;
			}
			catch
			{
			}

			try
			{
				var commands = new BatchPrintCommands();
				// Always scans every model space and layout; no scope dialog is shown on this
				// path.
				commands.OpenBatchPrintDialog(BatchPrintScope.AllModelAndLayouts);
			}
			finally
			{
				try
				{
					if (originalDocument != null)
						Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument = originalDocument;
				}
				catch
				{
				}
			}
		}

		[CommandMethod("AIBT_RUN_MULTI_FILE_PRINT", CommandFlags.Modal)]
		public void RunMultiFilePrint()
		{
			MultiFilePrintDialog.ExecutePendingMultiFilePrintCommand();
		}

		[CommandMethod("AIBT_RUN_MULTI_FILE_OPEN", CommandFlags.Modal)]
		public void RunMultiFileOpen()
		{
			MultiFileOpenDialog.ExecutePendingOpenCommand();
		}

		[CommandMethod("AIBT_RUN_MULTI_XREF_BIND", CommandFlags.Modal)]
		public void RunMultiXrefBind()
		{
			MultiXrefBindDialog.ExecutePendingBindCommand();
		}

		[CommandMethod("AIBT_SCAN_MULTI_FILE_SPLIT", CommandFlags.Modal)]
		public void ScanMultiFileSplit()
		{
			MultiFileSplitDialog.ExecutePendingScanCommand();
		}

		[CommandMethod("AIBT_RUN_MULTI_FILE_SPLIT", CommandFlags.Modal)]
		public void RunMultiFileSplit()
		{
			MultiFileSplitDialog.ExecutePendingSplitCommand();
		}

		[CommandMethod("AIBT_RUN_SINGLE_FILE_BATCH_PRINT", CommandFlags.Modal)]
		public void RunSingleFileBatchPrint()
		{
			MultiFilePrintDialog.ExecutePendingSingleBatchPrintCommand();
		}

		[CommandMethod("AIBT_SCAN_MULTI_FILE_PRINT", CommandFlags.Modal)]
		public void ScanMultiFilePrint()
		{
			MultiFilePrintDialog.ExecutePendingScanCommand();
		}

		/// <summary>
		/// Null gives an empty list. Otherwise the CustomSheetFrameService call runs first, and
		/// then doc itself is scanned across model space and all layouts.
		/// </summary>
		internal static List<PrintItem> CollectItemsFromDocument(Document? doc)
		{
			if (doc == null) return new List<PrintItem>();
			CustomSheetFrameService.RestoreMissingCustomSheetsFromActiveDocument(echoResult: true);
			return CollectItemsFromAllModelAndLayouts(doc, doc.Database, doc.Editor);
		}

		/// <summary>
		/// A cancelled or closed scope dialog gives null; otherwise PrintCurrentView maps to
		/// CurrentView, and anything else maps to AllModelAndLayouts.
		/// </summary>
		private BatchPrintScope? AskBatchPrintScope()
		{
			var dialog = new BatchPrintScopeDialog();
			bool? ok = Autodesk.AutoCAD.ApplicationServices.Application.ShowModalWindow(dialog);
			if (ok != true) return null;
			return dialog.PrintCurrentView ? BatchPrintScope.CurrentView : BatchPrintScope.AllModelAndLayouts;
		}

		/// <summary>
		/// MdiActiveDocument is used without a null check, so an open document is required.
		/// </summary>
		private void OpenBatchPrintDialog(BatchPrintScope scope)
		{
			var doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
			var db = doc.Database;
			var ed = doc.Editor;
			CustomSheetFrameService.RestoreMissingCustomSheetsFromActiveDocument(echoResult: true);

			var items = scope == BatchPrintScope.CurrentView
				? CollectItemsFromCurrentView(doc, db, ed)
				: CollectItemsFromAllModelAndLayouts(doc, db, ed);
			// An empty result still opens the panel; only the echoed message depends on the scope.
			if (items.Count == 0)
			{
				Echo(scope == BatchPrintScope.CurrentView
					? "[AI 批量打印] 当前视图范围内未找到 AI图框- 图块，仍打开批量打印面板"
					: "[AI 批量打印] 所有模型和布局中未找到 AI图框- 图块，仍打开批量打印面板");
			}
			else
			{
				Echo($"[AI 批量打印] 找到 {items.Count} 个图框，正在打开面板...");
			}

			// The modal dialog is opened again after a confirmed print or a finished preview; any
			// other close ends the loop.
			bool reopen;
			do
			{
				var dialog = new SelectPrintDialog(items);
				bool? ok = Autodesk.AutoCAD.ApplicationServices.Application.ShowModalWindow(dialog);
				if (ok == true && dialog.PrintParameters != null)
				{
					reopen = true;
					var p = dialog.PrintParameters;
					// The lock covers only the plot and is released before the panel reopens with
					// p.Items.
					using (doc.LockDocument())
					{
						PlotRunner.BatchPlot(
							p.Items,
							p.PrinterPath,
							p.StylePath,
							p.OutputDir,
							p.MarginLeft,
							p.MarginRight,
							p.MarginTop,
							p.MarginBottom,
							p.MergePdf,
							p.MergePdfFileName,
							p.PrintObjectLineweights,
							null);
					}
					// 打印完成后用最新数据重新打开面板
					items = p.Items;
				}
				else if (dialog.PreviewCompleted)
				{
					// 预览结束，重新打开面板
					reopen = true;
					Echo("[AI 批量打印] 预览完成，重新打开面板...");
				}
				else
				{
					// Cancel, or OK without PrintParameters, ends the loop.
					reopen = false;
				}
			} while (reopen);
		}

		/// <summary>
		/// Takes every entity in the current space; limitToCurrentSpace then keeps only references
		/// owned by CurrentSpaceId.
		/// </summary>
		private static List<PrintItem> CollectItemsFromCurrentView(Document doc, Database db, Editor ed)
		{
			var ids = new List<ObjectId>();
			using (var tr = db.TransactionManager.StartTransaction())
			{
				var current = tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead) as BlockTableRecord;
				if (current != null)
				{
					foreach (ObjectId id in current)
					{
						ids.Add(id);
					}
				}
				tr.Commit();
			}
			return BuildPrintItemsFromSelection(doc, db, ed, ids, limitToCurrentSpace: true);
		}

		/// <summary>
		/// Model space is read first and then every other layout record, so model-space frames get
		/// the lowest indexes. The name check keeps model space, which is also a layout record,
		/// from being added twice.
		/// </summary>
		private static List<PrintItem> CollectItemsFromAllModelAndLayouts(Document doc, Database db, Editor ed)
		{
			var ids = new List<ObjectId>();
			using (var tr = db.TransactionManager.StartTransaction())
			{
				var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
				if (bt.Has(BlockTableRecord.ModelSpace))
				{
					var modelSpace = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
					if (modelSpace != null)
					{
						foreach (ObjectId id in modelSpace)
						{
							ids.Add(id);
						}
					}
				}

				foreach (ObjectId id in bt)
				{
					var record = tr.GetObject(id, OpenMode.ForRead) as BlockTableRecord;
					if (record == null || !record.IsLayout) continue;
					if (string.Equals(record.Name, BlockTableRecord.ModelSpace, StringComparison.OrdinalIgnoreCase)) continue;
					foreach (ObjectId entityId in record)
					{
						ids.Add(entityId);
					}
				}
				tr.Commit();
			}
			return BuildPrintItemsFromSelection(doc, db, ed, ids, limitToCurrentSpace: false);
		}

		/// <summary>
		/// Keeps only non-erased block references and de-duplicates them by handle. Names starting
		/// with "*" are replaced by their block record's name, and only names starting with "AI图框-"
		/// pass. Example: "AI图框-A1-841x594-1" splits into four parts, giving fmt "A1", width 841
		/// and height 594.
		/// </summary>
		private static List<PrintItem> BuildPrintItemsFromSelection(
			Document doc,
			Database db,
			Editor ed,
			IEnumerable<ObjectId> objectIds,
			bool limitToCurrentSpace)
		{
			var items = new List<PrintItem>();
			// idx is one-based and counts only accepted frames.
			int idx = 1;
			var currentSpaceId = db.CurrentSpaceId;

			using (var tr = db.TransactionManager.StartTransaction())
			{
				var seenHandles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
				foreach (ObjectId id in objectIds)
				{
					if (id.IsNull || id.IsErased) continue;
					var blkRef = tr.GetObject(id, OpenMode.ForRead, false) as BlockReference;
					if (blkRef == null) continue;
					if (limitToCurrentSpace && blkRef.OwnerId != currentSpaceId) continue;

					string handle = blkRef.Handle.ToString();
					if (!seenHandles.Add(handle)) continue;

					string blockName = blkRef.Name;
					if (blockName.StartsWith("*"))
					{
						var btr = (BlockTableRecord)tr.GetObject(blkRef.DynamicBlockTableRecord, OpenMode.ForRead);
						blockName = btr.Name;
					}

					if (!blockName.StartsWith("AI图框-")) continue;

					string fmt = "";
					double blockW = 0, blockH = 0;
					double scale = 100;
					// Defaults survive bad input: a failed TryParse leaves the size at 0, any
					// exception keeps fmt empty, and the scale stays 100. The frame scale is read
					// only when the name has at least four parts.
					try
					{
						var parts = blockName.Split('-');
						if (parts.Length >= 4)
						{
							fmt = parts[1];
							var wh = parts[2].Split('x');
							if (wh.Length == 2)
							{
								double.TryParse(wh[0], out blockW);
								double.TryParse(wh[1], out blockH);
							}
							var btrForScale = (BlockTableRecord)tr.GetObject(blkRef.BlockTableRecord, OpenMode.ForRead);
							scale = SheetInfoHelper.GetScaleFromFrameBlock(btrForScale, tr);
						}
					}
					catch { }

					string handleStr = blkRef.Handle.ToString();
					string spaceName = ResolveSpaceName(blkRef.OwnerId, tr);
					// Any space whose resolved name is "模型" is typed as model; everything else is
					// typed as a layout.
					string spaceType = string.Equals(spaceName, "模型", StringComparison.OrdinalIgnoreCase) ? "模型" : "布局";
					// Stored sheet info is the base, and non-empty Name, Number and SubItem texts
					// from the info block override it.
					var rec = SheetInfoStore.GetFromBlockRef(blkRef.ObjectId, tr);
					if (string.IsNullOrEmpty(rec.SheetSize)) rec.SheetSize = fmt;
					string infoBlkName = InfoBlockManager.ExtractTextFromInfoBlock(doc, blkRef.ObjectId, "Name");
					string infoBlkNumber = InfoBlockManager.ExtractTextFromInfoBlock(doc, blkRef.ObjectId, "Number");
					string infoBlkSubItem = InfoBlockManager.ExtractTextFromInfoBlock(doc, blkRef.ObjectId, "SubItem");
					if (!string.IsNullOrEmpty(infoBlkName)) rec.DrawingName = infoBlkName;
					if (!string.IsNullOrEmpty(infoBlkNumber)) rec.DrawingNo = infoBlkNumber;
					if (!string.IsNullOrEmpty(infoBlkSubItem)) rec.SubItem = infoBlkSubItem;
					// DEBUG
					ed.WriteMessage($"[DEBUG] 最终 rec 图名=[{rec.DrawingName}] 图号=[{rec.DrawingNo}] 子项=[{rec.SubItem}]");

					// 按当前图框外轮廓计算窗口
					double wx1, wy1, wx2, wy2;
					Point3d frameP0, frameP1, frameP3;
					var frameDebug = new System.Text.StringBuilder();
					// Prefers the outer rectangle found inside the block. Otherwise the window is
					// the insertion point plus the parsed width and height, ignoring rotation and
					// scale, so a zero size from an unparsed name gives a zero-area window.
					bool foundFrameRect = TryGetFrameWindowFromBlock(blkRef, tr, blockW, blockH, out wx1, out wy1, out wx2, out wy2, out frameP0, out frameP1, out frameP3, frameDebug);
					if (!foundFrameRect)
					{
						var ip = blkRef.Position;
						wx1 = ip.X;
						wy1 = ip.Y;
						wx2 = ip.X + blockW;
						wy2 = ip.Y + blockH;
						ed.WriteMessage(frameDebug.ToString());
						ed.WriteMessage($"\n[DEBUG] 图框 {blockName}: 未找到外框矩形，退回插入点推算窗口=({wx1:F1},{wy1:F1})-({wx2:F1},{wy2:F1})");
					}
					else
					{
						ed.WriteMessage(frameDebug.ToString());
						ed.WriteMessage($"\n[DEBUG] 图框 {blockName}: 外框取窗=({wx1:F1},{wy1:F1})-({wx2:F1},{wy2:F1})");
					}

					// Initializers run in order, so Index = idx++ has already advanced idx and idx
					// - 1 equals this item's Index. Example: for the first item, Index is 1, idx
					// becomes 2, and BuildOutputName gets 1.
					items.Add(new PrintItem
					{
						Index = idx++,
						DrawingName = rec.DrawingName,
						DrawingNo = rec.DrawingNo,
						SubItem = rec.SubItem,
						SheetSize = string.IsNullOrEmpty(rec.SheetSize) ? fmt : rec.SheetSize,
						SpaceName = spaceName,
						SpaceType = spaceType,
						OutputFileName = BuildOutputName(rec, blockName, idx - 1),
						IsSelected = true,
						PrintStatus = "待打印",
						BlockHandle = handleStr,
						InsertX = frameP0.X, InsertY = frameP0.Y,
						PrintWidth = blockW, PrintHeight = blockH,
						Rotation = blkRef.Rotation, FrameScale = scale,
						WindowX1 = wx1, WindowY1 = wy1, WindowX2 = wx2, WindowY2 = wy2,
						FrameP0X = frameP0.X, FrameP0Y = frameP0.Y,
						FrameP1X = frameP1.X, FrameP1Y = frameP1.Y,
						FrameP3X = frameP3.X, FrameP3Y = frameP3.Y
					});
				}
				tr.Commit();
			}
			return items;
		}

		/// <summary>
		/// Priority order: "No_Name", then No, then Name, then SubItem, then the index, and the
		/// block name only for an index of zero or less. Example: No "A-01" and Name "平面图" give
		/// "A-01_平面图".
		/// </summary>
		private static string BuildOutputName(SheetInfoRecord rec, string blockName, int index)
		{
			string no = rec.DrawingNo?.Trim();
			string name = rec.DrawingName?.Trim();
			string sub = rec.SubItem?.Trim();
			if (!string.IsNullOrEmpty(no) && !string.IsNullOrEmpty(name)) return no + "_" + name;
			if (!string.IsNullOrEmpty(no)) return no;
			if (!string.IsNullOrEmpty(name)) return name;
			if (!string.IsNullOrEmpty(sub)) return sub;
			return index > 0 ? index.ToString() : blockName;
		}

		/// <summary>
		/// Model space gives "模型" and a layout gives its layout name; otherwise the record's own
		/// name is used. A missing owner, a blank name or any exception gives "未知空间".
		/// </summary>
		private static string ResolveSpaceName(ObjectId ownerId, Transaction tr)
		{
			try
			{
				var owner = tr.GetObject(ownerId, OpenMode.ForRead) as BlockTableRecord;
				if (owner == null) return "未知空间";
				if (owner.Name == BlockTableRecord.ModelSpace) return "模型";
				if (owner.IsLayout && !owner.LayoutId.IsNull)
				{
					var layout = tr.GetObject(owner.LayoutId, OpenMode.ForRead) as Layout;
					if (layout != null && !string.IsNullOrWhiteSpace(layout.LayoutName))
					{
						return layout.LayoutName;
					}
				}
				return string.IsNullOrWhiteSpace(owner.Name) ? "未知空间" : owner.Name;
			}
			catch
			{
				return "未知空间";
			}
		}

		[CommandMethod("AIBT_PRINT_SETTINGS")]
		public void PrintSettings() => Echo("[AI 批量打印] 打印设置：功能入口已创建。");

		/// <summary>
		/// 智能识图图层选项列表
		/// </summary>
		/// <param name="db">识图使用的数据库。</param>
		/// <returns>可选图层名称列表。</returns>
		private static List<string> CollectSmartRecognizeLayerNames(Database db)
		{
			// Null gives an empty list. Erased layers, names rejected by ShouldSkipLayer, and
			// names containing '|' (the xref-dependent layer form) are left out. A read failure
			// keeps whatever was already collected, and the result is sorted case-insensitively.
			var result = new List<string>();
			if (db == null)
			{
				return result;
			}

			try
			{
				using (var tr = db.TransactionManager.StartTransaction())
				{
					var layerTable = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
					foreach (ObjectId layerId in layerTable)
					{
						try
						{
							var layer = (LayerTableRecord)tr.GetObject(layerId, OpenMode.ForRead);
							if (layer == null || layer.IsErased)
							{
								continue;
							}

							if (ShouldSkipLayer(layer.Name))
							{
								continue;
							}

							if (layer.Name.IndexOf('|') >= 0)
							{
								continue;
							}

							result.Add(layer.Name);
						}
						catch
						{
							// 忽略单个图层读取失败
						}
					}

					tr.Commit();
				}
			}
			catch
			{
				// 读取失败时返回已收集的图层
			}

			result.Sort(StringComparer.OrdinalIgnoreCase);
			return result;
		}
	}
}
