namespace Autodesk.AutoCAD { static class Host { static int Main(string[] a) => 0; } }
