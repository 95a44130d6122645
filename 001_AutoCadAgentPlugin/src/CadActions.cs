/*
 * Reads from and acts on the active drawing: its name, path and current layer handle, the names of
 * all its layers read inside one transaction, and script text queued onto its command line.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AutoCadAgentPlugin;

public static class CadActions
{
    public static object GetDrawingInfo()
    {
        var doc = AcadApp.DocumentManager.MdiActiveDocument;
        var db = doc.Database;
        // The layer is reported as the current layer's handle string, not its name.
        return new
        {
            name = doc.Name,
            path = db.Filename,
            layer = db.Clayer.Handle.ToString()
        };
    }

    public static List<string> ListLayers()
    {
        var result = new List<string>();
        var db = AcadApp.DocumentManager.MdiActiveDocument.Database;
        // Every layer record is opened ForRead inside this transaction, so listing the layers
        // changes nothing in the drawing.
        using var tr = db.TransactionManager.StartTransaction();
        var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        foreach (ObjectId id in lt)
        {
            var layer = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
            result.Add(layer.Name);
        }
        tr.Commit();
        return result;
    }

    public static void ExportPdfCurrentLayout()
    {
        var doc = AcadApp.DocumentManager.MdiActiveDocument;
        var ed = doc.Editor;
        ed.WriteMessage("\n[MVP] 这里预留 PDF 导出实现。\n");
    }

    public static void RunLisp(string code)
    {
        var doc = AcadApp.DocumentManager.MdiActiveDocument;
        // The trailing space acts as Enter so the command line takes the text, and the flags
        // activate the document without echoing the command.
        doc.SendStringToExecute(code + " ", true, false, false);
    }
}
