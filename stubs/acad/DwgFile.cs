// Stand-in for the CAD host's drawing file: the stand-in's own plain format, JSON, in files named
// .dwg. Not the maker's format. Also builds the default drawing and takes the snapshots that
// aborted transactions go back to.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Writes a Database as indented JSON of its header, next handle and objects ordered by handle,
    /// naming each object by class and binding names back only to concrete DBObject types of the
    /// DatabaseServices namespace. Reading replaces the header and objects, then calls OnLoaded on
    /// each object, while the thread-static Loading database lets ObjectIds inside TypedValues be
    /// rebuilt against the database being read. The same serializer backs transaction snapshots and
    /// Clone, and BuildDefault fills a new database with its tables, standard records, named
    /// dictionaries and the Model and Layout1 layouts.
    /// </summary>
    internal class DwgContents
    {
        public string Format { get; set; } = "acad-stand-in-drawing/1";
        public Dictionary<string, object> Header { get; set; }
        public long NextHandle { get; set; }
        public List<DBObject> Objects { get; set; }
    }

    internal static class DwgFile
    {
        [ThreadStatic] internal static Database Loading;

        sealed class Binder : ISerializationBinder
        {
            static readonly Dictionary<string, Type> Types = typeof(DwgFile).Assembly.GetTypes()
                .Where(t => t.Namespace == "Autodesk.AutoCAD.DatabaseServices" && typeof(DBObject).IsAssignableFrom(t) && !t.IsAbstract)
                .ToDictionary(t => t.Name);
            public Type BindToType(string assemblyName, string typeName) => Types.TryGetValue(typeName, out var t) ? t : throw new JsonSerializationException("unknown object type " + typeName);
            public void BindToName(Type t, out string assemblyName, out string typeName) { assemblyName = null; typeName = t.Name; }
        }

        /// <summary>Objects keep only their settable data members; everything computed is left out.</summary>
        sealed class Resolver : DefaultContractResolver
        {
            // Tables, blocks and dictionaries enumerate their ids; they are still saved as objects.
            protected override JsonContract CreateContract(Type type)
                => typeof(DBObject).IsAssignableFrom(type) ? CreateObjectContract(type) : base.CreateContract(type);

            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization ms)
            {
                var props = base.CreateProperties(type, ms);
                if (!typeof(DBObject).IsAssignableFrom(type)) return props;
                return props.Where(p => p.Writable && !p.Ignored).ToList();
            }
        }

        static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Auto,
            SerializationBinder = new Binder(),
            ContractResolver = new Resolver(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            Formatting = Formatting.Indented,
        };

        internal static string Serialize(Database db) => JsonConvert.SerializeObject(new DwgContents
        {
            Header = db.Header,
            NextHandle = db.NextHandle,
            Objects = db.Objects.Values.OrderBy(o => o.H).ToList(),
        }, Settings);

        internal static void Deserialize(Database db, string json)
        {
            var prev = Loading; Loading = db;
            try
            {
                var c = JsonConvert.DeserializeObject<DwgContents>(json, Settings) ?? throw new InvalidDataException("empty drawing file");
                db.Header = new Dictionary<string, object>(c.Header ?? new Dictionary<string, object>(), StringComparer.OrdinalIgnoreCase);
                db.NextHandle = c.NextHandle;
                db.Objects = new Dictionary<long, DBObject>();
                foreach (var o in c.Objects ?? new List<DBObject>()) { o.Database = db; db.Objects[o.H] = o; db.NextHandle = Math.Max(db.NextHandle, o.H + 1); }
                foreach (var o in db.Objects.Values.ToList()) o.OnLoaded();
            }
            finally { Loading = prev; }
        }

        internal static string SnapshotObjects(Database db) => Serialize(db);
        internal static void RestoreObjects(Database db, string snapshot) => Deserialize(db, snapshot);

        internal static DBObject CloneObject(DBObject o)
        {
            var prev = Loading; Loading = o.Database;
            try { return JsonConvert.DeserializeObject<DBObject>(JsonConvert.SerializeObject(o, typeof(DBObject), Settings), Settings); }
            finally { Loading = prev; }
        }

        internal static void Save(Database db, string path)
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!Directory.Exists(dir)) throw new Runtime.Exception(Runtime.ErrorStatus.FileAccessErr, "eFileAccessErr: " + path);
            File.WriteAllText(path, Serialize(db));
        }

        internal static void Read(Database db, string path)
        {
            if (!File.Exists(path)) throw new Runtime.Exception(Runtime.ErrorStatus.FileNotFound, "eFileNotFound: " + path);
            try { Deserialize(db, File.ReadAllText(path)); }
            catch (JsonException ex) { throw new Runtime.Exception(Runtime.ErrorStatus.BadDxfSequence, "not a drawing file: " + path + " (" + ex.Message + ")"); }
        }

        static T Table<T>(Database db, string key) where T : SymbolTable, new()
        {
            var t = new T();
            db.AddObject(t, ObjectId.Null);
            db.Header[key] = t.H;
            return t;
        }

        internal static void BuildDefault(Database db)
        {
            var bt = Table<BlockTable>(db, "BlockTable");
            var lt = Table<LayerTable>(db, "LayerTable");
            var ts = Table<TextStyleTable>(db, "TextStyleTable");
            var ltt = Table<LinetypeTable>(db, "LinetypeTable");
            var ra = Table<RegAppTable>(db, "RegAppTable");
            var ds = Table<DimStyleTable>(db, "DimStyleTable");
            Table<ViewTable>(db, "ViewTable");
            Table<UcsTable>(db, "UcsTable");
            var vpt = Table<ViewportTable>(db, "ViewportTable");
            foreach (var n in new[] { "ByBlock", "ByLayer", "Continuous" }) ltt.Add(new LinetypeTableRecord { Name = n });
            lt.Add(new LayerTableRecord { Name = "0", LinetypeH = ltt.GetIdOrNull("Continuous").H });
            ts.Add(new TextStyleTableRecord { Name = "Standard" });
            ra.Add(new RegAppTableRecord { Name = "ACAD" });
            ds.Add(new DimStyleTableRecord { Name = "Standard" });
            vpt.Add(new ViewportTableRecord { Name = "*Active", CenterPoint = new Point2d(210, 148.5) });
            db.Header["CLAYER"] = lt.GetIdOrNull("0").H;
            db.Header["TEXTSTYLE"] = ts.GetIdOrNull("Standard").H;

            var nod = new DBDictionary(); db.AddObject(nod, ObjectId.Null); db.Header["NamedObjects"] = nod.H;
            foreach (var (key, header) in new[] { ("ACAD_LAYOUT", "LayoutDictionary"), ("ACAD_PLOTSETTINGS", "PlotSettingsDictionary"), ("ACAD_GROUP", "GroupDictionary"), ("ACAD_PLOTSTYLENAME", "PlotStyleNameDictionary") })
            {
                var d = new DBDictionary(); nod.SetAt(key, d); db.Header[header] = d.H;
            }
            var layouts = (DBDictionary)db.Lookup(db.HeaderHandle("LayoutDictionary"));
            foreach (var (block, name, tab) in new[] { (BlockTableRecord.ModelSpace, "Model", 0), (BlockTableRecord.PaperSpace, "Layout1", 1) })
            {
                var btr = new BlockTableRecord { Name = block };
                bt.Add(btr);
                var layout = new Layout { LayoutName = name, TabOrder = tab, BlockH = btr.H, ModelType = tab == 0 };
                layouts.SetAt(name, layout);
                btr.LayoutH = layout.H;
            }
            db.Header["CurrentLayout"] = layouts.Entries["Model"];
            db.Header["TILEMODE"] = 1;
            foreach (var o in db.Objects.Values) o.IsNewObject = false;
        }
    }

    /// <summary>Keeps a TypedValue's type through JSON: ids as handles, points as arrays.</summary>
    internal class TypedValueConverter : JsonConverter
    {
        public override bool CanConvert(Type t) => true;
        public override void WriteJson(JsonWriter w, object value, JsonSerializer s)
        {
            var o = new JObject { ["t"] = value?.GetType().Name ?? "null" };
            o["v"] = value switch
            {
                null => JValue.CreateNull(),
                ObjectId id => id.H,
                Point3d p => new JArray(p.X, p.Y, p.Z),
                Point2d p => new JArray(p.X, p.Y),
                byte[] b => Convert.ToBase64String(b),
                _ => JToken.FromObject(value),
            };
            o.WriteTo(w);
        }
        public override object ReadJson(JsonReader r, Type t, object existing, JsonSerializer s)
        {
            var o = JObject.Load(r);
            var v = o["v"];
            return (string)o["t"] switch
            {
                "null" => null,
                "ObjectId" => new ObjectId(DwgFile.Loading, (long)v),
                "Point3d" => new Point3d((double)v[0], (double)v[1], (double)v[2]),
                "Point2d" => new Point2d((double)v[0], (double)v[1]),
                "Byte[]" => Convert.FromBase64String((string)v),
                "Int16" => (short)v,
                "Int32" => (int)v,
                "Int64" => (long)v,
                "Double" => (double)v,
                "Boolean" => (bool)v,
                "Byte" => (byte)v,
                _ => (string)v,
            };
        }
    }

    public partial class Database
    {
        /// <summary>
        /// The version argument is ignored here; AutoCAD writes the file in the requested DWG
        /// version.
        /// </summary>
        public void SaveAs(string fileName, DwgVersion version) { DwgFile.Save(this, fileName); Filename = Path.GetFullPath(fileName); Modified = false; }
        public void SaveAs(string fileName, bool bBakAndRename, DwgVersion version, object security) => SaveAs(fileName, version);
        public void Save() => SaveAs(Filename, DwgVersion.Current);
        /// <summary>
        /// The share, code page and password arguments are ignored here.
        /// </summary>
        public void ReadDwgFile(string fileName, FileShare share, bool allowCPConversion, string password)
        {
            DwgFile.Read(this, fileName);
            Filename = Path.GetFullPath(fileName);
            Modified = false;
        }
        public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password) => ReadDwgFile(fileName, FileShare.Read, allowCPConversion, password);
        public void CloseInput(bool closeFile) { }
    }

    public enum FileOpenMode { OpenForReadAndReadShare = 1, OpenForReadAndWriteNoShare = 2, OpenForReadAndAllShare = 3, OpenTryForReadShare = 4 }
}
