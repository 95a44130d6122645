// Stand-in for the CAD host's plot engine (Autodesk.AutoCAD.PlottingServices: PlotFactory,
// PlotEngine, PlotInfo, PlotInfoValidator, PlotProgressDialog), written from what the project's
// files call; not the maker's code. A plot to file writes a real file: for a PDF device a PDF with
// one page of the media's size per page plotted (turned by the plot rotation), holding what the
// window shows of the layers that plot, each entity in its colour and lineweight, and the
// document's title, device and date (info dictionary and XMP metadata); for a .png/.jpg device a
// blank image of that size.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CoreApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Autodesk.AutoCAD.PlottingServices
{
    public enum MatchingPolicy { MatchDisabled = 1, MatchEnabled = 2, MatchEnabledCustom = 3, MatchEnabledTmpCustom = 4 }
    public enum PreviewEngineFlags { Plot = 1, PreviousSheet = 2, NextSheet = 4 }

    public static partial class PlotFactory
    {
        public static PlotEngine CreatePublishEngine() => new PlotEngine(false);
        /// <summary>
        /// A preview engine here shows no window and writes no file, because BeginDocument drops
        /// its file name. The host's preview engine shows the plot on screen.
        /// </summary>
        public static PlotEngine CreatePreviewEngine(int flags) => new PlotEngine(true) { PreviewFlags = (PreviewEngineFlags)flags };
    }

    public partial class PlotInfo
    {
        public ObjectId Layout { get; set; }
        public PlotSettings OverrideSettings { get; set; }
        public PlotSettings ValidatedSettings { get; internal set; }
        public bool IsValidated => ValidatedSettings != null;
    }

    public partial class PlotInfoValidator
    {
        /// <summary>
        /// The policy is never read here. Validate throws for media the device lacks whatever its
        /// value, while the host can match such media to a device size when matching is enabled.
        /// </summary>
        public MatchingPolicy MediaMatchingPolicy { get; set; } = MatchingPolicy.MatchDisabled;

        /// <summary>Settles the settings a plot uses (the override, else the layout's own) and checks device and media.</summary>
        public void Validate(PlotInfo info)
        {
            var src = info.OverrideSettings ?? info.Layout.Target as Layout ?? throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "eInvalidPlotInfo: no layout");
            var device = PlotConfig.Find(src.PlotConfigurationName) ?? throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "eInvalidPlotInfo: no plot device " + src.PlotConfigurationName);
            device.GetMediaBounds(src.CanonicalMediaName);
            var settings = new PlotSettings(src.ModelType);
            settings.CopyFrom(src);
            info.ValidatedSettings = settings;
        }
    }

    public partial class PlotPageInfo { }

    public partial class PlotProgressDialog : IDisposable
    {
        public PlotProgressDialog(bool isPreview, int numberOfSheets, bool showCancelSheetButton) { }
        public int PlotProgressPos { get; set; }
        public int LowerPlotProgressRange { get; set; }
        public int UpperPlotProgressRange { get; set; }
        public int SheetProgressPos { get; set; }
        public int LowerSheetProgressRange { get; set; }
        public int UpperSheetProgressRange { get; set; }
        public bool IsVisible { get; set; }
        /// <summary>
        /// No dialog shows here and a plot is never cancelled. The host's dialog shows progress and
        /// reports a user's cancel.
        /// </summary>
        public bool IsPlotCancelled => false;
        public void OnBeginPlot() { }
        public void OnBeginSheet() { }
        public void OnEndSheet() { }
        public void OnEndPlot() { }
        public void Dispose() { }
    }

    /// <summary>
    /// Steps must come in order: BeginPlot, BeginDocument, (BeginPage, BeginGenerateGraphics,
    /// EndGenerateGraphics, EndPage)*, EndDocument, EndPlot; a step out of order throws.
    /// </summary>
    public partial class PlotEngine : IDisposable
    {
        enum Step { Idle, Plot, Document, Page, Graphics, Drawn }
        readonly bool _preview;
        Step _step;
        string _file, _device;
        PlotInfo _pageInfo;
        readonly List<(double w, double h, string content)> _pages = new List<(double, double, string)>();

        internal PlotEngine(bool preview) { _preview = preview; }
        public bool IsBackgroundPackaging => false;

        void Move(Step from, Step to, string name)
        {
            if (_step != from) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "eInvalidPlotState: " + name + " while " + _step);
            _step = to;
        }

        public void BeginPlot(PlotProgressDialog dialog, object parameters)
        {
            Move(Step.Idle, Step.Plot, "BeginPlot");
            PlotFactory.ProcessPlotState = ProcessPlotState.ForegroundPlotting;
        }

        public void BeginDocument(PlotInfo info, string documentName, object parameters, int copies, bool plotToFile, string fileName)
        {
            if (!info.IsValidated) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "eInvalidPlotInfo: not validated");
            Move(Step.Plot, Step.Document, "BeginDocument");
            // The copies count is ignored here, and one file is written whatever it is.
            _file = plotToFile && !_preview ? fileName : null;
            _device = info.ValidatedSettings.PlotConfigurationName;
            _pages.Clear();
        }

        public void BeginPage(PlotPageInfo page, PlotInfo info, bool lastPage, object parameters)
        {
            if (!info.IsValidated) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "eInvalidPlotInfo: not validated");
            Move(Step.Document, Step.Page, "BeginPage");
            _pageInfo = info;
        }

        public void BeginGenerateGraphics(object parameters) => Move(Step.Page, Step.Graphics, "BeginGenerateGraphics");

        public void EndGenerateGraphics(object parameters)
        {
            Move(Step.Graphics, Step.Drawn, "EndGenerateGraphics");
            _pages.Add(PageOf(_pageInfo));
        }

        public void EndPage(object parameters) => Move(Step.Drawn, Step.Document, "EndPage");

        public void EndDocument(object parameters)
        {
            Move(Step.Document, Step.Plot, "EndDocument");
            if (_file == null || _pages.Count == 0) return;
            var name = _device.ToLowerInvariant();
            // A device whose name mentions png, jpg or jpeg gets a blank white image the size of
            // the first page in points, and any other device gets a PDF. The host plots through
            // the device's driver, so a raster device draws the drawing and the format follows the
            // driver, not the name.
            if (name.Contains("png") || name.Contains("jpg") || name.Contains("jpeg")) WriteImage(_file, _pages[0].w, _pages[0].h, name.Contains("png"));
            else File.WriteAllBytes(_file, Pdf(_pages, Path.GetFileNameWithoutExtension(_file), _device));
        }

        public void EndPlot(object parameters)
        {
            Move(Step.Plot, Step.Idle, "EndPlot");
            PlotFactory.ProcessPlotState = ProcessPlotState.NotPlotting;
        }

        public void Dispose() { _step = Step.Idle; PlotFactory.ProcessPlotState = ProcessPlotState.NotPlotting; }

        const double PointsPerMm = 72 / 25.4;
        static string N(double d) => d.ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>
        /// One page: the media (in points), turned a quarter for 90/270 degrees so the drawing reads
        /// upright, and the content stream of what lies in the window. The window is in the current
        /// view's display coordinates; with scale to fit it fills the page, centred if asked.
        /// </summary>
        static (double w, double h, string content) PageOf(PlotInfo info)
        {
            var s = info.ValidatedSettings;
            var size = PlotConfig.Find(s.PlotConfigurationName).GetMediaBounds(s.CanonicalMediaName).PageSize;
            bool quarter = s.PlotRotation == PlotRotation.Degrees090 || s.PlotRotation == PlotRotation.Degrees270;
            double pw = (quarter ? size.Y : size.X) * PointsPerMm, ph = (quarter ? size.X : size.Y) * PointsPerMm;

            var layout = (Layout)info.Layout.Target;
            var db = layout.Database;
            var view = CoreApp.DocumentManager.GetDocument(db)?.Editor.GetCurrentView() ?? new ViewTableRecord();
            var toDcs = (Matrix3d.Rotation(-view.ViewTwist, view.ViewDirection, view.Target) * Matrix3d.Displacement(view.Target.GetAsVector())).Inverse();
            var space = (BlockTableRecord)db.Lookup(layout.BlockH);
            var strokes = space.Entities().SelectMany(e => Strokes(e, toDcs)).ToList();

            Point2d lo, hi;
            if (s.PlotType == PlotType.Window) { lo = s.PlotWindowMin; hi = s.PlotWindowMax; }
            else
            {
                var all = strokes.SelectMany(k => k.pts).DefaultIfEmpty(Point3d.Origin).ToList();
                lo = new Point2d(all.Min(p => p.X), all.Min(p => p.Y)); hi = new Point2d(all.Max(p => p.X), all.Max(p => p.Y));
            }
            double ww = Math.Max(hi.X - lo.X, 1e-9), wh = Math.Max(hi.Y - lo.Y, 1e-9);
            // Without scale to fit, one drawing unit plots as one millimetre here; the layout's
            // custom or standard scale is not applied as the host would apply it.
            double k = s.UseStandardScale && s.StdScaleType == StdScaleType.ScaleToFit ? Math.Min(pw / ww, ph / wh) : PointsPerMm;
            double ox = s.PlotCentered ? (pw - ww * k) / 2 : 0, oy = s.PlotCentered ? (ph - wh * k) / 2 : 0;
            string P(Point3d p) => N(ox + (p.X - lo.X) * k) + " " + N(oy + (p.Y - lo.Y) * k);

            var c = new StringBuilder();
            c.Append($"q {N(ox)} {N(oy)} {N(ww * k)} {N(wh * k)} re W n\n");
            foreach (var (pts, closed, text, height, angle, rgb, weight) in strokes)
            {
                if (pts.All(p => p.X < lo.X) || pts.All(p => p.X > hi.X) || pts.All(p => p.Y < lo.Y) || pts.All(p => p.Y > hi.Y)) continue;
                // Lines are stroked solid in the entity's own colour and lineweight. Linetypes and
                // plot style tables, which the host applies, play no part here.
                if (text == null)
                    c.Append($"{rgb} RG {N(weight * PointsPerMm)} w\n" + P(pts[0]) + " m " + string.Join(" ", pts.Skip(1).Select(p => P(p) + " l")) + (closed ? " h" : "") + " S\n");
                else
                {
                    // Text is set in Helvetica with each character outside printable ASCII shown
                    // as '?', not in the text's own font as the host plots it.
                    var ascii = new string(text.Select(ch => ch < 32 || ch > 126 ? '?' : ch).ToArray()).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
                    double cs = Math.Cos(angle), sn = Math.Sin(angle);
                    c.Append($"{rgb} rg\nBT /F1 {N(height * k)} Tf {N(cs)} {N(sn)} {N(-sn)} {N(cs)} {P(pts[0])} Tm ({ascii}) Tj ET\n");
                }
            }
            c.Append("Q\n");
            return (pw, ph, c.ToString());
        }

        /// <summary>
        /// What an entity draws, in display coordinates: polylines, or a text at a point with its height
        /// and angle, each with its colour ("r g b") and lineweight in mm. Nothing is drawn on a layer that
        /// is off, frozen or not plotted; inside a block, layer 0 and ByBlock go by the reference's.
        /// </summary>
        static IEnumerable<(Point3d[] pts, bool closed, string text, double height, double angle, string rgb, double weight)> Strokes(
            Entity e, Matrix3d m, (string layer, Color color, LineWeight weight) by = default)
        {
            if (!e.Visible) yield break;
            var layerName = e.Layer == "0" && by.layer != null ? by.layer : e.Layer;
            var layer = (e.Database?.LayerTableId.Target as LayerTable)?.GetIdOrNull(layerName).Target as LayerTableRecord;
            if (layer != null && (layer.IsFrozen || (layer.IsOff || !layer.IsPlottable) && !(e is BlockReference))) yield break;
            var color = e.Color.IsByLayer ? layer?.Color : e.Color.IsByBlock ? by.color : e.Color;
            var weight = e.LineWeight == LineWeight.ByLayer ? layer?.LineWeight : e.LineWeight == LineWeight.ByBlock ? by.weight : e.LineWeight;
            string rgb = Rgb(color);
            double mm = weight >= 0 ? (int)weight / 100.0 : 0.25;
            var x = m.Apply(Vector3d.XAxis);
            switch (e)
            {
                case Line l: yield return (new[] { l.Start.TransformBy(m), l.End.TransformBy(m) }, false, null, 0, 0, rgb, mm); break;
                case Polyline pl when pl.Vertices.Count > 1: yield return (pl.Vertices.Select((v, i) => pl.GetPoint3dAt(i).TransformBy(m)).ToArray(), pl.IsClosed, null, 0, 0, rgb, mm); break;
                // Circles become 36-sided polygons here, and entity types with no case below, such
                // as arcs and hatches, draw nothing, though the host plots them.
                case Circle ci: yield return (Enumerable.Range(0, 36).Select(i => (ci.Center + new Vector3d(Math.Cos(i * Math.PI / 18), Math.Sin(i * Math.PI / 18), 0) * ci.Radius).TransformBy(m)).ToArray(), true, null, 0, 0, rgb, mm); break;
                case AttributeReference ar when ar.Invisible: break;
                case DBText t: yield return (new[] { (t.HorizontalMode == TextHorizontalMode.TextLeft ? t.Position : t.AlignmentPoint).TransformBy(m) }, false, t.TextString, t.Height * x.Length, t.Rotation + Math.Atan2(x.Y, x.X), rgb, mm); break;
                case MText mt: yield return (new[] { (mt.Location - new Vector3d(0, mt.TextHeight, 0)).TransformBy(m) }, false, mt.Text.Replace("\n", " "), mt.TextHeight * x.Length, mt.Rotation + Math.Atan2(x.Y, x.X), rgb, mm); break;
                case Viewport vp:
                    // Only a viewport's frame is drawn here; the host also plots the model space
                    // seen through it.
                    var b = vp.BoundPoints().ToArray();
                    yield return (new[] { b[0], new Point3d(b[1].X, b[0].Y, 0), b[1], new Point3d(b[0].X, b[1].Y, 0) }.Select(p => p.TransformBy(m)).ToArray(), true, null, 0, 0, rgb, mm);
                    break;
                case BlockReference br:
                    var inner = (layerName, color, weight ?? LineWeight.ByLineWeightDefault);
                    foreach (var sub in br.BlockEntities().Where(b => !(b is AttributeDefinition)))
                        foreach (var s in Strokes(sub, m * br.BlockTransform, inner)) yield return s;
                    foreach (var a in br.AttributeHandles.Select(h => br.Database.Lookup(h)).OfType<AttributeReference>())
                        foreach (var s in Strokes(a, m, inner)) yield return s;
                    break;
            }
        }

        /// <summary>
        /// The colour on white paper as "r g b": true colours as they are; index 7 (white) and none black;
        /// 1–6 the primaries, 8 and 9 and 250–255 greys; 10–249 go round the hue in 15° steps, the last
        /// digit giving the shade (even full, odd half saturated; each pair darker).
        /// </summary>
        static string Rgb(Color c)
        {
            double r = 0, g = 0, b = 0;
            // Index colours come from a formula here rather than from the host's colour table, so
            // shades can differ from what the host plots.
            int i = c == null ? 7 : c.IsByColor ? -1 : c.ColorIndex;
            if (i < 0) { r = c.Red / 255.0; g = c.Green / 255.0; b = c.Blue / 255.0; }
            else if (i >= 1 && i <= 6) { r = i == 1 || i == 2 || i == 6 ? 1 : 0; g = i >= 2 && i <= 4 ? 1 : 0; b = i >= 4 ? 1 : 0; }
            else if (i == 8 || i == 9 || i >= 250 && i <= 255) r = g = b = i == 8 ? 0.5 : i == 9 ? 0.75 : (i - 250) / 5.0 * 0.8 + 0.2;
            else if (i >= 10 && i <= 249)
            {
                double hue = (i / 10 - 1) * 15 / 60.0, v = new[] { 1, 0.65, 0.5, 0.3, 0.15 }[i % 10 / 2], sat = i % 2 == 1 ? 0.5 : 1;
                double f(double n) { var k = (n + hue) % 6; return v - v * sat * Math.Max(0, Math.Min(Math.Min(k, 4 - k), 1)); }
                r = f(5); g = f(3); b = f(1);
            }
            return N(r) + " " + N(g) + " " + N(b);
        }

        /// <summary>
        /// A PDF 1.4 file: catalog, page tree, one page and content stream per page, Helvetica, an info
        /// dictionary and an XMP metadata stream, both with the title, the device as creator and the date.
        /// </summary>
        static byte[] Pdf(List<(double w, double h, string content)> pages, string title, string device)
        {
            string Utf16(string t) => "<FEFF" + string.Concat(Encoding.BigEndianUnicode.GetBytes(t).Select(b => b.ToString("X2"))) + ">";
            string Xml(string t) => string.Concat(t.Select(ch => ch > 126 || ch == '<' || ch == '&' ? "&#x" + ((int)ch).ToString("X") + ";" : ch.ToString()));
            var now = DateTimeOffset.Now;
            var xmp = "<?xpacket begin=\"\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>\n<x:xmpmeta xmlns:x=\"adobe:ns:meta/\"><rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">\n"
                + "<rdf:Description rdf:about=\"\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\" xmlns:xmp=\"http://ns.adobe.com/xap/1.0/\" xmlns:pdf=\"http://ns.adobe.com/pdf/1.3/\">\n"
                + $"<dc:title><rdf:Alt><rdf:li xml:lang=\"x-default\">{Xml(title)}</rdf:li></rdf:Alt></dc:title>\n<xmp:CreatorTool>{Xml(device)}</xmp:CreatorTool>\n"
                + $"<xmp:CreateDate>{now.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture)}</xmp:CreateDate>\n<pdf:Producer>acad stand-in plot engine</pdf:Producer>\n"
                + "</rdf:Description></rdf:RDF></x:xmpmeta>\n<?xpacket end=\"r\"?>\n";
            var objs = new List<string> { "<< /Type /Catalog /Pages 2 0 R /Metadata 5 0 R >>", null, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
                "<< /Title " + Utf16(title) + " /Creator " + Utf16(device) + " /Producer (acad stand-in plot engine) /CreationDate (D:"
                + now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + ") >>",
                $"<< /Type /Metadata /Subtype /XML /Length {xmp.Length} >>\nstream\n{xmp}endstream" };
            var kids = new List<string>();
            foreach (var (w, h, content) in pages)
            {
                kids.Add($"{objs.Count + 1} 0 R");
                objs.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {N(w)} {N(h)}] /Resources << /Font << /F1 3 0 R >> >> /Contents {objs.Count + 2} 0 R >>");
                objs.Add($"<< /Length {content.Length} >>\nstream\n{content}endstream");
            }
            objs[1] = $"<< /Type /Pages /Kids [{string.Join(" ", kids)}] /Count {pages.Count} >>";
            var sb = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objs.Count; i++) { offsets.Add(sb.Length); sb.Append($"{i + 1} 0 obj\n{objs[i]}\nendobj\n"); }
            int xref = sb.Length;
            sb.Append($"xref\n0 {objs.Count + 1}\n0000000000 65535 f \n");
            foreach (var o in offsets) sb.Append(o.ToString("D10") + " 00000 n \n");
            sb.Append($"trailer\n<< /Size {objs.Count + 1} /Root 1 0 R /Info 4 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            return Encoding.ASCII.GetBytes(sb.ToString());
        }

        static void WriteImage(string path, double w, double h, bool png)
        {
            using var bmp = new System.Drawing.Bitmap(Math.Max(1, (int)Math.Round(w)), Math.Max(1, (int)Math.Round(h)));
            using (var g = System.Drawing.Graphics.FromImage(bmp)) g.Clear(System.Drawing.Color.White);
            bmp.Save(path, png ? System.Drawing.Imaging.ImageFormat.Png : System.Drawing.Imaging.ImageFormat.Jpeg);
        }
    }
}
