/*
 * AIBT_SELECT_PRINT, the menu's 选择打印: asks the scope (all model space and layouts, or the current
 * view) and opens the batch print dialog for the frames found there. Cancelling the scope ends the
 * command without touching the drawing.
 */
using Autodesk.AutoCAD.Runtime;

namespace AutoCadAgentPlugin
{
    public partial class BatchPrintCommands
    {
        [CommandMethod("AIBT_SELECT_PRINT")]
        public void SelectPrint()
        {
            try
            {
                var scope = AskBatchPrintScope();
                if (scope == null) return;
                OpenBatchPrintDialog(scope.Value);
            }
            catch (System.Exception ex)
            {
                Echo("[AI 批量打印] 选择打印失败: " + ex.Message);
            }
        }
    }
}
