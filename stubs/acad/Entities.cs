// Stand-in for the CAD host's entities, written from what the project's files call; not the
// maker's code. Geometry is real: extents, transforms and picking distances are computed.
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
    public enum LineWeight
    {
        ByLineWeightDefault = -3, ByBlock = -2, ByLayer = -1, LineWeight000 = 0, LineWeight005 = 5, LineWeight009 = 9, LineWeight013 = 13,
        LineWeight015 = 15, LineWeight018 = 18, LineWeight020 = 20, LineWeight025 = 25, LineWeight030 = 30, LineWeight035 = 35, LineWeight040 = 40,
        LineWeight050 = 50, LineWeight053 = 53, LineWeight060 = 60, LineWeight070 = 70, LineWeight080 = 80, LineWeight090 = 90, LineWeight100 = 100,
        LineWeight106 = 106, LineWeight120 = 120, LineWeight140 = 140, LineWeight158 = 158, LineWeight200 = 200, LineWeight211 = 211,
    }

    public abstract partial class Entity : DBObject
    {
        public string Layer { get; set; } = "0";
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        public string Linetype { get; set; } = "ByLayer";
        public double LinetypeScale { get; set; } = 1;
        public LineWeight LineWeight { get; set; } = LineWeight.ByLayer;
        public bool Visible { get; set; } = true;

        [JsonIgnore] public int ColorIndex { get => Color.ColorIndex; set => Color = Color.FromColorIndex(value == 256 ? ColorMethod.ByLayer : value == 0 ? ColorMethod.ByBlock : ColorMethod.ByAci, (short)value); }
        [JsonIgnore]
        public ObjectId LayerId
        {
            get => (Database?.LayerTableId.Target as LayerTable)?.GetIdOrNull(Layer) ?? ObjectId.Null;
            set => Layer = (value.Target as LayerTableRecord)?.Name ?? throw new Runtime.Exception(ErrorStatus.InvalidLayer, "eInvalidLayer");
        }
        [JsonIgnore] public ObjectId BlockId => OwnerId;
        [JsonIgnore] public string BlockName => (OwnerId.Target as BlockTableRecord)?.Name ?? "";
        /// <summary>
        /// Always ObjectId.Null here, and assignments are dropped, unlike AutoCAD, which gives and
        /// sets the entity's linetype record.
        /// </summary>
        [JsonIgnore] public ObjectId LinetypeId { get => ObjectId.Null; set { } }
        [JsonIgnore] public Extents3d GeometricExtents => TryGetExtents(out var e) ? e : throw new Runtime.Exception(ErrorStatus.InvalidInput, "eInvalidExtents");
        [JsonIgnore] public virtual bool IsPlanar => true;

        public void SetDatabaseDefaults() => SetDatabaseDefaults(HostApplicationServices.WorkingDatabase);
        public void SetDatabaseDefaults(Database db)
        {
            if (db?.Clayer.Target is LayerTableRecord l) Layer = l.Name;
        }
        /// <summary>
        /// Linetype scale, visibility and other properties are not copied here, though AutoCAD's
        /// SetPropertiesFrom copies them as well.
        /// </summary>
        public void SetPropertiesFrom(Entity e) { Layer = e.Layer; Color = e.Color; Linetype = e.Linetype; LineWeight = e.LineWeight; }

        internal bool IsOnLockedLayer() => LayerId.Target is LayerTableRecord l && l.IsLocked;
        internal virtual void OnAppended() { }

        /// <summary>Corners that bound the entity in its own block's coordinates.</summary>
        internal virtual IEnumerable<Point3d> BoundPoints() => Enumerable.Empty<Point3d>();

        internal virtual bool TryGetExtents(out Extents3d ext)
        {
            var pts = BoundPoints().ToList();
            ext = default;
            if (pts.Count == 0) return false;
            ext = new Extents3d(pts[0], pts[0]);
            foreach (var p in pts) ext.AddPoint(p);
            return true;
        }

        /// <summary>Distance from a pick point to what is drawn: segments for curves, the box for the rest.</summary>
        internal virtual double PickDistance(Point3d p)
        {
            if (!TryGetExtents(out var e)) return double.MaxValue;
            double dx = Math.Max(0, Math.Max(e.MinPoint.X - p.X, p.X - e.MaxPoint.X)), dy = Math.Max(0, Math.Max(e.MinPoint.Y - p.Y, p.Y - e.MaxPoint.Y));
            return Math.Sqrt(dx * dx + dy * dy);
        }

        internal static double SegmentDistance(Point3d p, Point3d a, Point3d b)
        {
            var ab = b - a; double l2 = ab.X * ab.X + ab.Y * ab.Y;
            double t = l2 == 0 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * ab.X + (p.Y - a.Y) * ab.Y) / l2));
            double x = a.X + t * ab.X - p.X, y = a.Y + t * ab.Y - p.Y;
            return Math.Sqrt(x * x + y * y);
        }

        /// <summary>
        /// An entity type without an override keeps its geometry unchanged in this stub, whereas in
        /// AutoCAD the call changes the entity's geometry.
        /// </summary>
        public virtual void TransformBy(Matrix3d m) { }
        public Entity GetTransformedCopy(Matrix3d m) { var c = (Entity)Clone(); c.TransformBy(m); return c; }

        public virtual void Explode(DBObjectCollection entitySet) { }
    }

    public partial class DBObjectCollection : IEnumerable, IDisposable
    {
        readonly List<DBObject> _items = new List<DBObject>();
        public int Count => _items.Count;
        public DBObject this[int i] => _items[i];
        public int Add(DBObject o) { _items.Add(o); return _items.Count - 1; }
        public void Remove(DBObject o) => _items.Remove(o);
        public void Clear() => _items.Clear();
        public bool Contains(DBObject o) => _items.Contains(o);
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
        public void Dispose() { }
    }

    public abstract partial class Curve : Entity
    {
        [JsonIgnore] public virtual Point3d StartPoint { get; set; }
        [JsonIgnore] public virtual Point3d EndPoint { get; set; }
        [JsonIgnore] public virtual bool Closed { get; set; }
        /// <summary>
        /// Circle does not override this, so a circle's Area is 0 here rather than pi times the
        /// radius squared; GetDistanceAtParameter likewise gives 0 for every curve in this stub.
        /// </summary>
        [JsonIgnore] public virtual double Area => 0;
        public virtual double GetDistanceAtParameter(double p) => 0;
    }

    public partial class Line : Curve
    {
        public Line() { }
        public Line(Point3d start, Point3d end) { Start = start; End = end; }
        public Point3d Start { get; set; }
        public Point3d End { get; set; }
        [JsonIgnore] public override Point3d StartPoint { get => Start; set => Start = value; }
        [JsonIgnore] public override Point3d EndPoint { get => End; set => End = value; }
        [JsonIgnore] public double Length => Start.DistanceTo(End);
        [JsonIgnore] public double Angle => new Vector2d(End.X - Start.X, End.Y - Start.Y).Angle;
        [JsonIgnore] public Vector3d Delta => End - Start;
        internal override IEnumerable<Point3d> BoundPoints() => new[] { Start, End };
        internal override double PickDistance(Point3d p) => SegmentDistance(p, Start, End);
        public override void TransformBy(Matrix3d m) { Start = Start.TransformBy(m); End = End.TransformBy(m); }
    }

    public partial class Circle : Curve
    {
        public Circle() { }
        /// <summary>
        /// The normal argument is ignored, so every circle lies in the XY plane here, unlike
        /// AutoCAD, which keeps the given normal.
        /// </summary>
        public Circle(Point3d center, Vector3d normal, double radius) { Center = center; Radius = radius; }
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        internal override IEnumerable<Point3d> BoundPoints() => new[] { Center - new Vector3d(Radius, Radius, 0), Center + new Vector3d(Radius, Radius, 0) };
        internal override double PickDistance(Point3d p) => Math.Abs(p.DistanceTo(Center) - Radius);
        public override void TransformBy(Matrix3d m) { var e = Center + Vector3d.XAxis * Radius; Center = Center.TransformBy(m); Radius = Center.DistanceTo(e.TransformBy(m)); }
    }

    public partial class Polyline : Curve
    {
        public List<Point2d> Vertices { get; set; } = new List<Point2d>();
        public List<double> Bulges { get; set; } = new List<double>();
        public bool IsClosed { get; set; }
        public double Elevation { get; set; }
        public double ConstantWidth { get; set; }
        [JsonIgnore] public Vector3d Normal => Vector3d.ZAxis;
        [JsonIgnore] public override bool Closed { get => IsClosed; set => IsClosed = value; }
        [JsonIgnore] public int NumberOfVertices => Vertices.Count;
        [JsonIgnore] public override Point3d StartPoint { get => GetPoint3dAt(0); set => SetPointAt(0, new Point2d(value.X, value.Y)); }
        [JsonIgnore] public override Point3d EndPoint { get => GetPoint3dAt(Vertices.Count - 1); set => SetPointAt(Vertices.Count - 1, new Point2d(value.X, value.Y)); }
        [JsonIgnore] public bool HasBulges => Bulges.Any(b => b != 0);
        [JsonIgnore] public bool IsOnlyLines => !HasBulges;
        [JsonIgnore]
        public double Length
        {
            get
            {
                double s = 0;
                // Bulges are ignored, so arc segments are measured as straight chords here, and
                // Area below uses the plain vertex polygon; AutoCAD measures along the arcs.
                for (int i = 0; i + 1 < Vertices.Count; i++) s += Vertices[i].GetDistanceTo(Vertices[i + 1]);
                if (IsClosed && Vertices.Count > 1) s += Vertices[Vertices.Count - 1].GetDistanceTo(Vertices[0]);
                return s;
            }
        }
        [JsonIgnore]
        public override double Area
        {
            get
            {
                double a = 0;
                for (int i = 0; i < Vertices.Count; i++) { var p = Vertices[i]; var q = Vertices[(i + 1) % Vertices.Count]; a += p.X * q.Y - q.X * p.Y; }
                return Math.Abs(a) / 2;
            }
        }

        public Polyline() { }
        public Polyline(int vertices) { }
        /// <summary>
        /// The start and end widths are dropped here, unlike AutoCAD, which stores them per vertex.
        /// </summary>
        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth) { Vertices.Insert(index, pt); Bulges.Insert(index, bulge); }
        public void RemoveVertexAt(int index) { Vertices.RemoveAt(index); Bulges.RemoveAt(index); }
        public Point2d GetPoint2dAt(int index) => Vertices[index];
        public Point3d GetPoint3dAt(int index) => new Point3d(Vertices[index].X, Vertices[index].Y, Elevation);
        public void SetPointAt(int index, Point2d pt) => Vertices[index] = pt;
        public double GetBulgeAt(int index) => Bulges.Count > index ? Bulges[index] : 0;
        public void SetBulgeAt(int index, double bulge) => Bulges[index] = bulge;
        public SegmentType GetSegmentType(int index) => GetBulgeAt(index) != 0 ? SegmentType.Arc : SegmentType.Line;

        internal override IEnumerable<Point3d> BoundPoints() => Vertices.Select((v, i) => GetPoint3dAt(i));
        internal override double PickDistance(Point3d p)
        {
            double d = double.MaxValue; int n = Vertices.Count;
            for (int i = 0; i < (IsClosed ? n : n - 1); i++) d = Math.Min(d, SegmentDistance(p, GetPoint3dAt(i), GetPoint3dAt((i + 1) % n)));
            return n == 1 ? p.DistanceTo(GetPoint3dAt(0)) : d;
        }
        public override void TransformBy(Matrix3d m)
        {
            Vertices = Vertices.Select(v => new Point3d(v.X, v.Y, Elevation).TransformBy(m)).Select(q => new Point2d(q.X, q.Y)).ToList();
        }
        public override void Explode(DBObjectCollection set)
        {
            int n = Vertices.Count;
            // Each segment becomes a Line here, bulged ones included, whereas AutoCAD turns arc
            // segments into Arc entities.
            for (int i = 0; i < (IsClosed ? n : n - 1); i++) { var l = new Line(GetPoint3dAt(i), GetPoint3dAt((i + 1) % n)); l.SetPropertiesFrom(this); set.Add(l); }
        }
    }

    public enum SegmentType { Line = 0, Arc = 1, Coincident = 2, Point = 3, Empty = 4 }

    public enum TextHorizontalMode { TextLeft = 0, TextCenter = 1, TextRight = 2, TextAlign = 3, TextMid = 4, TextFit = 5 }
    public enum TextVerticalMode { TextBase = 0, TextBottom = 1, TextVerticalMid = 2, TextTop = 3 }
    public enum AttachmentPoint { TopLeft = 1, TopCenter = 2, TopRight = 3, MiddleLeft = 4, MiddleCenter = 5, MiddleRight = 6, BottomLeft = 7, BottomCenter = 8, BottomRight = 9 }

    public partial class DBText : Entity
    {
        public string TextString { get; set; } = "";
        public Point3d Position { get; set; }
        public Point3d AlignmentPoint { get; set; }
        public double Height { get; set; } = 2.5;
        public double Rotation { get; set; }
        public double WidthFactor { get; set; } = 1;
        public double Oblique { get; set; }
        public TextHorizontalMode HorizontalMode { get; set; }
        public TextVerticalMode VerticalMode { get; set; }
        public TextHorizontalMode Justify { get => HorizontalMode; set => HorizontalMode = value; }
        public long TextStyleH { get; set; }
        [JsonIgnore] public ObjectId TextStyleId { get => Database.IdOf(TextStyleH); set => TextStyleH = value.H; }
        [JsonIgnore] public string TextStyleName => (TextStyleId.Target as TextStyleTableRecord)?.Name ?? "Standard";
        /// <summary>
        /// Does nothing in this stub; AutoCAD recomputes the text's position from its alignment
        /// point and justification.
        /// </summary>
        public void AdjustAlignment(Database db) { }

        /// <summary>A box as wide as the characters at the text's height (a CJK character counts as one height, others as 0.7).</summary>
        internal override IEnumerable<Point3d> BoundPoints()
        {
            double w = (TextString ?? "").Sum(c => c > 0x2E80 ? 1.0 : 0.7) * Height * WidthFactor;
            var origin = HorizontalMode == TextHorizontalMode.TextLeft ? Position : AlignmentPoint;
            double shift = HorizontalMode switch { TextHorizontalMode.TextCenter or TextHorizontalMode.TextMid => w / 2, TextHorizontalMode.TextRight => w, _ => 0 };
            var rot = Matrix3d.Rotation(Rotation, Vector3d.ZAxis, origin);
            return new[] { new Point3d(origin.X - shift, origin.Y, origin.Z), new Point3d(origin.X - shift + w, origin.Y, origin.Z), new Point3d(origin.X - shift + w, origin.Y + Height, origin.Z), new Point3d(origin.X - shift, origin.Y + Height, origin.Z) }.Select(p => p.TransformBy(rot));
        }
        public override void TransformBy(Matrix3d m)
        {
            var x = m.Apply(Vector3d.XAxis);
            Position = Position.TransformBy(m); AlignmentPoint = AlignmentPoint.TransformBy(m);
            Height *= x.Length; Rotation += Math.Atan2(x.Y, x.X);
        }
    }

    public partial class MText : Entity
    {
        public string Contents { get; set; } = "";
        public Point3d Location { get; set; }
        public double TextHeight { get; set; } = 2.5;
        public double Width { get; set; }
        public double Rotation { get; set; }
        public AttachmentPoint Attachment { get; set; } = AttachmentPoint.TopLeft;
        public long TextStyleH { get; set; }
        [JsonIgnore] public ObjectId TextStyleId { get => Database.IdOf(TextStyleH); set => TextStyleH = value.H; }
        /// <summary>The contents without format codes.</summary>
        [JsonIgnore] public string Text => System.Text.RegularExpressions.Regex.Replace(Contents ?? "", @"\\[A-Za-z][^;\\]*;|[{}]|\\P", m => m.Value == "\\P" ? "\n" : "");
        internal override IEnumerable<Point3d> BoundPoints()
        {
            var lines = Text.Split('\n');
            // Rotation and Attachment are not taken into account, so the box hangs down and to the
            // right from Location, unlike AutoCAD, where the extents follow both.
            double w = Width > 0 ? Width : lines.Max(l => l.Sum(c => c > 0x2E80 ? 1.0 : 0.7)) * TextHeight, h = lines.Length * TextHeight * 1.5;
            return new[] { Location, new Point3d(Location.X + w, Location.Y - h, Location.Z) };
        }
        public override void TransformBy(Matrix3d m) { var x = m.Apply(Vector3d.XAxis); Location = Location.TransformBy(m); TextHeight *= x.Length; Width *= x.Length; Rotation += Math.Atan2(x.Y, x.X); }
    }

    public partial class AttributeDefinition : DBText
    {
        public string Tag { get; set; } = "";
        public string Prompt { get; set; } = "";
        public bool Invisible { get; set; }
        public bool Constant { get; set; }
    }

    public partial class AttributeReference : DBText
    {
        public string Tag { get; set; } = "";
        public bool Invisible { get; set; }
        public void SetAttributeFromBlock(AttributeDefinition def, Matrix3d blockTransform)
        {
            Tag = def.Tag; TextString = def.TextString; Height = def.Height; Layer = def.Layer; Invisible = def.Invisible;
            Position = def.Position.TransformBy(blockTransform); AlignmentPoint = def.AlignmentPoint.TransformBy(blockTransform); HorizontalMode = def.HorizontalMode;
        }
    }

    public partial class AttributeCollection : IEnumerable
    {
        readonly BlockReference _owner;
        internal AttributeCollection(BlockReference owner) { _owner = owner; }
        public int Count => _owner.AttributeHandles.Count;
        public ObjectId this[int i] => _owner.Database.IdOf(_owner.AttributeHandles[i]);
        public ObjectId AppendAttribute(AttributeReference attr)
        {
            var id = _owner.Database.AddObject(attr, _owner.ObjectId);
            _owner.AttributeHandles.Add(attr.H);
            return id;
        }
        public IEnumerator GetEnumerator() => _owner.AttributeHandles.Select(h => _owner.Database.IdOf(h)).ToList().GetEnumerator();
    }

    public partial struct Scale3d
    {
        [JsonConstructor] public Scale3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Scale3d(double s) : this(s, s, s) { }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public bool IsProportional => X == Y && Y == Z;
        public static Scale3d operator *(Scale3d a, double d) => new Scale3d(a.X * d, a.Y * d, a.Z * d);
        public override string ToString() => $"({X},{Y},{Z})";
    }

    public partial class BlockReference : Entity
    {
        public BlockReference() { }
        public BlockReference(Point3d position, ObjectId blockTableRecord) { Position = position; BlockTableRecordH = blockTableRecord.H; }
        public Point3d Position { get; set; }
        public double Rotation { get; set; }
        public Scale3d ScaleFactors { get; set; } = new Scale3d(1);
        public long BlockTableRecordH { get; set; }
        public List<long> AttributeHandles { get; set; } = new List<long>();
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;

        [JsonIgnore] public ObjectId BlockTableRecord { get => Database.IdOf(BlockTableRecordH); set => BlockTableRecordH = value.H; }
        [JsonIgnore] public ObjectId DynamicBlockTableRecord => BlockTableRecord;
        [JsonIgnore] public ObjectId AnonymousBlockTableRecord => ObjectId.Null;
        [JsonIgnore] public string Name => (Database?.Lookup(BlockTableRecordH) as BlockTableRecord)?.Name ?? "";
        /// <summary>
        /// Dynamic blocks are not modelled: IsDynamicBlock is false, the dynamic record is the
        /// block's own, the anonymous one is Null and the property collection is empty, unlike
        /// AutoCAD for a reference to a dynamic block.
        /// </summary>
        [JsonIgnore] public bool IsDynamicBlock => false;
        [JsonIgnore] public AttributeCollection AttributeCollection => new AttributeCollection(this);
        [JsonIgnore] public Scale3d ScaleFactorsRaw => ScaleFactors;
        [JsonIgnore] public DynamicBlockReferencePropertyCollection DynamicBlockReferencePropertyCollection => new DynamicBlockReferencePropertyCollection();

        [JsonIgnore]
        public Matrix3d BlockTransform
        {
            get
            {
                var origin = (Database?.Lookup(BlockTableRecordH) as BlockTableRecord)?.Origin ?? Point3d.Origin;
                var s = new Matrix3d(new double[] { ScaleFactors.X, 0, 0, 0, 0, ScaleFactors.Y, 0, 0, 0, 0, ScaleFactors.Z, 0, 0, 0, 0, 1 });
                return Matrix3d.Displacement(Position.GetAsVector()) * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin) * s * Matrix3d.Displacement(-origin.GetAsVector());
            }
        }

        internal IEnumerable<Entity> BlockEntities() => (Database?.Lookup(BlockTableRecordH) as BlockTableRecord)?.Entities() ?? Enumerable.Empty<Entity>();

        internal override bool TryGetExtents(out Extents3d ext)
        {
            ext = default; bool any = false; var m = BlockTransform;
            var parts = BlockEntities().Where(e => !(e is AttributeDefinition)).Concat(AttributeHandles.Select(h => Database.Lookup(h) as Entity).Where(a => a != null));
            foreach (var e in parts)
            {
                if (!e.TryGetExtents(out var x)) continue;
                if (!(e is AttributeReference)) x.TransformBy(m);
                if (!any) { ext = x; any = true; } else ext.AddExtents(x);
            }
            return any;
        }

        internal override double PickDistance(Point3d p)
        {
            var local = p.TransformBy(BlockTransform.Inverse());
            var scale = Math.Abs(ScaleFactors.X);
            var d = BlockEntities().Where(e => !(e is AttributeDefinition)).Select(e => e.PickDistance(local) * scale).DefaultIfEmpty(double.MaxValue).Min();
            return d;
        }

        public override void TransformBy(Matrix3d m)
        {
            var x = m.Apply(Vector3d.XAxis);
            Position = Position.TransformBy(m); Rotation += Math.Atan2(x.Y, x.X); ScaleFactors = ScaleFactors * x.Length;
            foreach (var a in AttributeHandles.Select(h => Database?.Lookup(h) as Entity).Where(a => a != null)) a.TransformBy(m);
        }

        public override void Explode(DBObjectCollection set)
        {
            var m = BlockTransform;
            foreach (var e in BlockEntities().Where(e => !(e is AttributeDefinition))) set.Add(e.GetTransformedCopy(m));
        }

        public override void Erase(bool erasing)
        {
            base.Erase(erasing);
            foreach (var a in AttributeHandles.Select(h => Database?.Lookup(h)).Where(a => a != null)) a.IsErased = erasing;
        }
    }

    public partial class DynamicBlockReferencePropertyCollection : IEnumerable
    {
        public int Count => 0;
        public IEnumerator GetEnumerator() => Enumerable.Empty<object>().GetEnumerator();
    }

    public partial class Viewport : Entity
    {
        public Point3d CenterPoint { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public Point2d ViewCenter { get; set; }
        public double ViewHeight { get; set; } = 1;
        public Point3d ViewTarget { get; set; }
        public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
        public double TwistAngle { get; set; }
        public short Number { get; set; } = 2;
        public bool On { get; set; } = true;
        public bool Locked { get; set; }
        [JsonIgnore] public double CustomScale { get => Height / ViewHeight; set => ViewHeight = Height / value; }
        internal override IEnumerable<Point3d> BoundPoints() => new[] { CenterPoint - new Vector3d(Width / 2, Height / 2, 0), CenterPoint + new Vector3d(Width / 2, Height / 2, 0) };
        public override void TransformBy(Matrix3d m) { CenterPoint = CenterPoint.TransformBy(m); }
    }

    /// <summary>An object of a class the reading program does not know; it keeps the name of the application that made it.</summary>
    public partial class ProxyEntity : Entity
    {
        public string OriginalClassName { get; set; } = "";
        public string OriginalDxfName { get; set; } = "";
        public string ApplicationDescription { get; set; } = "";
        public Point3d Location { get; set; }
        internal override IEnumerable<Point3d> BoundPoints() => new[] { Location };
        public override void TransformBy(Matrix3d m) { Location = Location.TransformBy(m); }
    }
}
