/*
 * Registers the plug-in with the host. On load it installs the dependency resolver, hooks document
 * closing, ensures the menu, checks the install and reports to the command line. Two commands are
 * defined: QCAI opens a dockable palette hosting a WPF ChatPanel, and QCAI_LICENSE prints the
 * machine code and licence state. The palette is kept in a static field, so it is built once per
 * session and then reused.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using System.Drawing;
using System.Windows.Forms.Integration;
using AutoCadAgentPlugin.UI;

namespace AutoCadAgentPlugin
{
    public class PluginEntry : IExtensionApplication
    {
        private static PaletteSet _palette;

        public void Initialize()
        {
            // The resolver is installed before any other plug-in type is used.
            SharedDependencyResolver.Install();
            var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
            // Removing before adding keeps exactly one handler attached if Initialize runs more
            // than once.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentToBeDestroyed -= OnDocumentToBeDestroyed;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentToBeDestroyed += OnDocumentToBeDestroyed;
            MenuBuilder.EnsureMenuLoaded();

            string integrityError;
            // A failed check only writes a message, and loading continues.
            if (!IntegrityManager.VerifyCurrentInstall(out integrityError))
            {
                ed?.WriteMessage("\n[Auto批量打印] 完整性校验失败: " + integrityError);
            }
            BatchPrintCommands.EnsureExternalXrefBindLoaded(false);
            ed?.WriteMessage("\n[AI批量打印] 插件已加载 - " + CadVersionAdapter.GetVersionDescription());
        }

        public void Terminate()
        {
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentToBeDestroyed -= OnDocumentToBeDestroyed;
        }

        private void OnDocumentToBeDestroyed(object sender, DocumentCollectionEventArgs e)
        {
            try
            {
                // The merge cache is keyed by document name. Documents without a name are skipped,
                // and any error is swallowed so closing is not interrupted.
                string name = e?.Document?.Name;
                if (!string.IsNullOrWhiteSpace(name))
                {
                    SelectPrintDialog.RemoveDocumentMergePdfCache(name);
                }
            }
            catch
            {
            }
        }

        [CommandMethod("QCAI")]
        public void ShowPanel()
        {
            var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;

            // The palette is built only on first use, and later calls reuse the same one.
            if (_palette == null)
            {
                _palette = new PaletteSet("QCAD Agent")
                {
                    Style = PaletteSetStyles.ShowPropertiesMenu |
                            PaletteSetStyles.ShowAutoHideButton |
                            PaletteSetStyles.ShowCloseButton,
                    MinimumSize = new System.Drawing.Size(420, 500)
                };

                // ElementHost lets the WPF ChatPanel sit inside the Windows Forms palette and fill
                // it.
                ElementHost host = new ElementHost
                {
                    Child = new ChatPanel(),
                    Dock = System.Windows.Forms.DockStyle.Fill
                };

                _palette.Add("Assistant", host);
            }

            // Setting Visible shows the palette again even after the user closed it.
            _palette.Visible = true;
            ed?.WriteMessage("\n[AI批量打印] 面板已打开");
        }

        /// <summary>
        /// 授权信息命令：QCAI_LICENSE
        /// </summary>
        [CommandMethod("QCAI_LICENSE")]
        public void ShowLicenseInfo()
        {
            var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
            string machineCode = LicenseManager.GetMachineCode();
            // Both values come from LicenseManager, and this command only prints them without
            // changing anything.
            bool isLicensed = LicenseManager.IsLicensed();

            ed?.WriteMessage("\n========================================");
            ed?.WriteMessage("\n  AutoCAD 批量打印插件 - 授权信息");
            ed?.WriteMessage("\n========================================");
            ed?.WriteMessage("\n  机器码: " + machineCode);
            ed?.WriteMessage("\n  状态: " + (isLicensed ? "已授权 ✓" : "未授权 ✗"));
            ed?.WriteMessage("\n  请在批量打印面板中输入授权码激活");
            ed?.WriteMessage("\n========================================\n");
        }
    }
}
