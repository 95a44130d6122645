/*
 * Registers a command that binds the external references of the active drawing, which must already
 * be saved, into a copy saved under a new name. The command checks for a document and a file on
 * disk, asks for an output path, then passes both paths and the options to XrefBindService. The
 * returned summary is written to the command line and shown in a message box. When a reference
 * cannot be found, the service calls back AskReplacementPath so the user can pick a replacement
 * DWG. Any exception ends in an error message instead of reaching AutoCAD.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using AppCore = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AutoCadAgentPlugin
{
    /// <summary>
    /// 绑定当前图纸的外部参照并另存为新图纸。
    /// </summary>
    public sealed class XrefBindCommands
    {
        /// <summary>
        /// The Session flag runs the command in the application context rather than inside one
        /// document's command context.
        /// </summary>
        [CommandMethod("AIBT_XREF_BIND", CommandFlags.Session)]
        public void BindExternalReferencesOnly()
        {
            Document doc = AppCore.DocumentManager.MdiActiveDocument;
            // The editor may be null when there is no document; Write accepts a null editor.
            Editor ed = doc?.Editor;

            try
            {
                if (doc == null)
                {
                    Write(ed, "[外部参照绑定] 没有活动图纸。");
                    return;
                }

                string sourcePath = doc.Database.Filename;
                // Only the path on disk is passed to the service, so the drawing must exist as a
                // file.
                if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
                {
                    Write(ed, "[外部参照绑定] 当前图纸尚未保存。请先保存 DWG，再执行绑定。");
                    return;
                }

                string outputPath = AskOutputPath(sourcePath);
                // Cancelling the save dialog ends the command without any message.
                if (string.IsNullOrWhiteSpace(outputPath))
                {
                    return;
                }

                Write(ed, "[外部参照绑定] 正在检查外部参照路径...");
                XrefBindOptions options = new XrefBindOptions
                {
                    InsertBind = false,
                    TryReloadBeforeBind = true,
                    SaveEvenWhenNoXrefs = true,
                    ResolveMissingPath = AskReplacementPath
                };

                // AskReplacementPath is handed over as the ResolveMissingPath callback, so the
                // service can show modal dialogs partway through the bind.
                var result = XrefBindService.BindSavedDrawingCopyAndSaveAs(sourcePath, outputPath, options);
                // Summary line breaks are turned into "\n" so each line shows on the command line.
                Write(ed, "[外部参照绑定] " + result.Summary.Replace(Environment.NewLine, "\n"));
                MessageBoxIcon icon = result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning;
                MessageBox.Show(result.Summary, result.Success ? "外部参照绑定完成" : "外部参照绑定未完成", MessageBoxButtons.OK, icon);
            }
            catch (System.Exception ex)
            {
                Write(ed, "[外部参照绑定] 绑定失败：" + ex.Message);
                MessageBox.Show("外部参照绑定失败：" + ex.Message, "外部参照绑定", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Suggests "&lt;source name&gt;_绑定外参.dwg" in the source folder, asks before overwriting,
        /// and returns null on cancel.
        /// </summary>
        private static string AskOutputPath(string sourcePath)
        {
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.Title = "绑定全部外部参照并另存为";
                dlg.Filter = "DWG 图纸 (*.dwg)|*.dwg";
                dlg.InitialDirectory = Path.GetDirectoryName(sourcePath);
                dlg.FileName = Path.GetFileNameWithoutExtension(sourcePath) + "_绑定外参.dwg";
                dlg.OverwritePrompt = true;
                dlg.AddExtension = true;
                dlg.DefaultExt = "dwg";
                return dlg.ShowDialog() == DialogResult.OK ? dlg.FileName : null;
            }
        }

        /// <summary>
        /// Returns null when the user declines or cancels; otherwise it returns an existing file,
        /// because CheckFileExists is set. A null xref still gets placeholder labels.
        /// </summary>
        private static string AskReplacementPath(XrefInfo xref)
        {
            string name = string.IsNullOrWhiteSpace(xref?.Name) ? "未命名外部参照" : xref.Name;
            string path = string.IsNullOrWhiteSpace(xref?.Path) ? "空路径" : xref.Path;
            DialogResult ask = MessageBox.Show(
                "外部参照未找到或未加载：\n\n" +
                "名称：" + name + "\n" +
                "路径：" + path + "\n\n" +
                "是否手动选择新的 DWG 路径？",
                "修复外部参照路径",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);
            if (ask != DialogResult.Yes)
            {
                return null;
            }

            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Title = "选择外部参照 DWG";
                dlg.Filter = "DWG 图纸 (*.dwg)|*.dwg";
                dlg.CheckFileExists = true;
                dlg.Multiselect = false;
                // The old path's folder is used as the starting folder only if it still exists.
                string initialDir = SafeDirectoryName(xref?.Path);
                if (!string.IsNullOrWhiteSpace(initialDir) && Directory.Exists(initialDir))
                {
                    dlg.InitialDirectory = initialDir;
                }
                return dlg.ShowDialog() == DialogResult.OK ? dlg.FileName : null;
            }
        }

        /// <summary>
        /// Path.GetDirectoryName throws on characters it rejects, so any failure becomes null.
        /// </summary>
        private static string SafeDirectoryName(string path)
        {
            try
            {
                return string.IsNullOrWhiteSpace(path) ? null : Path.GetDirectoryName(path);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The leading newline puts each message on its own command-line row.
        /// </summary>
        private static void Write(Editor ed, string message)
        {
            ed?.WriteMessage("\n" + message);
        }
    }
}
