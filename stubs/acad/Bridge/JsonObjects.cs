// Part of the host stand-in (stubs/acad), written for this project; not the maker's code. The
// drawing objects that can be enumerated (tables, block records, dictionaries) are kept in the
// stand-in's JSON drawing as objects with their data members, not as the list they enumerate, so
// that a transaction's snapshot and SaveAs can write them and ReadDwgFile read them back.
using Newtonsoft.Json;

namespace Autodesk.AutoCAD.DatabaseServices
{
    [JsonObject] public abstract partial class SymbolTable { }
    [JsonObject] public partial class BlockTableRecord { }
    [JsonObject] public partial class DBDictionary { }
}
