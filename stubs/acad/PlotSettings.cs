// Stand-in for the CAD host's plot settings and their validator (Autodesk.AutoCAD.DatabaseServices),
// written from what the project's files call; not the maker's code. A layout's plot settings are
// data kept with the drawing; the validator checks device and media against the device's own lists
// (PlotDevices.cs).
using System;
using System.Collections.Specialized;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.PlottingServices;
using Newtonsoft.Json;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum PlotPaperUnit { Inches = 0, Millimeters = 1, Pixels = 2 }
    public enum PlotType { Display = 0, Extents = 1, Limits = 2, View = 3, Window = 4, Layout = 5 }
    public enum PlotRotation { Degrees000 = 0, Degrees090 = 1, Degrees180 = 2, Degrees270 = 3 }
    /// <summary>
    /// This stub keeps only two of AutoCAD's standard scale values (fit and 1:1), so any other
    /// standard scale a caller names has no member here.
    /// </summary>
    public enum StdScaleType { ScaleToFit = 0, StdScale1To1 = 16 }

    public partial class DBObject
    {
        [JsonIgnore] public ObjectId Id => ObjectId;
    }

    public partial class PlotSettings
    {
        public string PlotConfigurationName { get; set; } = "";
        public string CanonicalMediaName { get; set; } = "";
        public string CurrentStyleSheet { get; set; } = "";
        public PlotPaperUnit PlotPaperUnits { get; set; } = PlotPaperUnit.Millimeters;
        public PlotType PlotType { get; set; } = PlotType.Layout;
        public Point2d PlotWindowMin { get; set; }
        public Point2d PlotWindowMax { get; set; }
        public PlotRotation PlotRotation { get; set; }
        public bool PlotCentered { get; set; }
        public bool UseStandardScale { get; set; } = true;
        public StdScaleType StdScaleType { get; set; } = StdScaleType.ScaleToFit;
        public bool ZoomToPaperOnUpdate { get; set; }
        public bool PrintLineweights { get; set; } = true;
        public bool PlotPlotStyles { get; set; } = true;
        public bool DrawViewportsFirst { get; set; } = true;
        public bool ShowPlotStyles { get; set; }
        [JsonIgnore] public Extents2d PlotWindowArea => new Extents2d(PlotWindowMin, PlotWindowMax);

        /// <summary>Takes every plot setting of the other object (a layout's or another set's).</summary>
        public void CopyFrom(Runtime.RXObject other)
        {
            if (!(other is PlotSettings src)) throw new Runtime.Exception(Runtime.ErrorStatus.WrongObjectType, "eWrongObjectType");
            Database?.TransactionManager.NoteWrite();
            foreach (var p in typeof(PlotSettings).GetProperties().Where(p => p.DeclaringType == typeof(PlotSettings) && p.CanWrite))
                p.SetValue(this, p.GetValue(src));
        }
    }

    public partial class PlotSettingsValidator
    {
        public static PlotSettingsValidator Current { get; } = new PlotSettingsValidator();

        /// <summary>
        /// Each setter here only notes the change and never checks that the settings are open for
        /// write, unlike AutoCAD, whose validator throws eNotOpenForWrite when they are not.
        /// </summary>
        static void Change(PlotSettings ps, Action<PlotSettings> change) { ps.Database?.TransactionManager.NoteWrite(); change(ps); }

        static PlotConfig Device(PlotSettings ps)
            => PlotConfig.Find(ps.PlotConfigurationName) ?? throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "eInvalidInput: no plot device " + ps.PlotConfigurationName);

        /// <summary>Sets the device and its media; with no media the current one stays if the device has it, else the device's first.</summary>
        public void SetPlotConfigurationName(PlotSettings ps, string plotDeviceName, string mediaName)
        {
            var device = PlotConfig.Find(plotDeviceName) ?? throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "eInvalidInput: no plot device " + plotDeviceName);
            if (mediaName == null) mediaName = device.Has(ps.CanonicalMediaName) ? ps.CanonicalMediaName : device.CanonicalMediaNames.Cast<string>().FirstOrDefault() ?? "";
            else if (!device.Has(mediaName)) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "eInvalidInput: " + device.DeviceName + " has no media " + mediaName);
            Change(ps, s => { s.PlotConfigurationName = device.DeviceName; s.CanonicalMediaName = mediaName; });
        }

        /// <summary>The lists are read from the device's files each time they are asked for, so there is nothing kept to reload.</summary>
        public void RefreshLists(PlotSettings ps) { }

        public StringCollection GetCanonicalMediaNameList(PlotSettings ps) => Device(ps).CanonicalMediaNames;
        public string GetLocaleMediaName(PlotSettings ps, string canonicalName) => Device(ps).GetLocaleMediaName(canonicalName);

        public void SetCurrentStyleSheet(PlotSettings ps, string styleSheetName) => Change(ps, s => s.CurrentStyleSheet = styleSheetName ?? "");
        public void SetPlotPaperUnits(PlotSettings ps, PlotPaperUnit units) => Change(ps, s => s.PlotPaperUnits = units);
        public void SetPlotWindowArea(PlotSettings ps, Extents2d window) => Change(ps, s => { s.PlotWindowMin = window.MinPoint; s.PlotWindowMax = window.MaxPoint; });
        public void SetPlotType(PlotSettings ps, PlotType type) => Change(ps, s => s.PlotType = type);
        public void SetPlotCentered(PlotSettings ps, bool centered) => Change(ps, s => s.PlotCentered = centered);
        public void SetPlotRotation(PlotSettings ps, PlotRotation rotation) => Change(ps, s => s.PlotRotation = rotation);
        public void SetUseStandardScale(PlotSettings ps, bool useStandard) => Change(ps, s => s.UseStandardScale = useStandard);
        public void SetStdScaleType(PlotSettings ps, StdScaleType scaleType) => Change(ps, s => s.StdScaleType = scaleType);
        public void SetZoomToPaperOnUpdate(PlotSettings ps, bool zoom) => Change(ps, s => s.ZoomToPaperOnUpdate = zoom);
    }
}
