// Stand-in for the CAD host's command line (Autodesk.AutoCAD.EditorInput), written from what the
// project's files call; not the maker's code. Messages go to standard output; prompts take their
// answers from the host's input (Host.cs): a point is "x,y[,z]", an entity pick is a point and picks
// what lies there, an empty line is Enter, "*Cancel*" cancels.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { Cancel = -5002, None = 5000, Error = -5001, Keyword = -5005, OK = 5100, Modeless = 5027, Other = 5028 }

    public partial class PromptResult
    {
        internal PromptResult(PromptStatus status, string text = "") { Status = status; StringResult = text; }
        public PromptStatus Status { get; }
        public string StringResult { get; }
    }
    public partial class PromptPointResult : PromptResult { internal PromptPointResult(PromptStatus s, Point3d p, string kw = "") : base(s, kw) { Value = p; } public Point3d Value { get; } }
    public partial class PromptEntityResult : PromptResult { internal PromptEntityResult(PromptStatus s, ObjectId id, Point3d p, string kw = "") : base(s, kw) { ObjectId = id; PickedPoint = p; } public ObjectId ObjectId { get; } public Point3d PickedPoint { get; } }
    public partial class PromptDoubleResult : PromptResult { internal PromptDoubleResult(PromptStatus s, double v, string kw = "") : base(s, kw) { Value = v; } public double Value { get; } }
    public partial class PromptIntegerResult : PromptResult { internal PromptIntegerResult(PromptStatus s, int v, string kw = "") : base(s, kw) { Value = v; } public int Value { get; } }
    public partial class PromptSelectionResult : PromptResult { internal PromptSelectionResult(PromptStatus s, SelectionSet v) : base(s) { Value = v; } public SelectionSet Value { get; } }

    public partial class KeywordCollection : IEnumerable
    {
        readonly List<Keyword> _items = new List<Keyword>();
        public void Add(string globalName) => Add(globalName, globalName, globalName);
        public void Add(string globalName, string localName) => Add(globalName, localName, localName);
        public void Add(string globalName, string localName, string displayName) => _items.Add(new Keyword { GlobalName = globalName, LocalName = localName, DisplayName = displayName });
        /// <summary>
        /// The visible and enabled flags are dropped here, so each keyword keeps true for both,
        /// unlike AutoCAD, which stores the values passed.
        /// </summary>
        public void Add(string globalName, string localName, string displayName, bool visible, bool enabled) => Add(globalName, localName, displayName);
        public string Default { get; set; }
        public int Count => _items.Count;
        public void Clear() => _items.Clear();
        /// <summary>
        /// Only the whole local or global name matches in this stub, while AutoCAD also accepts a
        /// keyword's abbreviation.
        /// </summary>
        internal string Match(string input) => _items.FirstOrDefault(k => string.Equals(k.LocalName, input, StringComparison.OrdinalIgnoreCase) || string.Equals(k.GlobalName, input.TrimStart('_'), StringComparison.OrdinalIgnoreCase))?.GlobalName;
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }
    public partial class Keyword { public string GlobalName { get; set; } public string LocalName { get; set; } public string DisplayName { get; set; } public bool Visible { get; set; } = true; public bool Enabled { get; set; } = true; }

    public partial class PromptOptions
    {
        public PromptOptions(string message) { Message = message; }
        public string Message { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
        public bool AppendKeywordsToMessage { get; set; } = true;
        public bool AllowNone { get; set; }
        public bool AllowArbitraryInput { get; set; }
        public void SetMessageAndKeywords(string messageAndKeywords, string globalKeywords)
        {
            Message = messageAndKeywords;
            foreach (var k in (globalKeywords ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) Keywords.Add(k);
        }
    }
    public partial class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message) : base(message) { }
        public PromptPointOptions(string message, string globalKeywords) : base(message) { SetMessageAndKeywords(message, globalKeywords); }
        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
        public bool UseDashedLine { get; set; }
        public bool LimitsChecked { get; set; }
    }
    public partial class PromptCornerOptions : PromptPointOptions
    {
        public PromptCornerOptions(string message, Point3d basePoint) : base(message) { BasePoint = basePoint; UseBasePoint = true; }
    }
    public partial class PromptEntityOptions : PromptOptions
    {
        public PromptEntityOptions(string message) : base(message) { }
        internal readonly List<(Type type, bool exact)> Allowed = new List<(Type, bool)>();
        internal string RejectMessage = "\n选择的对象类型无效。";
        /// <summary>
        /// AllowObjectOnLockedLayer is never read, so GetEntity here accepts entities on locked
        /// layers, which AutoCAD rejects unless this is true.
        /// </summary>
        public bool AllowObjectOnLockedLayer { get; set; }
        public void SetRejectMessage(string message) => RejectMessage = message;
        /// <summary>
        /// Here a class can be added before any SetRejectMessage call, falling back on the preset
        /// message, whereas AutoCAD throws when AddAllowedClass comes first.
        /// </summary>
        public void AddAllowedClass(Type type, bool exactMatch) => Allowed.Add((type, exactMatch));
        public void RemoveAllowedClass(Type type) => Allowed.RemoveAll(a => a.type == type);
    }
    public partial class PromptStringOptions : PromptOptions
    {
        public PromptStringOptions(string message) : base(message) { }
        /// <summary>
        /// AllowSpaces is never read: GetString takes the whole input line, spaces included, while
        /// AutoCAD ends the string at a space unless this is true.
        /// </summary>
        public bool AllowSpaces { get; set; }
        public string DefaultValue { get; set; } = "";
        public bool UseDefaultValue { get; set; }
    }
    public partial class PromptKeywordOptions : PromptOptions
    {
        public PromptKeywordOptions(string message) : base(message) { }
        public PromptKeywordOptions(string message, string globalKeywords) : base(message) { SetMessageAndKeywords(message, globalKeywords); }
    }
    public partial class PromptDoubleOptions : PromptOptions
    {
        public PromptDoubleOptions(string message) : base(message) { }
        public double DefaultValue { get; set; }
        /// <summary>
        /// UseDefaultValue is not read by Prompt: Enter gives None carrying DefaultValue only when
        /// AllowNone is set and otherwise asks again, while AutoCAD returns OK with the default.
        /// </summary>
        public bool UseDefaultValue { get; set; }
        /// <summary>
        /// AllowNegative and AllowZero are never checked by GetDouble here, so a negative or zero
        /// entry comes back OK; AutoCAD rejects such input and asks again when they are false.
        /// </summary>
        public bool AllowNegative { get; set; } = true;
        public bool AllowZero { get; set; } = true;
    }
    public partial class PromptIntegerOptions : PromptOptions
    {
        public PromptIntegerOptions(string message) : base(message) { }
        public int DefaultValue { get; set; }
        public bool UseDefaultValue { get; set; }
        public bool AllowNegative { get; set; } = true;
        public bool AllowZero { get; set; } = true;
        /// <summary>
        /// The limits and the negative and zero flags are never checked by GetInteger here, unlike
        /// AutoCAD, which asks again for a value outside them.
        /// </summary>
        public int LowerLimit { get; set; } = int.MinValue;
        public int UpperLimit { get; set; } = int.MaxValue;
    }
    public partial class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; }
        public string MessageForRemoval { get; set; }
        public bool SingleOnly { get; set; }
        public bool SinglePickInSpace { get; set; }
        /// <summary>
        /// RejectObjectsOnLockedLayers is never read by GetSelection, so objects on locked layers
        /// are still selected, unlike AutoCAD, which leaves them out when it is true.
        /// </summary>
        public bool RejectObjectsOnLockedLayers { get; set; }
        public bool AllowDuplicates { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
    }

    public partial class SelectedObject
    {
        public SelectedObject(ObjectId id) { ObjectId = id; }
        public ObjectId ObjectId { get; }
    }

    public partial class SelectionSet : IEnumerable
    {
        readonly List<ObjectId> _ids;
        internal SelectionSet(IEnumerable<ObjectId> ids) { _ids = ids.Distinct().ToList(); }
        public int Count => _ids.Count;
        public SelectedObject this[int i] => new SelectedObject(_ids[i]);
        public ObjectId[] GetObjectIds() => _ids.ToArray();
        public static SelectionSet FromObjectIds(ObjectId[] ids) => new SelectionSet(ids);
        public IEnumerator GetEnumerator() => _ids.Select(i => new SelectedObject(i)).ToList().GetEnumerator();
    }

    public partial class SelectionFilter
    {
        public SelectionFilter(TypedValue[] values) { Values = values; }
        internal TypedValue[] Values { get; }

        static bool Like(string value, string pattern)
            => pattern.Split(',').Any(p => System.Text.RegularExpressions.Regex.IsMatch(value ?? "", "^" + System.Text.RegularExpressions.Regex.Escape(p.Trim()).Replace("\\*", ".*").Replace("\\?", ".") + "$", System.Text.RegularExpressions.RegexOptions.IgnoreCase));

        /// <summary>Every entity-type (0), layer (8), block name (2) and layout (410) condition must hold.</summary>
        internal bool Matches(Entity e)
        {
            foreach (var v in Values ?? new TypedValue[0])
            {
                var s = Convert.ToString(v.Value, CultureInfo.InvariantCulture);
                switch (v.TypeCode)
                {
                    case 0: if (!Like(e.GetRXClass().DxfName, s) && !(s.Equals("POLYLINE", StringComparison.OrdinalIgnoreCase) && e is Polyline)) return false; break;
                    case 8: if (!Like(e.Layer, s)) return false; break;
                    case 2: if (!(e is BlockReference br) || !Like(br.Name, s)) return false; break;
                    case 410: if (!Like(Editor.LayoutNameOf(e), s)) return false; break;
                }
            }
            return true;
        }
    }

    public partial class Editor
    {
        readonly Document _doc;
        internal Editor(Document doc) { _doc = doc; }
        public Document Document => _doc;
        internal ObjectId[] Implied = new ObjectId[0];
        public Matrix3d CurrentUserCoordinateSystem { get; set; } = Matrix3d.Identity;
        /// <summary>
        /// Fixed at true, as IsDragging is fixed at false, in this stub; AutoCAD reports whether a
        /// command or a drag is actually in progress.
        /// </summary>
        public bool IsQuiescent => true;
        public bool IsDragging => false;
        public bool UseCommandLineInterface => true;

        public void WriteMessage(string message) => Host.Write(message);
        public void WriteMessage(string format, params object[] args) => Host.Write(args == null || args.Length == 0 ? format : string.Format(format, args));
        /// <summary>
        /// These display and space-switching calls do nothing here, unlike AutoCAD, where they
        /// redraw the screen, sync viewports or change the active space.
        /// </summary>
        public void Regen() { }
        public void UpdateScreen() { }
        public void UpdateTiledViewportsFromDatabase() { }
        public void UpdateTiledViewportsInDatabase() { }
        public void SwitchToModelSpace() { }
        public void SwitchToPaperSpace() { }
        public void PostCommandPrompt() { }

        // The view is kept per drawing, in its *Active viewport record.
        ViewportTableRecord ActiveVport => (_doc.Database.ViewportTableId.Target as SymbolTable)?.Records().OfType<ViewportTableRecord>().FirstOrDefault();
        public ViewTableRecord GetCurrentView()
        {
            var v = ActiveVport;
            return new ViewTableRecord { CenterPoint = v?.CenterPoint ?? new Point2d(210, 148.5), Height = v?.Height ?? 297, Width = v?.Width ?? 420, Target = v?.Target ?? Point3d.Origin, ViewDirection = v?.ViewDirection ?? Vector3d.ZAxis, ViewTwist = v?.ViewTwist ?? 0 };
        }
        public void SetCurrentView(ViewTableRecord view)
        {
            var v = ActiveVport;
            if (v == null) return;
            v.CenterPoint = view.CenterPoint; v.Height = view.Height; v.Width = view.Width; v.Target = view.Target; v.ViewDirection = view.ViewDirection; v.ViewTwist = view.ViewTwist;
        }

        string Ask(PromptOptions o)
        {
            var msg = o.Message ?? "";
            Host.Write(msg.StartsWith("\n") ? msg : "\n" + msg);
            var input = Host.NextInput();
            Host.Write(" " + input);
            return input;
        }

        static bool TryParsePoint(string s, out Point3d p)
        {
            var parts = s.Split(',');
            var v = new double[3];
            p = default;
            if (parts.Length < 2 || parts.Length > 3) return false;
            for (int i = 0; i < parts.Length; i++) if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) return false;
            p = new Point3d(v[0], v[1], v[2]);
            return true;
        }

        /// <summary>Reads answers until one fits: a value, a keyword, Enter (when allowed) or a cancel.</summary>
        T Prompt<T>(PromptOptions o, Func<string, T> parse, Func<PromptStatus, string, T> make) where T : PromptResult
        {
            while (true)
            {
                var input = Ask(o);
                if (input == null || input == Host.CancelInput) return make(PromptStatus.Cancel, "");
                if (input.Length == 0) { if (o.AllowNone || o is PromptKeywordOptions || o is PromptStringOptions || o.GetType() == typeof(PromptEntityOptions)) return make(PromptStatus.None, ""); continue; }
                var kw = o.Keywords.Match(input);
                if (kw != null) return make(PromptStatus.Keyword, kw);
                var r = parse(input);
                if (r != null) return r;
                if (o.AllowArbitraryInput) return make(PromptStatus.Keyword, input);
                Host.Write("\n无效输入。");
            }
        }

        public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));
        public PromptPointResult GetPoint(PromptPointOptions o)
            => Prompt(o, s => TryParsePoint(s, out var p) ? new PromptPointResult(PromptStatus.OK, p) : null, (st, kw) => new PromptPointResult(st, default, kw));
        public PromptPointResult GetCorner(string message, Point3d basePoint) => GetCorner(new PromptCornerOptions(message, basePoint));
        public PromptPointResult GetCorner(PromptCornerOptions o) => GetPoint(o);
        public PromptDoubleResult GetDouble(PromptDoubleOptions o)
            => Prompt(o, s => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? new PromptDoubleResult(PromptStatus.OK, d) : null, (st, kw) => new PromptDoubleResult(st, o.DefaultValue, kw));
        public PromptDoubleResult GetDistance(PromptDistanceOptions o) => GetDouble(o);
        public PromptIntegerResult GetInteger(PromptIntegerOptions o)
            => Prompt(o, s => int.TryParse(s, out var d) ? new PromptIntegerResult(PromptStatus.OK, d) : null, (st, kw) => new PromptIntegerResult(st, o.DefaultValue, kw));
        public PromptIntegerResult GetInteger(string message) => GetInteger(new PromptIntegerOptions(message));
        public PromptResult GetString(string message) => GetString(new PromptStringOptions(message));
        public PromptResult GetString(PromptStringOptions o)
        {
            // Keywords on the options are not matched here, so a typed keyword comes back as plain
            // text with status OK, where AutoCAD returns it with status Keyword.
            var input = Ask(o);
            if (input == null || input == Host.CancelInput) return new PromptResult(PromptStatus.Cancel);
            if (input.Length == 0 && o.UseDefaultValue) input = o.DefaultValue;
            return new PromptResult(PromptStatus.OK, input);
        }
        public PromptResult GetKeywords(string message, params string[] globalKeywords)
        {
            var o = new PromptKeywordOptions(message);
            foreach (var k in globalKeywords) o.Keywords.Add(k);
            return GetKeywords(o);
        }
        public PromptResult GetKeywords(PromptKeywordOptions o)
        {
            var r = Prompt(o, s => null, (st, kw) => new PromptResult(st, kw));
            if (r.Status == PromptStatus.None && o.Keywords.Default != null) return new PromptResult(PromptStatus.OK, o.Keywords.Default);
            return r.Status == PromptStatus.Keyword ? new PromptResult(PromptStatus.OK, r.StringResult) : r;
        }

        internal static string LayoutNameOf(Entity e) => (e.OwnerId.Target is BlockTableRecord b && b.LayoutId.Target is Layout l) ? l.LayoutName : "";

        IEnumerable<Entity> SpaceEntities() => (_doc.Database.CurrentSpaceId.Target as BlockTableRecord)?.Entities() ?? Enumerable.Empty<Entity>();

        /// <summary>The entity nearest the point, within a pick box of 1% of the drawing's size (at least 1 unit); the smaller one on a tie.</summary>
        internal Entity Pick(Point3d p)
        {
            var all = SpaceEntities().Where(e => e.Visible).ToList();
            double size = 100;
            var boxes = all.Select(e => e.TryGetExtents(out var x) ? x : (Extents3d?)null).Where(x => x.HasValue).ToList();
            if (boxes.Count > 0) size = Math.Max(boxes.Max(b => b.Value.MaxPoint.X) - boxes.Min(b => b.Value.MinPoint.X), boxes.Max(b => b.Value.MaxPoint.Y) - boxes.Min(b => b.Value.MinPoint.Y));
            double tol = Math.Max(1, size * 0.01);
            return all.Select(e => (e, d: e.PickDistance(p), a: e.TryGetExtents(out var x) ? (x.MaxPoint.X - x.MinPoint.X) * (x.MaxPoint.Y - x.MinPoint.Y) : 0))
                .Where(t => t.d <= tol).OrderBy(t => Math.Round(t.d, 6)).ThenBy(t => t.a).Select(t => t.e).FirstOrDefault();
        }

        public PromptEntityResult GetEntity(string message) => GetEntity(new PromptEntityOptions(message));
        public PromptEntityResult GetEntity(PromptEntityOptions o)
        {
            while (true)
            {
                var r = Prompt(o, s => TryParsePoint(s, out var p) ? new PromptEntityResult(PromptStatus.OK, ObjectId.Null, p) : null, (st, kw) => new PromptEntityResult(st, ObjectId.Null, default, kw));
                if (r.Status != PromptStatus.OK) return r;
                var e = Pick(r.PickedPoint);
                if (e == null) { Host.Write("\n未选择对象。"); continue; }
                if (o.Allowed.Count > 0 && !o.Allowed.Any(a => a.exact ? e.GetType() == a.type : a.type.IsInstanceOfType(e))) { Host.Write(o.RejectMessage); continue; }
                return new PromptEntityResult(PromptStatus.OK, e.ObjectId, r.PickedPoint);
            }
        }

        static bool Inside(Extents3d x, Point3d a, Point3d b) => x.MinPoint.X >= Math.Min(a.X, b.X) - 1e-9 && x.MaxPoint.X <= Math.Max(a.X, b.X) + 1e-9 && x.MinPoint.Y >= Math.Min(a.Y, b.Y) - 1e-9 && x.MaxPoint.Y <= Math.Max(a.Y, b.Y) + 1e-9;
        static bool Crosses(Extents3d x, Point3d a, Point3d b) => x.MaxPoint.X >= Math.Min(a.X, b.X) && x.MinPoint.X <= Math.Max(a.X, b.X) && x.MaxPoint.Y >= Math.Min(a.Y, b.Y) && x.MinPoint.Y <= Math.Max(a.Y, b.Y);

        PromptSelectionResult Select(Func<Extents3d, bool> test, SelectionFilter filter, IEnumerable<Entity> from = null)
        {
            var ids = (from ?? SpaceEntities()).Where(e => (filter == null || filter.Matches(e)) && e.TryGetExtents(out var x) && test(x)).Select(e => e.ObjectId).ToList();
            return ids.Count == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }

        public PromptSelectionResult SelectWindow(Point3d p1, Point3d p2) => SelectWindow(p1, p2, null);
        public PromptSelectionResult SelectWindow(Point3d p1, Point3d p2, SelectionFilter filter) => Select(x => Inside(x, p1, p2), filter);
        public PromptSelectionResult SelectCrossingWindow(Point3d p1, Point3d p2) => SelectCrossingWindow(p1, p2, null);
        public PromptSelectionResult SelectCrossingWindow(Point3d p1, Point3d p2, SelectionFilter filter) => Select(x => Crosses(x, p1, p2), filter);
        public PromptSelectionResult SelectWindowPolygon(Point3dCollection polygon, SelectionFilter filter)
        {
            var pts = polygon.Cast<Point3d>().ToList();
            return Select(x => new[] { x.MinPoint, x.MaxPoint, new Point3d(x.MinPoint.X, x.MaxPoint.Y, 0), new Point3d(x.MaxPoint.X, x.MinPoint.Y, 0) }.All(c => InPolygon(c, pts)), filter);
        }
        public PromptSelectionResult SelectCrossingPolygon(Point3dCollection polygon) => SelectCrossingPolygon(polygon, null);
        public PromptSelectionResult SelectCrossingPolygon(Point3dCollection polygon, SelectionFilter filter)
        {
            var pts = polygon.Cast<Point3d>().ToList();
            var min = new Point3d(pts.Min(p => p.X), pts.Min(p => p.Y), 0); var max = new Point3d(pts.Max(p => p.X), pts.Max(p => p.Y), 0);
            return Select(x => Crosses(x, min, max) && (InPolygon(new Point3d((x.MinPoint.X + x.MaxPoint.X) / 2, (x.MinPoint.Y + x.MaxPoint.Y) / 2, 0), pts) || new[] { x.MinPoint, x.MaxPoint, new Point3d(x.MinPoint.X, x.MaxPoint.Y, 0), new Point3d(x.MaxPoint.X, x.MinPoint.Y, 0) }.Any(c => InPolygon(c, pts)) || pts.Any(p => Inside(new Extents3d(p, p), x.MinPoint, x.MaxPoint))), filter);
        }
        static bool InPolygon(Point3d p, List<Point3d> poly)
        {
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                if ((poly[i].Y > p.Y) != (poly[j].Y > p.Y) && p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X) inside = !inside;
            return inside || poly.Any(q => q.DistanceTo(p) < 1e-9);
        }
        public PromptSelectionResult SelectAll() => SelectAll(null);
        public PromptSelectionResult SelectAll(SelectionFilter filter)
        {
            var db = _doc.Database;
            var spaces = (db.BlockTableId.Target as BlockTable).Records().OfType<BlockTableRecord>().Where(b => b.IsLayout);
            return Select(x => true, filter, spaces.SelectMany(b => b.Entities()));
        }
        public PromptSelectionResult SelectImplied() => Implied.Length == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(Implied));
        public void SetImpliedSelection(ObjectId[] ids) => Implied = ids ?? new ObjectId[0];
        public void SetImpliedSelection(SelectionSet set) => Implied = set?.GetObjectIds() ?? new ObjectId[0];

        public PromptSelectionResult GetSelection() => GetSelection(new PromptSelectionOptions(), null);
        public PromptSelectionResult GetSelection(SelectionFilter filter) => GetSelection(new PromptSelectionOptions(), filter);
        public PromptSelectionResult GetSelection(PromptSelectionOptions o) => GetSelection(o, null);
        /// <summary>Answers, one a line until an empty line: a point picks, "W p1 p2" a window, "C p1 p2" a crossing window, "ALL" everything.</summary>
        public PromptSelectionResult GetSelection(PromptSelectionOptions o, SelectionFilter filter)
        {
            if (Implied.Length > 0) { var r = new SelectionSet(Implied.Where(i => filter == null || (i.Target is Entity e && filter.Matches(e)))); Implied = new ObjectId[0]; if (r.Count > 0) return new PromptSelectionResult(PromptStatus.OK, r); }
            var ids = new List<ObjectId>();
            var po = new PromptOptions(o.MessageForAdding ?? "选择对象:");
            while (true)
            {
                var input = Ask(po);
                if (input == null || input == Host.CancelInput) return new PromptSelectionResult(PromptStatus.Cancel, null);
                if (input.Length == 0) break;
                var parts = input.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                PromptSelectionResult got = null;
                if (parts[0].Equals("ALL", StringComparison.OrdinalIgnoreCase)) got = SelectAll(filter);
                else if (parts.Length == 3 && TryParsePoint(parts[1], out var a) && TryParsePoint(parts[2], out var b))
                    got = parts[0].Equals("W", StringComparison.OrdinalIgnoreCase) ? SelectWindow(a, b, filter) : SelectCrossingWindow(a, b, filter);
                else if (TryParsePoint(input, out var p)) { var e = Pick(p); if (e != null && (filter == null || filter.Matches(e))) ids.Add(e.ObjectId); }
                if (got?.Value != null) ids.AddRange(got.Value.GetObjectIds());
                if (o.SingleOnly && ids.Count > 0) break;
            }
            return ids.Count == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }

        /// <summary>Runs host commands now, each argument one answer (points as "x,y,z").</summary>
        public void Command(params object[] parameters) => Host.RunNow(parameters.Select(Host.FormatAnswer));
    }

    public partial class PromptDistanceOptions : PromptDoubleOptions
    {
        public PromptDistanceOptions(string message) : base(message) { }
        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
    }
}
