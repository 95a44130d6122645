/*
 * Routes an action name to its CadActions call; unknown names are ignored, and RunLisp runs only
 * when param is a string, otherwise nothing happens.
 */
namespace AutoCadAgentPlugin
{
    public static class ActionDispatcher
    {
        public static void Dispatch(string action, object param)
        {
            switch (action)
            {
                case "GetDrawingInfo":
                    CadActions.GetDrawingInfo();
                    break;
                case "ExportPdfCurrentLayout":
                    CadActions.ExportPdfCurrentLayout();
                    break;
                case "RunLisp":
                    if (param is string lisp) CadActions.RunLisp(lisp);
                    break;
            }
        }
    }
}
