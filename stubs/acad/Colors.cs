// Stand-in for the CAD host's Autodesk.AutoCAD.Colors, written from what the project's files call;
// not the maker's code.
using Newtonsoft.Json;

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod { ByBlock = 193, ByLayer = 192, ByColor = 194, ByAci = 195, ByPen = 196, Foreground = 197, None = 200 }

    public sealed partial class Color
    {
        [JsonConstructor] Color(ColorMethod colorMethod, short colorIndex, byte red, byte green, byte blue)
        { ColorMethod = colorMethod; ColorIndex = colorIndex; Red = red; Green = green; Blue = blue; }
        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        [JsonIgnore] public bool IsByLayer => ColorMethod == ColorMethod.ByLayer;
        [JsonIgnore] public bool IsByBlock => ColorMethod == ColorMethod.ByBlock;
        [JsonIgnore] public bool IsByAci => ColorMethod == ColorMethod.ByAci;
        [JsonIgnore] public bool IsByColor => ColorMethod == ColorMethod.ByColor;
        /// <summary>
        /// An index colour carries zero red, green and blue here, so ColorValue and Red, Green and
        /// Blue give black, unlike the host, where they give the palette colour of the index.
        /// </summary>
        [JsonIgnore] public System.Drawing.Color ColorValue => System.Drawing.Color.FromArgb(Red, Green, Blue);
        public static Color FromColorIndex(ColorMethod method, short index)
            => new Color(method, method == ColorMethod.ByLayer ? (short)256 : method == ColorMethod.ByBlock ? (short)0 : index, 0, 0, 0);
        public static Color FromRgb(byte r, byte g, byte b) => new Color(ColorMethod.ByColor, -1, r, g, b);
        public override bool Equals(object o) => o is Color c && c.ColorMethod == ColorMethod && c.ColorIndex == ColorIndex && c.Red == Red && c.Green == Green && c.Blue == Blue;
        public override int GetHashCode() => ColorIndex ^ ((int)ColorMethod << 8);
        public override string ToString() => IsByLayer ? "BYLAYER" : IsByBlock ? "BYBLOCK" : IsByAci ? ColorIndex.ToString() : $"{Red},{Green},{Blue}";
    }
}
