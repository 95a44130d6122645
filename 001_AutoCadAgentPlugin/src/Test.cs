/*
 * Checks by reflection whether PlotSettings has a PlotPaperMargins property, printing its
 * signature, or nothing after the label when it is absent.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;

class Test
{
    static void Main()
    {
        var ps = new PlotSettings(false);
        Console.WriteLine("PlotPaperMargins exists: " + 
            ps.GetType().GetProperty("PlotPaperMargins")?.ToString());
    }
}
