// Stand-in for the CAD host's drawing database (Autodesk.AutoCAD.DatabaseServices), written from
// what the project's files call; not the maker's code. A drawing is kept in memory as objects keyed
// by handle, and saved and read as JSON (DwgFile.cs) in files named .dwg.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Keeps a drawing in memory as objects in a dictionary keyed by handle; an ObjectId pairs a
    /// database with a handle and is looked up again on each use, and table and dictionary ids come
    /// from handles kept in Header. Erase, UpgradeOpen, AddObject and opening for write call
    /// TransactionManager.NoteWrite, which has each open transaction that has no snapshot yet take
    /// one of the whole drawing. A transaction that ends without Commit restores its snapshot and
    /// ends inner transactions with it, and a committed one that wrote sets Modified.
    /// </summary>
    public enum OpenMode { ForRead = 0, ForWrite = 1, ForNotify = 2 }

    public partial struct Handle
    {
        public Handle(long value) { Value = value; }
        public long Value { get; }
        public override string ToString() => Value.ToString("X");
        public static bool operator ==(Handle a, Handle b) => a.Value == b.Value;
        public static bool operator !=(Handle a, Handle b) => a.Value != b.Value;
        public override bool Equals(object o) => o is Handle h && h.Value == Value;
        public override int GetHashCode() => Value.GetHashCode();
    }

    public partial struct ObjectId : IComparable<ObjectId>
    {
        internal readonly Database Db;
        internal readonly long H;
        internal ObjectId(Database db, long handle) { Db = handle == 0 ? null : db; H = handle; }
        public static ObjectId Null => default;
        public bool IsNull => Db == null;
        public bool IsValid => Db != null && Db.Objects.ContainsKey(H);
        public bool IsErased => Db?.Lookup(H)?.IsErased ?? false;
        /// <summary>
        /// Only the object's own flag counts here; in AutoCAD an object is also effectively erased
        /// when its owner is erased.
        /// </summary>
        public bool IsEffectivelyErased => IsErased;
        public bool IsResident => IsValid;
        public bool IsWellBehaved => IsValid;
        public Handle Handle => new Handle(H);
        public Database Database => Db;
        public Database OriginalDatabase => Db;
        public RXClass ObjectClass => RXClass.GetClass(Db?.Lookup(H)?.GetType() ?? typeof(DBObject));
        internal DBObject Target => Db?.Lookup(H);
        public DBObject GetObject(OpenMode mode) => GetObject(mode, false, false);
        public DBObject GetObject(OpenMode mode, bool openErased) => GetObject(mode, openErased, false);
        /// <summary>
        /// Opens with no active transaction in this stub; in AutoCAD, ObjectId.GetObject needs a
        /// top transaction and throws without one.
        /// </summary>
        public DBObject GetObject(OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
            => Db == null ? throw new Runtime.Exception(ErrorStatus.NullObjectId) : Db.TransactionManager.GetObject(this, mode, openErased, forceOpenOnLockedLayer);
        [Obsolete] public DBObject Open(OpenMode mode) => GetObject(mode, false, false);
        [Obsolete] public DBObject Open(OpenMode mode, bool openErased) => GetObject(mode, openErased, false);
        public int CompareTo(ObjectId other) => H.CompareTo(other.H);
        public static bool operator ==(ObjectId a, ObjectId b) => a.Db == b.Db && a.H == b.H;
        public static bool operator !=(ObjectId a, ObjectId b) => !(a == b);
        public override bool Equals(object o) => o is ObjectId id && id == this;
        public override int GetHashCode() => H.GetHashCode();
        public long OldIdPtr => H;
        public override string ToString() => $"({H})";
    }

    public partial class ObjectIdCollection : IEnumerable
    {
        readonly List<ObjectId> _ids = new List<ObjectId>();
        public ObjectIdCollection() { }
        public ObjectIdCollection(ObjectId[] ids) { _ids.AddRange(ids); }
        public int Count => _ids.Count;
        public ObjectId this[int i] { get => _ids[i]; set => _ids[i] = value; }
        public int Add(ObjectId id) { _ids.Add(id); return _ids.Count - 1; }
        public void Remove(ObjectId id) => _ids.Remove(id);
        public void RemoveAt(int i) => _ids.RemoveAt(i);
        public bool Contains(ObjectId id) => _ids.Contains(id);
        public int IndexOf(ObjectId id) => _ids.IndexOf(id);
        public void Clear() => _ids.Clear();
        public void CopyTo(ObjectId[] array, int index) => _ids.CopyTo(array, index);
        public IEnumerator GetEnumerator() => _ids.GetEnumerator();
    }

    /// <summary>Base of every object in a drawing. Data members are settable properties; these are what is saved.</summary>
    public partial class DBObject : RXObject
    {
        [JsonProperty] internal long H;
        [JsonProperty] internal long OwnerH;
        [JsonIgnore] public Database Database { get; internal set; }
        [JsonIgnore] internal OpenMode OpenedAs = OpenMode.ForWrite;
        public Dictionary<string, List<TypedValue>> XDataMap { get; set; } = new Dictionary<string, List<TypedValue>>(StringComparer.OrdinalIgnoreCase);
        public long ExtensionDictionaryH { get; set; }
        public bool IsErased { get; set; }

        [JsonIgnore] public ObjectId ObjectId => Database == null ? ObjectId.Null : new ObjectId(Database, H);
        [JsonIgnore] public Handle Handle => new Handle(H);
        [JsonIgnore] public ObjectId OwnerId { get => new ObjectId(Database, OwnerH); set => OwnerH = value.H; }
        [JsonIgnore] public bool IsNewObject { get; internal set; }
        [JsonIgnore] public bool IsWriteEnabled => OpenedAs == OpenMode.ForWrite;
        [JsonIgnore] public bool IsReadEnabled => true;
        [JsonIgnore] public bool IsNotifyEnabled => OpenedAs == OpenMode.ForNotify;
        /// <summary>
        /// Always true here, whatever was done to the object; in AutoCAD it tells whether the
        /// object was changed while open.
        /// </summary>
        [JsonIgnore] public bool IsModified => true;
        [JsonIgnore] public bool IsAProxy => this is ProxyEntity;
        [JsonIgnore] public ObjectId ExtensionDictionary => new ObjectId(Database, ExtensionDictionaryH);

        public void UpgradeOpen() { Database?.TransactionManager.NoteWrite(); OpenedAs = OpenMode.ForWrite; }
        public void DowngradeOpen() { OpenedAs = OpenMode.ForRead; }
        public void UpgradeFromNotify() => UpgradeOpen();
        public void DowngradeToNotify(bool wasWritable) { }
        public void Erase() => Erase(true);
        public virtual void Erase(bool erasing) { Database?.TransactionManager.NoteWrite(); IsErased = erasing; }
        /// <summary>
        /// Close does nothing here; in AutoCAD it closes an object opened with Open.
        /// </summary>
        public void Close() { }
        public void Cancel() { }

        public void CreateExtensionDictionary()
        {
            if (ExtensionDictionaryH != 0 || Database == null) return;
            var d = new DBDictionary();
            Database.AddObject(d, ObjectId);
            ExtensionDictionaryH = d.H;
        }

        [JsonIgnore]
        public ResultBuffer XData
        {
            get
            {
                if (XDataMap.Count == 0) return null;
                var rb = new ResultBuffer();
                foreach (var kv in XDataMap) { rb.Add(new TypedValue((int)DxfCode.ExtendedDataRegAppName, kv.Key)); foreach (var v in kv.Value) rb.Add(v); }
                return rb;
            }
            set
            {
                // As the host does, each application's part is replaced; an application with no data after its name is removed.
                if (value == null) return;
                string app = null; List<TypedValue> cur = null;
                var parts = new List<KeyValuePair<string, List<TypedValue>>>();
                foreach (TypedValue tv in value)
                {
                    if (tv.TypeCode == (int)DxfCode.ExtendedDataRegAppName)
                    {
                        app = Convert.ToString(tv.Value); cur = new List<TypedValue>();
                        parts.Add(new KeyValuePair<string, List<TypedValue>>(app, cur));
                        if (Database != null && !Database.HasRegApp(app)) throw new Runtime.Exception(ErrorStatus.NotInDatabase, "eRegappIdNotFound");
                    }
                    else cur?.Add(tv);
                }
                foreach (var p in parts) { if (p.Value.Count == 0) XDataMap.Remove(p.Key); else XDataMap[p.Key] = p.Value; }
            }
        }

        public ResultBuffer GetXDataForApplication(string appName)
        {
            if (!XDataMap.TryGetValue(appName, out var list)) return null;
            var rb = new ResultBuffer(new TypedValue((int)DxfCode.ExtendedDataRegAppName, appName));
            foreach (var v in list) rb.Add(v);
            return rb;
        }

        /// <summary>A deep copy not yet in any database.</summary>
        public virtual object Clone()
        {
            var copy = DwgFile.CloneObject(this);
            copy.H = 0; copy.OwnerH = 0; copy.Database = null; copy.ExtensionDictionaryH = 0;
            return copy;
        }

        /// <summary>Called after the object and every other object of a read drawing are in place.</summary>
        internal virtual void OnLoaded() { }
    }

    public enum DxfCode
    {
        Invalid = -9999, Start = 0, Text = 1, XRefPath = 1, BlockName = 2, AttributeTag = 2, ShapeName = 2, SymbolTableRecordName = 2, Operator = -4,
        LayerName = 8, ViewportVisibility = 67, Handle = 5, Real = 40, Int16 = 70, Int32 = 90, Bool = 290, ExtendedDataAsciiString = 1000,
        ExtendedDataRegAppName = 1001, ExtendedDataControlString = 1002, ExtendedDataLayerName = 1003, ExtendedDataBinaryChunk = 1004,
        ExtendedDataHandle = 1005, ExtendedDataXCoordinate = 1010, ExtendedDataReal = 1040, ExtendedDataDist = 1041, ExtendedDataScale = 1042,
        ExtendedDataInteger16 = 1070, ExtendedDataInteger32 = 1071, Color = 62, LinetypeName = 6, TextString = 1, XTextString = 3,
        SoftPointerId = 330, HardPointerId = 340, SoftOwnershipId = 350, HardOwnershipId = 360, Subclass = 100, ControlString = 102, LayoutName = 410,
    }

    public partial struct TypedValue
    {
        [JsonConstructor] public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public TypedValue(int typeCode) : this(typeCode, null) { }
        public short TypeCode { get; }
        [JsonConverter(typeof(TypedValueConverter))] public object Value { get; }
        public override string ToString() => $"({TypeCode},{Value})";
    }

    public partial class ResultBuffer : RXObject, IEnumerable
    {
        readonly List<TypedValue> _values = new List<TypedValue>();
        public ResultBuffer() { }
        public ResultBuffer(params TypedValue[] values) { _values.AddRange(values); }
        public void Add(TypedValue v) => _values.Add(v);
        public void Add(object v) => _values.Add((TypedValue)v);
        public TypedValue[] AsArray() => _values.ToArray();
        public IEnumerator GetEnumerator() => _values.GetEnumerator();
    }

    public partial class Database : RXObject
    {
        internal Dictionary<long, DBObject> Objects = new Dictionary<long, DBObject>();
        internal long NextHandle = 1;
        TransactionManager _tm;

        /// <summary>The handle the next new object gets.</summary>
        public Handle Handseed => new Handle(NextHandle);

        public Database() : this(true, true) { }
        /// <summary>
        /// The second argument is ignored here; in AutoCAD it decides whether the new database is
        /// tied to the current document.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            if (buildDefaultDrawing) DwgFile.BuildDefault(this);
        }

        /// <summary>Header values: the table and dictionary handles, system variables kept with the drawing.</summary>
        public Dictionary<string, object> Header { get; set; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal DBObject Lookup(long h) => Objects.TryGetValue(h, out var o) ? o : null;
        internal ObjectId IdOf(long h) => new ObjectId(this, h);
        internal long HeaderHandle(string key) => Header.TryGetValue(key, out var v) && v != null ? Convert.ToInt64(v) : 0;
        internal ObjectId HeaderId(string key) => IdOf(HeaderHandle(key));

        internal ObjectId AddObject(DBObject o, ObjectId owner)
        {
            TransactionManager.NoteWrite();
            if (o.H == 0 || Objects.ContainsKey(o.H)) o.H = NextHandle++;
            else NextHandle = Math.Max(NextHandle, o.H + 1);
            o.Database = this;
            o.OwnerH = owner.H;
            o.IsNewObject = true;
            Objects[o.H] = o;
            return o.ObjectId;
        }

        public TransactionManager TransactionManager => _tm ??= new TransactionManager(this);
        public string Filename { get; set; } = "";
        /// <summary>DBMOD's bit 1: a committed transaction wrote to the drawing since it was read or saved.</summary>
        internal bool Modified;
        public string OriginalFileName => Filename;

        public ObjectId BlockTableId => HeaderId("BlockTable");
        public ObjectId LayerTableId => HeaderId("LayerTable");
        public ObjectId TextStyleTableId => HeaderId("TextStyleTable");
        public ObjectId LinetypeTableId => HeaderId("LinetypeTable");
        public ObjectId RegAppTableId => HeaderId("RegAppTable");
        public ObjectId DimStyleTableId => HeaderId("DimStyleTable");
        public ObjectId ViewTableId => HeaderId("ViewTable");
        public ObjectId UcsTableId => HeaderId("UcsTable");
        public ObjectId ViewportTableId => HeaderId("ViewportTable");
        public ObjectId NamedObjectsDictionaryId => HeaderId("NamedObjects");
        public ObjectId LayoutDictionaryId => HeaderId("LayoutDictionary");
        public ObjectId PlotSettingsDictionaryId => HeaderId("PlotSettingsDictionary");
        public ObjectId GroupDictionaryId => HeaderId("GroupDictionary");
        public ObjectId PlotStyleNameDictionaryId => HeaderId("PlotStyleNameDictionary");

        public ObjectId Clayer { get => HeaderId("CLAYER"); set => Header["CLAYER"] = value.H; }
        public ObjectId Textstyle { get => HeaderId("TEXTSTYLE"); set => Header["TEXTSTYLE"] = value.H; }
        public ObjectId Celtype { get => HeaderId("CELTYPE"); set => Header["CELTYPE"] = value.H; }

        /// <summary>Model space while TILEMODE is 1, else the current layout's paper space block.</summary>
        public ObjectId CurrentSpaceId
        {
            get
            {
                if (TileMode) return SymbolUtilityServices.GetBlockModelSpaceId(this);
                var layout = HeaderId("CurrentLayout").Target as Layout;
                return layout?.BlockTableRecordId ?? SymbolUtilityServices.GetBlockPaperSpaceId(this);
            }
        }
        /// <summary>
        /// Always null here; in AutoCAD it gives the paper space viewport of the current layout.
        /// </summary>
        public ObjectId PaperSpaceVportId => ObjectId.Null;

        internal T Get<T>(string name, T fallback) => Header.TryGetValue(name, out var v) && v != null ? (T)Convert.ChangeType(v, typeof(T)) : fallback;
        public bool TileMode { get => Get("TILEMODE", 1) != 0; set => Header["TILEMODE"] = value ? 1 : 0; }
        public UnitsValue Insunits { get => (UnitsValue)Get("INSUNITS", 4); set => Header["INSUNITS"] = (int)value; }
        public double Ltscale { get => Get("LTSCALE", 1.0); set => Header["LTSCALE"] = value; }
        public double Textsize { get => Get("TEXTSIZE", 2.5); set => Header["TEXTSIZE"] = value; }
        public bool Pdmode => false;
        /// <summary>
        /// These are fixed world values here, whatever the drawing holds; AutoCAD reads them from
        /// the current UCS.
        /// </summary>
        public Point3d Ucsorg => Point3d.Origin;
        public Vector3d Ucsxdir => Vector3d.XAxis;
        public Vector3d Ucsydir => Vector3d.YAxis;

        public Point3d Extmin => ComputeExtents().MinPoint;
        public Point3d Extmax => ComputeExtents().MaxPoint;
        /// <summary>
        /// Does nothing here, since Extmin and Extmax are worked out from model space entities on
        /// each read; in AutoCAD it updates the stored extents.
        /// </summary>
        public void UpdateExt(bool bestFit) { }

        Extents3d ComputeExtents()
        {
            var ext = new Extents3d(Point3d.Origin, Point3d.Origin);
            bool any = false;
            var ms = SymbolUtilityServices.GetBlockModelSpaceId(this).Target as BlockTableRecord;
            foreach (var e in ms?.Entities() ?? Enumerable.Empty<Entity>())
            {
                if (!e.TryGetExtents(out var x)) continue;
                if (!any) { ext = x; any = true; } else ext.AddExtents(x);
            }
            return ext;
        }

        internal bool HasRegApp(string name) => (RegAppTableId.Target as SymbolTable)?.Has(name) ?? false;

        public static Database FromHandleOwner(Database db) => db;
        public override void Dispose() { base.Dispose(); }
    }

    public enum UnitsValue { Undefined = 0, Inches = 1, Feet = 2, Millimeters = 4, Centimeters = 5, Meters = 6 }

    public enum DwgVersion { Current = 33, AC1015 = 23, AC1018 = 25, AC1021 = 27, AC1024 = 29, AC1027 = 31, AC1032 = 33, Newest = 33, MC0To0 = 0 }

    public static partial class SymbolUtilityServices
    {
        public const string LayerZeroName = "0";
        public const string LinetypeContinuousName = "Continuous";
        public const string BlockModelSpaceName = "*Model_Space";
        public const string BlockPaperSpaceName = "*Paper_Space";
        public static ObjectId GetBlockModelSpaceId(Database db) => (db.BlockTableId.Target as BlockTable)?.GetIdOrNull(BlockModelSpaceName) ?? ObjectId.Null;
        public static ObjectId GetBlockPaperSpaceId(Database db) => (db.BlockTableId.Target as BlockTable)?.GetIdOrNull(BlockPaperSpaceName) ?? ObjectId.Null;
        public static ObjectId GetLayerZeroId(Database db) => (db.LayerTableId.Target as LayerTable)?.GetIdOrNull(LayerZeroName) ?? ObjectId.Null;
        public static bool IsBlockModelSpaceName(string name) => string.Equals(name, BlockModelSpaceName, StringComparison.OrdinalIgnoreCase);
        public static bool IsBlockPaperSpaceName(string name) => name != null && name.StartsWith(BlockPaperSpaceName, StringComparison.OrdinalIgnoreCase);
        public static bool IsLayerZeroName(string name) => name == "0";
        public static string RepairSymbolName(string name, bool allowVerticalBar)
        {
            var bad = "<>/\\\":;?*,=`" + (allowVerticalBar ? "" : "|");
            return new string((name ?? "").Select(c => bad.IndexOf(c) >= 0 ? '_' : c).ToArray());
        }
        public static void ValidateSymbolName(string name, bool allowVerticalBar)
        {
            if (string.IsNullOrWhiteSpace(name) || RepairSymbolName(name, allowVerticalBar) != name)
                throw new Runtime.Exception(ErrorStatus.InvalidInput, "eInvalidInput");
        }
    }

    public partial class Transaction : RXObject
    {
        internal readonly TransactionManager Manager;
        internal string Snapshot;
        internal bool Committed;
        internal Transaction(TransactionManager m) { Manager = m; }
        public TransactionManager TransactionManager => Manager;
        public DBObject GetObject(ObjectId id, OpenMode mode) => Manager.GetObject(id, mode, false, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => Manager.GetObject(id, mode, openErased, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer) => Manager.GetObject(id, mode, openErased, forceOpenOnLockedLayer);
        /// <summary>
        /// With add true nothing happens here, because AddObject has already put the object in the
        /// drawing; in AutoCAD this call hands the new object to the transaction.
        /// </summary>
        public void AddNewlyCreatedDBObject(DBObject obj, bool add) { if (!add && obj.Database != null) obj.Database.Objects.Remove(obj.H); }
        public void Commit() { Committed = true; Manager.End(this); }
        public void Abort() { Manager.End(this); }
        public override void Dispose() { if (!IsDisposed) { if (!Committed) Abort(); base.Dispose(); } }
    }

    /// <summary>A transaction like the others (in this stand-in objects are not opened and closed one by one).</summary>
    public sealed partial class OpenCloseTransaction : Transaction
    {
        internal OpenCloseTransaction(TransactionManager m) : base(m) { }
    }

    /// <summary>
    /// Transactions nest. A transaction that ends without Commit puts the drawing back as it was
    /// before its first write (a snapshot is taken then).
    /// </summary>
    public partial class TransactionManager : RXObject
    {
        readonly Database _db;
        readonly List<Transaction> _stack = new List<Transaction>();
        internal TransactionManager(Database db) { _db = db; }
        public int NumberOfActiveTransactions => _stack.Count;
        public Transaction TopTransaction => _stack.Count == 0 ? null : _stack[_stack.Count - 1];
        public Transaction StartTransaction() { var t = new Transaction(this); _stack.Add(t); return t; }
        public OpenCloseTransaction StartOpenCloseTransaction() { var t = new OpenCloseTransaction(this); _stack.Add(t); return t; }
        public void QueueForGraphicsFlush() { }
        public void FlushGraphics() { }
        public void EnableGraphicsFlush(bool enable) { }
        public void AddNewlyCreatedDBObject(DBObject obj, bool add) => TopTransaction?.AddNewlyCreatedDBObject(obj, add);

        internal void NoteWrite()
        {
            foreach (var t in _stack) if (t.Snapshot == null) t.Snapshot = DwgFile.SnapshotObjects(_db);
        }

        internal void End(Transaction t)
        {
            int i = _stack.IndexOf(t);
            if (i < 0) return;
            // Ending an outer transaction ends the inner ones with it.
            for (int k = _stack.Count - 1; k > i; k--) End(_stack[k]);
            _stack.RemoveAt(i);
            if (!t.Committed && t.Snapshot != null) DwgFile.RestoreObjects(_db, t.Snapshot);
            if (t.Committed && t.Snapshot != null) _db.Modified = true;
        }

        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => GetObject(id, mode, openErased, false);
        /// <summary>
        /// Works with no transaction open in this stub; AutoCAD's TransactionManager.GetObject
        /// throws when there is no top transaction.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            if (id.IsNull) throw new Runtime.Exception(ErrorStatus.NullObjectId, "eNullObjectId");
            var db = id.Db;
            var o = db.Lookup(id.H) ?? throw new Runtime.Exception(ErrorStatus.InvalidInput, "eInvalidInput");
            if (o.IsErased && !openErased) throw new Runtime.Exception(ErrorStatus.WasErased, "eWasErased");
            if (mode == OpenMode.ForWrite)
            {
                if (!forceOpenOnLockedLayer && o is Entity e && e.IsOnLockedLayer()) throw new Runtime.Exception(ErrorStatus.OnLockedLayer, "eOnLockedLayer");
                db.TransactionManager.NoteWrite();
            }
            o.OpenedAs = mode;
            return o;
        }
    }

    public partial struct Extents3d
    {
        [JsonConstructor] public Extents3d(Point3d minPoint, Point3d maxPoint) { MinPoint = minPoint; MaxPoint = maxPoint; }
        public Point3d MinPoint { get; private set; }
        public Point3d MaxPoint { get; private set; }
        public void AddPoint(Point3d p)
        {
            MinPoint = new Point3d(Math.Min(MinPoint.X, p.X), Math.Min(MinPoint.Y, p.Y), Math.Min(MinPoint.Z, p.Z));
            MaxPoint = new Point3d(Math.Max(MaxPoint.X, p.X), Math.Max(MaxPoint.Y, p.Y), Math.Max(MaxPoint.Z, p.Z));
        }
        public void AddExtents(Extents3d e) { AddPoint(e.MinPoint); AddPoint(e.MaxPoint); }
        public void Set(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }
        public void TransformBy(Matrix3d m)
        {
            var pts = new[] { MinPoint, MaxPoint, new Point3d(MinPoint.X, MaxPoint.Y, MinPoint.Z), new Point3d(MaxPoint.X, MinPoint.Y, MinPoint.Z) }.Select(p => p.TransformBy(m)).ToArray();
            MinPoint = MaxPoint = pts[0];
            foreach (var p in pts) AddPoint(p);
        }
        public override string ToString() => $"({MinPoint},{MaxPoint})";
    }

    public partial struct Extents2d
    {
        public Extents2d(Point2d min, Point2d max) { MinPoint = min; MaxPoint = max; }
        public Extents2d(double minX, double minY, double maxX, double maxY) : this(new Point2d(minX, minY), new Point2d(maxX, maxY)) { }
        public Point2d MinPoint { get; }
        public Point2d MaxPoint { get; }
    }

    public partial class HostApplicationServices
    {
        public static HostApplicationServices Current { get; set; } = new HostApplicationServices();
        public static Database WorkingDatabase { get; set; }
        /// <summary>
        /// Looks only at the given path, then at the file name in the drawing's folder and in the
        /// current folder; AutoCAD also searches its support paths.
        /// </summary>
        public virtual string FindFile(string fileName, Database database, FindFileHint hint)
        {
            if (System.IO.File.Exists(fileName)) return System.IO.Path.GetFullPath(fileName);
            var name = System.IO.Path.GetFileName(fileName.Replace('\\', '/'));
            foreach (var dir in new[] { System.IO.Path.GetDirectoryName(database?.Filename ?? ""), Environment.CurrentDirectory })
            {
                if (string.IsNullOrEmpty(dir)) continue;
                var p = System.IO.Path.Combine(dir, name);
                if (System.IO.File.Exists(p)) return p;
            }
            throw new Runtime.Exception(ErrorStatus.FileNotFound, "eFileNotFound");
        }
    }

    public enum FindFileHint { Default = 0, FontFile = 1, CompiledShapeFile = 2, TrueTypeFontFile = 3, EmbeddedImageFile = 4, XRefDrawing = 5, PatternFile = 6, ArxApplication = 7, FontMapFile = 8 }
}
