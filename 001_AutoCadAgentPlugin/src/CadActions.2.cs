/*
 * Static helpers that read from, or send input to, whichever document is active when they are
 * called. The bridge client uses ListLayers to build its chat context.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AutoCadAgentPlugin
{
    public static class CadActions
    {
        public static object GetDrawingInfo()
        {
            var doc = AcApp.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            // currentLayer holds the current layer record's handle as a string, not the layer's
            // name.
            return new
            {
                activeDocument = doc.Name,
                path = db.Filename,
                currentLayer = db.Clayer.Handle.ToString()
            };
        }
        public static List<string> ListLayers()
        {
            var result = new List<string>();
            var doc = AcApp.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            // The transaction is used only to read the layer table and each record. Names come out
            // in the table's iteration order, and the commit just ends the read.
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var table = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                foreach (ObjectId id in table)
                {
                    var layer = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
                    result.Add(layer.Name);
                }
                tr.Commit();
            }
            return result;
        }
        public static void ExportPdfCurrentLayout()
        {
            var doc = AcApp.DocumentManager.MdiActiveDocument;
            doc.Editor.WriteMessage("\n[MVP] 这里预留 PDF 导出实现。\n");
        }
        // 通过命令行发送命令（更稳，交给用户决定）
        public static void RunLisp(string code)
        {
            var doc = AcApp.DocumentManager.MdiActiveDocument;
            // The trailing space acts as Enter, so the string runs as command input. The flags
            // activate the document, leave inactive documents alone and do not echo the command.
            doc.SendStringToExecute(code + " ", true, false, false);
        }
    }
}
