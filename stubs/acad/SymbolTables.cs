// Stand-in for the CAD host's symbol tables, dictionaries and layouts, written from what the
// project's files call; not the maker's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract partial class SymbolTable : DBObject, IEnumerable
    {
        /// <summary>Record handles in the order they were added.</summary>
        public List<long> RecordHandles { get; set; } = new List<long>();

        internal IEnumerable<SymbolTableRecord> Records(bool includeErased = false)
            => RecordHandles.Select(h => Database.Lookup(h) as SymbolTableRecord).Where(r => r != null && (includeErased || !r.IsErased));

        internal ObjectId GetIdOrNull(string name)
        {
            var r = Records().FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            return r?.ObjectId ?? ObjectId.Null;
        }

        public bool Has(string name) => !GetIdOrNull(name).IsNull;
        public bool Has(ObjectId id) => RecordHandles.Contains(id.H) && id.Db == Database;
        public ObjectId this[string name] => GetIdOrNull(name) is var id && !id.IsNull ? id : throw new Runtime.Exception(ErrorStatus.KeyNotFound, "eKeyNotFound");

        public ObjectId Add(SymbolTableRecord record)
        {
            if (Database == null) throw new Runtime.Exception(ErrorStatus.NoDatabase);
            if (Has(record.Name)) throw new Runtime.Exception(ErrorStatus.DuplicateRecordName, "eDuplicateRecordName");
            var id = Database.AddObject(record, ObjectId);
            RecordHandles.Add(record.H);
            return id;
        }

        /// <summary>
        /// Returns the same table in this stub, so enumerating it still skips erased records; in
        /// the host, IncludingErased gives a view whose enumeration also yields erased ones.
        /// </summary>
        [JsonIgnore] public SymbolTable IncludingErased => this;
        public IEnumerator GetEnumerator() => Records().Select(r => r.ObjectId).ToList().GetEnumerator();
    }

    public abstract partial class SymbolTableRecord : DBObject
    {
        public string Name { get; set; } = "";
        [JsonIgnore] public bool IsDependent => Name.Contains("|");
        /// <summary>
        /// Always true in this stub, while the host reports false for a dependent record whose xref
        /// is not resolved.
        /// </summary>
        [JsonIgnore] public bool IsResolved => true;
    }

    public partial class BlockTable : SymbolTable { }
    public partial class LayerTable : SymbolTable { }
    public partial class TextStyleTable : SymbolTable { }
    public partial class LinetypeTable : SymbolTable { }
    public partial class RegAppTable : SymbolTable { }
    public partial class DimStyleTable : SymbolTable { }
    public partial class ViewTable : SymbolTable { }
    public partial class UcsTable : SymbolTable { }
    public partial class ViewportTable : SymbolTable { }

    public partial class RegAppTableRecord : SymbolTableRecord { }
    public partial class DimStyleTableRecord : SymbolTableRecord { }
    public partial class LinetypeTableRecord : SymbolTableRecord
    {
        public string AsciiDescription { get; set; } = "";
        public string Comments { get; set; } = "";
    }

    public partial class LayerTableRecord : SymbolTableRecord
    {
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByAci, 7);
        public bool IsOff { get; set; }
        public bool IsFrozen { get; set; }
        public bool IsLocked { get; set; }
        public bool IsPlottable { get; set; } = true;
        public bool IsHidden { get; set; }
        public LineWeight LineWeight { get; set; } = LineWeight.ByLineWeightDefault;
        public long LinetypeH { get; set; }
        public string Description { get; set; } = "";
        [JsonIgnore] public ObjectId LinetypeObjectId { get => Database.IdOf(LinetypeH); set => LinetypeH = value.H; }
        /// <summary>
        /// Always true in this stub; the host's IsUsed tells whether anything uses the layer, and
        /// it is only meaningful after the database has generated usage data.
        /// </summary>
        [JsonIgnore] public bool IsUsed => true;
    }

    public partial class TextStyleTableRecord : SymbolTableRecord
    {
        public string FileName { get; set; } = "txt.shx";
        public string BigFontFileName { get; set; } = "";
        public double TextSize { get; set; }
        public double XScale { get; set; } = 1;
        public double ObliquingAngle { get; set; }
        public bool IsShapeFile { get; set; }
        public bool IsVertical { get; set; }
        public GraphicsInterface.FontDescriptor Font { get; set; } = new GraphicsInterface.FontDescriptor("", false, false, 0, 0);
    }

    public partial class AbstractViewTableRecord : SymbolTableRecord
    {
        public Point2d CenterPoint { get; set; }
        public double Height { get; set; } = 297;
        public double Width { get; set; } = 420;
        public Point3d Target { get; set; }
        public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
        public double ViewTwist { get; set; }
        public double LensLength { get; set; } = 50;
    }
    public partial class ViewTableRecord : AbstractViewTableRecord { }
    public partial class ViewportTableRecord : AbstractViewTableRecord { }

    public partial class UcsTableRecord : SymbolTableRecord
    {
        public Point3d Origin { get; set; }
        public Vector3d XAxis { get; set; } = Vector3d.XAxis;
        public Vector3d YAxis { get; set; } = Vector3d.YAxis;
    }

    public partial class BlockTableRecord : SymbolTableRecord, IEnumerable
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";
        public List<long> EntityHandles { get; set; } = new List<long>();
        public Point3d Origin { get; set; }
        public string Comments { get; set; } = "";
        public long LayoutH { get; set; }
        public UnitsValue Units { get; set; } = UnitsValue.Millimeters;
        public bool Explodable { get; set; } = true;
        public BlockScaling BlockScaling { get; set; }

        [JsonIgnore] public ObjectId LayoutId { get => Database.IdOf(LayoutH); set => LayoutH = value.H; }
        [JsonIgnore] public bool IsLayout => Name.StartsWith("*Model_Space", StringComparison.OrdinalIgnoreCase) || Name.StartsWith("*Paper_Space", StringComparison.OrdinalIgnoreCase);
        [JsonIgnore] public bool IsAnonymous => Name.StartsWith("*") && !IsLayout;
        [JsonIgnore] public bool HasAttributeDefinitions => Entities().OfType<AttributeDefinition>().Any();
        /// <summary>
        /// Always false in this stub, so no block counts as dynamic; the host reports true for a
        /// block that carries dynamic parameters.
        /// </summary>
        [JsonIgnore] public bool IsDynamicBlock => false;

        internal IEnumerable<Entity> Entities()
            => EntityHandles.Select(h => Database.Lookup(h) as Entity).Where(e => e != null && !e.IsErased);

        public ObjectId AppendEntity(Entity entity)
        {
            if (Database == null) throw new Runtime.Exception(ErrorStatus.NoDatabase);
            if (entity.Database != null && entity.Database.Objects.ContainsKey(entity.H)) throw new Runtime.Exception(ErrorStatus.InvalidInput, "already in a database");
            var id = Database.AddObject(entity, ObjectId);
            EntityHandles.Add(entity.H);
            entity.OnAppended();
            return id;
        }

        /// <summary>
        /// Both arguments are ignored here, and only references whose own block is this one are
        /// returned. In the host, passing false for directOnly also returns references that reach
        /// this block through other blocks.
        /// </summary>
        public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity)
        {
            var ids = new ObjectIdCollection();
            foreach (var br in Database.Objects.Values.OfType<BlockReference>())
                if (!br.IsErased && br.BlockTableRecordH == H && br.OwnerH != 0) ids.Add(br.ObjectId);
            return ids;
        }
        /// <summary>
        /// Always empty in this stub, which fits no block being dynamic; the host lists the
        /// anonymous blocks made from a dynamic block.
        /// </summary>
        public ObjectIdCollection GetAnonymousBlockIds() => new ObjectIdCollection();

        public IEnumerator GetEnumerator() => Entities().Select(e => e.ObjectId).ToList().GetEnumerator();
        [JsonIgnore] public BlockTableRecord IncludingErased => this;
    }

    public enum BlockScaling { Any = 0, Uniform = 1 }

    public partial class DBDictionary : DBObject, IEnumerable
    {
        public Dictionary<string, long> Entries { get; set; } = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        public int Count => Entries.Count(kv => Database?.Lookup(kv.Value) is DBObject o && !o.IsErased);
        public bool Contains(string key) => Entries.TryGetValue(key, out var h) && Database?.Lookup(h) is DBObject o && !o.IsErased;
        public bool Contains(ObjectId id) => Entries.ContainsValue(id.H);
        public ObjectId GetAt(string key) => Contains(key) ? Database.IdOf(Entries[key]) : throw new Runtime.Exception(ErrorStatus.KeyNotFound, "eKeyNotFound");
        public ObjectId SetAt(string key, DBObject value)
        {
            if (value.Database == null) Database.AddObject(value, ObjectId);
            else { Database.TransactionManager.NoteWrite(); value.OwnerH = H; }
            Entries[key] = value.H;
            return value.ObjectId;
        }
        public void Remove(string key) => Entries.Remove(key);
        public void Remove(ObjectId id) { foreach (var k in Entries.Where(kv => kv.Value == id.H).Select(kv => kv.Key).ToList()) Entries.Remove(k); }
        public string NameAt(ObjectId id) => Entries.FirstOrDefault(kv => kv.Value == id.H).Key;
        public IEnumerator GetEnumerator()
            => Entries.Where(kv => Database?.Lookup(kv.Value) is DBObject o && !o.IsErased).Select(kv => new DBDictionaryEntry(kv.Key, Database.IdOf(kv.Value))).ToList().GetEnumerator();
    }

    public partial struct DBDictionaryEntry
    {
        public DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; m_value = value; }
        readonly ObjectId m_value;
        public string Key { get; }
        public ObjectId Value { get; }
    }

    public partial class Xrecord : DBObject
    {
        public List<TypedValue> DataValues { get; set; } = new List<TypedValue>();
        [JsonIgnore] public ResultBuffer Data { get => DataValues.Count == 0 ? null : new ResultBuffer(DataValues.ToArray()); set => DataValues = value == null ? new List<TypedValue>() : value.AsArray().ToList(); }
    }

    public partial class Layout : PlotSettings
    {
        public Layout() : base(false) { }
        public string LayoutName { get; set; } = "";
        public int TabOrder { get; set; }
        public long BlockH { get; set; }
        public Point2d Limmin { get; set; }
        public Point2d Limmax { get; set; } = new Point2d(420, 297);
        [JsonIgnore] public ObjectId BlockTableRecordId { get => Database.IdOf(BlockH); set => BlockH = value.H; }
        [JsonIgnore] public bool TabSelected => Database?.HeaderHandle("CurrentLayout") == H;

        public ObjectIdCollection GetViewports()
        {
            var ids = new ObjectIdCollection();
            if (Database.Lookup(BlockH) is BlockTableRecord btr)
                foreach (var vp in btr.Entities().OfType<Viewport>()) ids.Add(vp.ObjectId);
            return ids;
        }
    }

    public partial class PlotSettings : DBObject
    {
        public PlotSettings(bool modelType) { ModelType = modelType; }
        public bool ModelType { get; set; }
        public string PlotSettingsName { get; set; } = "";
    }
}
