// Stand-in for CadXrefBindManager.exe, the panel program that CadXrefBinder's XREFBINDSAVES starts
// (XrefBindManagerLauncher); not the maker's program. There is no panel here: it says so and ends.
using System;

namespace CadXrefBindManager
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            Console.WriteLine("CadXrefBindManager stand-in: no bound-saves panel in this environment.");
            return 0;
        }
    }
}
