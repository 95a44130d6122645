/*
 * Lets the user pick a name, number or sub-item region in the drawing. Each button passes its
 * region string to InfoBlockManager.DrawRegionRectToSelectedFrame. The window hides before the
 * pick and comes back through ReopenFromCadFlow, which is passed in as a callback and is also
 * called directly on failure.
 */
using System;
using System.ComponentModel;
using System.Windows;

namespace AutoCadAgentPlugin
{
    public partial class RegionBoxDialog : Window
    {
        public RegionBoxDialog()
        {
            InitializeComponent();
        }

        private void BtnPickNameRange_Click(object sender, RoutedEventArgs e)
        {
            ExecutePickAndApply("Name");
        }

        private void BtnPickNumberRange_Click(object sender, RoutedEventArgs e)
        {
            ExecutePickAndApply("Number");
        }

        private void BtnPickSubItemRange_Click(object sender, RoutedEventArgs e)
        {
            ExecutePickAndApply("SubItem");
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ExecutePickAndApply(string regionType)
        {
            try
            {
                // There is no null check here. Without an active document this throws, and the
                // catch block reopens the window.
                var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;

                // 在用户进入 CAD 图纸区选择范围前，先让出前台，按钮重新显示窗口
                Hide();

                var result = InfoBlockManager.DrawRegionRectToSelectedFrame(regionType, ReopenFromCadFlow);
                // Only a non-blank result is echoed to the command line.
                if (!string.IsNullOrWhiteSpace(result))
                {
                    ed.WriteMessage("\n" + result);
                }
            }
            catch (System.Exception ex)
            {
                // Null-conditional here because the failure may have come from there being no
                // active document.
                var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
                ed?.WriteMessage("\n框选区域失败: " + ex.Message);
                ed?.WriteMessage("\n框选区域失败详情: " + ex.ToString());
                ReopenFromCadFlow();
            }
        }

        private void ReopenFromCadFlow()
        {
            // Posted to the window's dispatcher at Background priority, so it can be called from
            // the CAD flow. It shows the window only if it is hidden, then restores it from
            // minimized and activates it.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!IsVisible)
                {
                    Show();
                }

                WindowState = WindowState.Normal;
                Activate();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }
    }
}
