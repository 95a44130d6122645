/*
 * Holds one cached custom sheet size: its name, width and height in millimetres, other frame sheet
 * names it was recovered under, display strings, and conversion to SheetSize.
 */
using System.Collections.Generic;

namespace AutoCadAgentPlugin
{
    public class CustomSheetSizeItem
    {
        public string Name { get; set; } = "";
        public double Width { get; set; }
        public double Height { get; set; }
        public List<string> FrameSheetNames { get; set; } = new List<string>();

        public string SizeText => string.Format("{0:0.###} x {1:0.###}", Width, Height);
        public string DisplayText => string.Format("{0}  ({1:0.###}x{2:0.###})mm", Name, Width, Height);

        public SheetSize ToSheetSize()
        {
            return new SheetSize(Name, Width, Height);
        }
    }
}
