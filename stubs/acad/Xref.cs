// Stand-in for the CAD host's external references (xrefs) and whole-drawing copies, written from
// what the project's files call; not the maker's code. An xref is a block definition whose PathName
// names another drawing file of the stand-in. Resolving reads that file and copies its model space
// into the definition, with its symbols as dependent records named "XREF|name" (nested xrefs too,
// as "XREF|NESTED"; a nested overlay is not carried, a reference back into the chain is left out).
// Binding turns the definition and its dependent records into ordinary ones of the host drawing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum XrefStatus { NotAnXref = 0, Resolved = 1, Unloaded = 2, Unreferenced = 3, FileNotFound = 4, Unresolved = 5 }

    public enum DuplicateRecordCloning { Ignore = 1, MangleName = 4 }

    /// <summary>Source id to copy id, filled by WblockCloneObjects.</summary>
    public partial class IdMapping
    {
        internal readonly Dictionary<ObjectId, ObjectId> Pairs = new Dictionary<ObjectId, ObjectId>();
    }

    public partial class BlockTableRecord
    {
        public string PathName { get; set; } = "";
        public bool IsFromOverlayReference { get; set; }
        public bool IsUnloaded { get; set; }
        /// <summary>What the last resolve found for the xref file.</summary>
        public XrefStatus LoadStatus { get; set; } = XrefStatus.Unresolved;

        [JsonIgnore] public bool IsFromExternalReference => !string.IsNullOrEmpty(PathName);
        [JsonIgnore] public XrefStatus XrefStatus => !IsFromExternalReference ? XrefStatus.NotAnXref : IsUnloaded ? XrefStatus.Unloaded : LoadStatus;
        [JsonIgnore] public new bool IsResolved => !IsFromExternalReference || XrefStatus == XrefStatus.Resolved;
    }

    public partial class XrefGraph
    {
        internal readonly List<XrefGraphNode> Nodes = new List<XrefGraphNode>();
        public int NumNodes => Nodes.Count;
        public XrefGraphNode GetXrefNode(int index) => Nodes[index];
    }

    public partial class XrefGraphNode
    {
        public string Name { get; internal set; }
        public ObjectId BlockTableRecordId { get; internal set; }
        public XrefStatus XrefStatus { get; internal set; }
        public bool IsNested { get; internal set; }
    }

    public partial class Database
    {
        /// <summary>
        /// Always the current format in this stub; the host gives the format the drawing file was
        /// last saved in.
        /// </summary>
        public DwgVersion OriginalFileVersion => DwgVersion.Current;

        internal IEnumerable<BlockTableRecord> XrefBlocks()
            => (BlockTableId.Target as BlockTable)?.Records().OfType<BlockTableRecord>().Where(b => b.IsFromExternalReference).ToList() ?? new List<BlockTableRecord>();

        /// <summary>Loads every xref attached to this drawing (nested ones come with their parent).</summary>
        public void ResolveXrefs(bool useThreadEngine, bool doNewOnly)
        {
            // Both arguments are ignored here. Every unloaded top-level xref is emptied and every
            // other top-level xref is read again, whereas the host, given true for doNewOnly,
            // resolves only the xrefs not yet resolved.
            TransactionManager.NoteWrite();
            foreach (var b in XrefBlocks().Where(b => !b.IsDependent))
                if (b.IsUnloaded) XrefLoader.Clear(b); else XrefLoader.Load(this, b);
        }

        public void ReloadXrefs(ObjectIdCollection xrefIds)
        {
            TransactionManager.NoteWrite();
            foreach (ObjectId id in xrefIds)
            {
                var b = id.Target as BlockTableRecord;
                if (b == null || !b.IsFromExternalReference) throw new Runtime.Exception(ErrorStatus.InvalidInput, "eNotAnXref");
                b.IsUnloaded = false;
                XrefLoader.Load(this, b);
            }
        }

        /// <summary>
        /// Makes loaded xrefs part of this drawing. Bind: "X|name" records become "X$0$name".
        /// Insert: they take their own name, or merge into the host record of that name.
        /// </summary>
        public void BindXrefs(ObjectIdCollection xrefIds, bool insertBind)
        {
            TransactionManager.NoteWrite();
            foreach (ObjectId id in xrefIds)
            {
                var b = id.Target as BlockTableRecord;
                if (b == null || !b.IsFromExternalReference) throw new Runtime.Exception(ErrorStatus.InvalidInput, "eNotAnXref");
                var prefix = b.Name + "|";
                var nested = XrefBlocks().Where(n => n.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList();
                var notLoaded = new[] { b }.Concat(nested).FirstOrDefault(n => n.XrefStatus != XrefStatus.Resolved);
                if (notLoaded != null) throw new Runtime.Exception(ErrorStatus.FileNotFound, "eXRefDependent: xref " + notLoaded.Name + " is " + notLoaded.XrefStatus + " (" + notLoaded.PathName + ")");
                foreach (var table in XrefLoader.Tables(this))
                    foreach (var rec in table.Records().Where(r => r.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList())
                    {
                        string own = rec.Name.Substring(rec.Name.LastIndexOf('|') + 1);
                        var existing = insertBind && !(rec is BlockTableRecord) ? table.GetIdOrNull(own).Target as SymbolTableRecord : null;
                        if (existing != null) XrefLoader.Merge(this, rec, existing);
                        else XrefLoader.Rename(this, rec, insertBind && !table.Has(own) ? own : XrefLoader.BoundName(table, rec.Name));
                    }
                foreach (var x in nested.Append(b)) { x.PathName = ""; x.IsFromOverlayReference = false; x.LoadStatus = XrefStatus.Unresolved; }
            }
        }

        /// <summary>Removes an xref: its definition, references to it and its dependent records.</summary>
        public void DetachXref(ObjectId xrefId)
        {
            var b = xrefId.Target as BlockTableRecord;
            if (b == null || !b.IsFromExternalReference) throw new Runtime.Exception(ErrorStatus.InvalidInput, "eNotAnXref");
            TransactionManager.NoteWrite();
            var prefix = b.Name + "|";
            foreach (var br in Objects.Values.OfType<BlockReference>().Where(r => r.BlockTableRecordH == b.H && !r.IsErased).ToList()) br.Erase();
            foreach (var table in XrefLoader.Tables(this))
                foreach (var rec in table.Records().Where(r => r.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList()) rec.Erase();
            b.Erase();
        }

        /// <summary>Node 0 is this drawing; then one node per xref definition, nested when it came with another xref.</summary>
        public XrefGraph GetHostDwgXrefGraph(bool includeGhosts)
        {
            var g = new XrefGraph();
            g.Nodes.Add(new XrefGraphNode { Name = Path.GetFileNameWithoutExtension(Filename ?? ""), XrefStatus = XrefStatus.NotAnXref });
            foreach (var b in XrefBlocks())
                g.Nodes.Add(new XrefGraphNode { Name = b.Name, BlockTableRecordId = b.ObjectId, XrefStatus = b.XrefStatus, IsNested = b.IsDependent });
            return g;
        }

        /// <summary>A copy of the whole drawing, belonging to no file.</summary>
        public Database Wblock()
        {
            var copy = new Database(false, true);
            DwgFile.RestoreObjects(copy, DwgFile.Serialize(this));
            return copy;
        }

        /// <summary>A block named blockName holding the source drawing's model space; symbols of the same name are shared.</summary>
        public ObjectId Insert(string blockName, Database dataBase, bool preserveSourceDatabase)
        {
            var bt = (BlockTable)BlockTableId.Target;
            var block = bt.GetIdOrNull(blockName).Target as BlockTableRecord;
            if (block == null) { block = new BlockTableRecord { Name = blockName }; bt.Add(block); }
            else XrefLoader.Clear(block);
            var copier = new XrefLoader(dataBase, this, n => n, DuplicateRecordCloning.Ignore);
            // preserveSourceDatabase is ignored here. The source's entities are cloned and left in
            // place, so the source drawing is untouched either way, while the host may alter the
            // source drawing when the flag is false.
            foreach (var e in ((BlockTableRecord)SymbolUtilityServices.GetBlockModelSpaceId(dataBase).Target).Entities().ToList()) copier.CopyEntity(e, block);
            return block.ObjectId;
        }

        public void WblockCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mapping, DuplicateRecordCloning cloning, bool deferTranslation)
        {
            // Only entities going into a block definition are accepted in this stub, and anything
            // else throws eInvalidOwnerObject or eNotAnEntity. The host also clones symbol table
            // records such as blocks or layers into their table.
            var owner = id.Target as BlockTableRecord ?? throw new Runtime.Exception(ErrorStatus.InvalidInput, "eInvalidOwnerObject");
            foreach (ObjectId src in identifiers)
            {
                var e = src.Target as Entity ?? throw new Runtime.Exception(ErrorStatus.InvalidInput, "eNotAnEntity");
                var copier = new XrefLoader(src.Database, this, n => n, cloning);
                // Only the given entities are recorded in the mapping, and deferTranslation is
                // ignored; the host's mapping also holds the objects cloned along with them.
                mapping.Pairs[src] = copier.CopyEntity(e, owner).ObjectId;
            }
        }
    }

    /// <summary>Copies entities from one drawing into a block of another, with the symbols they use.</summary>
    internal sealed class XrefLoader
    {
        readonly Database _src, _dst;
        readonly Func<string, string> _name;
        readonly DuplicateRecordCloning _dup;
        readonly Dictionary<long, long> _map = new Dictionary<long, long>();
        string _xrefName, _srcFile;
        List<string> _chain;

        internal XrefLoader(Database src, Database dst, Func<string, string> name, DuplicateRecordCloning dup) { _src = src; _dst = dst; _name = name; _dup = dup; }

        static readonly string[] KeptNames = { "0", "Defpoints", "ByLayer", "ByBlock", "Continuous" };

        internal static IEnumerable<SymbolTable> Tables(Database db)
            => new[] { db.BlockTableId, db.LayerTableId, db.TextStyleTableId, db.LinetypeTableId, db.DimStyleTableId }.Select(i => i.Target as SymbolTable).Where(t => t != null);

        internal static string FilePath(string path) => Path.DirectorySeparatorChar == '/' ? (path ?? "").Replace('\\', '/') : path ?? "";

        /// <summary>The xref's file: its path against the given folder, else where the host looks for it.</summary>
        internal static string Find(string path, string folder, Database db)
        {
            var p = FilePath(path);
            if (p.Length == 0) return null;
            if (!Path.IsPathRooted(p) && !string.IsNullOrEmpty(folder) && File.Exists(Path.Combine(folder, p))) return Path.GetFullPath(Path.Combine(folder, p));
            if (Path.IsPathRooted(p)) return File.Exists(p) ? Path.GetFullPath(p) : null;
            try { return HostApplicationServices.Current.FindFile(p, db, FindFileHint.XRefDrawing); }
            catch (Runtime.Exception) { return null; }
        }

        internal static void Clear(BlockTableRecord b)
        {
            foreach (var e in b.Entities().ToList()) e.Erase();
            b.EntityHandles.Clear();
        }

        internal static void Load(Database host, BlockTableRecord xref)
            => Load(host, xref, string.IsNullOrEmpty(host.Filename) ? "" : Path.GetDirectoryName(host.Filename), new List<string> { string.IsNullOrEmpty(host.Filename) ? "" : Path.GetFullPath(host.Filename) });

        /// <summary>Reads the xref's file into its definition; a file already in the chain of parents is circular and not loaded.</summary>
        static void Load(Database host, BlockTableRecord xref, string folder, List<string> chain)
        {
            Clear(xref);
            var file = Find(xref.PathName, folder, host);
            if (file == null) { xref.LoadStatus = XrefStatus.FileNotFound; return; }
            if (chain.Contains(file, StringComparer.OrdinalIgnoreCase)) { xref.LoadStatus = XrefStatus.Unresolved; return; }
            using (var src = new Database(false, true))
            {
                src.ReadDwgFile(file, FileShare.Read, true, "");
                var loader = new XrefLoader(src, host, n => KeptNames.Contains(n, StringComparer.OrdinalIgnoreCase) ? n : xref.Name + "|" + n, DuplicateRecordCloning.Ignore)
                {
                    _xrefName = xref.Name, _srcFile = file, _chain = chain.Append(file).ToList(),
                };
                foreach (var e in ((BlockTableRecord)SymbolUtilityServices.GetBlockModelSpaceId(src).Target).Entities().ToList()) loader.CopyEntity(e, xref);
            }
            xref.LoadStatus = XrefStatus.Resolved;
        }

        internal Entity CopyEntity(Entity e, BlockTableRecord owner)
        {
            var c = (Entity)e.Clone();
            c.Layer = Name(_src.LayerTableId, _dst.LayerTableId, e.Layer);
            c.Linetype = Name(_src.LinetypeTableId, _dst.LinetypeTableId, e.Linetype);
            foreach (var app in c.XDataMap.Keys) if (!_dst.HasRegApp(app)) ((SymbolTable)_dst.RegAppTableId.Target).Add(new RegAppTableRecord { Name = app });
            if (c is DBText t) t.TextStyleH = Record(_dst.TextStyleTableId, _src.Lookup(t.TextStyleH) as SymbolTableRecord);
            if (c is MText m) m.TextStyleH = Record(_dst.TextStyleTableId, _src.Lookup(m.TextStyleH) as SymbolTableRecord);
            if (c is BlockReference br)
            {
                br.BlockTableRecordH = Record(_dst.BlockTableId, _src.Lookup(br.BlockTableRecordH) as SymbolTableRecord);
                br.AttributeHandles = new List<long>();
                if (br.BlockTableRecordH == 0) return c; // a reference to a nested xref that is not carried
            }
            owner.AppendEntity(c);
            _map[e.H] = c.H;
            if (c is BlockReference r)
                foreach (var a in ((BlockReference)e).AttributeHandles.Select(h => _src.Lookup(h) as AttributeReference).Where(a => a != null))
                    r.AttributeCollection.AppendAttribute(CopyAttribute(a));
            return c;
        }

        AttributeReference CopyAttribute(AttributeReference a)
        {
            var c = (AttributeReference)a.Clone();
            c.Layer = Name(_src.LayerTableId, _dst.LayerTableId, a.Layer);
            c.TextStyleH = Record(_dst.TextStyleTableId, _src.Lookup(a.TextStyleH) as SymbolTableRecord);
            return c;
        }

        string Name(ObjectId srcTable, ObjectId dstTable, string name)
        {
            var rec = (srcTable.Target as SymbolTable)?.GetIdOrNull(name).Target as SymbolTableRecord;
            return rec == null ? name : ((SymbolTableRecord)_dst.Lookup(Record(dstTable, rec))).Name;
        }

        /// <summary>The destination record for a source record, copied on first use; 0 for none.</summary>
        long Record(ObjectId dstTableId, SymbolTableRecord src)
        {
            if (src == null) return 0;
            if (_map.TryGetValue(src.H, out var done)) return done;
            var table = (SymbolTable)dstTableId.Target;
            var block = src as BlockTableRecord;
            if (block != null && block.IsLayout) return 0;
            if (block != null && block.IsFromExternalReference && _xrefName != null) return NestedXref(table, block);
            string name = block != null && block.IsAnonymous ? "*U" + _dst.NextHandle : _name(src.Name);
            var existing = table.GetIdOrNull(name).Target as SymbolTableRecord;
            bool refill = existing != null && _xrefName != null && existing is BlockTableRecord;
            if (existing != null && (_dup == DuplicateRecordCloning.Ignore || KeptNames.Contains(name, StringComparer.OrdinalIgnoreCase)) && !refill)
                return _map[src.H] = existing.H;
            SymbolTableRecord rec = existing;
            if (refill) Clear((BlockTableRecord)existing);
            else
            {
                rec = (SymbolTableRecord)src.Clone();
                rec.Name = existing == null ? name : BoundName(table, "|" + name);
                if (rec is BlockTableRecord nb) nb.EntityHandles = new List<long>();
                if (rec is LayerTableRecord l) l.LinetypeH = Record(_dst.LinetypeTableId, _src.Lookup(l.LinetypeH) as SymbolTableRecord);
                table.Add(rec);
            }
            _map[src.H] = rec.H;
            if (rec is BlockTableRecord b) foreach (var e in block.Entities().ToList()) CopyEntity(e, b);
            return rec.H;
        }

        /// <summary>A nested xref: "XREF|NESTED", loaded from its path against the parent xref's folder.</summary>
        long NestedXref(SymbolTable table, BlockTableRecord src)
        {
            var file = Find(src.PathName, Path.GetDirectoryName(_srcFile), _src);
            if (src.IsFromOverlayReference || file != null && _chain.Contains(file, StringComparer.OrdinalIgnoreCase)) return _map[src.H] = 0;
            string name = _xrefName + "|" + src.Name;
            var rec = table.GetIdOrNull(name).Target as BlockTableRecord;
            if (rec == null) { rec = new BlockTableRecord { Name = name }; table.Add(rec); }
            rec.PathName = src.PathName; rec.IsUnloaded = src.IsUnloaded;
            _map[src.H] = rec.H;
            if (!rec.IsUnloaded) Load(_dst, rec, Path.GetDirectoryName(_srcFile), _chain);
            return rec.H;
        }

        /// <summary>"X|name" as bound: "X$0$name", the number raised until the name is free.</summary>
        internal static string BoundName(SymbolTable table, string name)
        {
            for (int n = 0; ; n++)
            {
                var s = name.Replace("|", "$" + n + "$");
                if (!table.Has(s)) return s;
            }
        }

        internal static void Rename(Database db, SymbolTableRecord rec, string name)
        {
            string old = rec.Name;
            rec.Name = name;
            foreach (var e in db.Objects.Values.OfType<Entity>())
            {
                if (rec is LayerTableRecord && string.Equals(e.Layer, old, StringComparison.OrdinalIgnoreCase)) e.Layer = name;
                if (rec is LinetypeTableRecord && string.Equals(e.Linetype, old, StringComparison.OrdinalIgnoreCase)) e.Linetype = name;
            }
        }

        /// <summary>Points every user of rec at the host's record of the same name, and erases rec.</summary>
        internal static void Merge(Database db, SymbolTableRecord rec, SymbolTableRecord into)
        {
            Rename(db, rec, into.Name);
            foreach (var o in db.Objects.Values)
            {
                if (o is DBText t && t.TextStyleH == rec.H) t.TextStyleH = into.H;
                if (o is MText m && m.TextStyleH == rec.H) m.TextStyleH = into.H;
                if (o is LayerTableRecord l && l.LinetypeH == rec.H) l.LinetypeH = into.H;
            }
            rec.Erase();
        }
    }
}
