/*
 * Registers the plugin with AutoCAD and provides two commands. Initialize makes sure the menu is
 * loaded and prints a version line. QCAI shows a dockable palette hosting the WPF chat panel and
 * builds it only on first use. QCAI_LICENSE prints the machine code and whether a license is
 * active.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using AutoCadAgentPlugin.UI;
using Autodesk.AutoCAD.PlottingServices;
using Autodesk.AutoCAD.DatabaseServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace AutoCadAgentPlugin
{
    public class PluginEntry : IExtensionApplication
    {
        /// <summary>
        /// Static, so the same palette and its panel state are reused across QCAI calls.
        /// </summary>
        private static PaletteSet _palette;

        public void Initialize()
        {
            // No document may be open at load time, so the editor can be null, and the messages
            // are then skipped.
            var ed = Application.DocumentManager.MdiActiveDocument?.Editor;

            MenuBuilder.EnsureMenuLoaded();

            ed?.WriteMessage($"\n[AI批量打印] 插件已加载 - {CadVersionAdapter.GetVersionDescription()}");
        }

        public void Terminate()
        {
        }

        [CommandMethod("QCAI")]
        public void ShowPanel()
        {
            var ed = Application.DocumentManager.MdiActiveDocument?.Editor;

            // The palette is built only once. Later calls just show it again, even after the user
            // has closed it.
            if (_palette == null)
            {
                _palette = new PaletteSet("QCAD Agent")
                {
                    Style = PaletteSetStyles.ShowPropertiesMenu | PaletteSetStyles.ShowAutoHideButton | PaletteSetStyles.ShowCloseButton,
                    MinimumSize = new System.Drawing.Size(420, 500)
                };
                // ElementHost lets the WPF ChatPanel sit inside the WinForms-based palette and
                // fill it.
                ElementHost host = new ElementHost
                {
                    Child = new ChatPanel(),
                    Dock = System.Windows.Forms.DockStyle.Fill
                };
                _palette.Add("Assistant", host);
            }

            _palette.Visible = true;
            ed?.WriteMessage("\n[AI批量打印] 面板已打开");
        }

        [CommandMethod("QCAI_LICENSE")]
        public void ShowLicenseInfo()
        {
            var ed = Application.DocumentManager.MdiActiveDocument?.Editor;
            // Both values are only read and printed; nothing here changes the license state.
            string code = LicenseManager.GetMachineCode();
            bool isLicensed = LicenseManager.IsLicensed();

            ed?.WriteMessage("\n========================================");
            ed?.WriteMessage("\n  AutoCAD 批量打印插件 - 授权信息");
            ed?.WriteMessage("\n========================================");
            ed?.WriteMessage($"\n  机器码: {code}");
            ed?.WriteMessage($"\n  状态: {(isLicensed ? "已授权 ✓" : "未授权 ✗")}");
            ed?.WriteMessage("\n  请在批量打印面板中输入授权码激活");
            ed?.WriteMessage("\n========================================\n");
        }
    }
}
