// Stand-in for the CAD host's plot devices (Autodesk.AutoCAD.PlottingServices.PlotConfig,
// PlotConfigManager), written from what the project's files call; not the maker's code. A device
// is a .pc3 file in the plotter folder (PRINTERCONFIGDIR). Its media are the ISO sheets every
// device offers plus the user-defined sizes of the .pmp file the .pc3 names
// (user_defined_model_pathname / _basename in its compressed text).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.PlottingServices
{
    public static partial class PlotConfigManager
    {
        public static PlotConfig CurrentConfig { get; private set; }

        public static PlotConfig SetCurrentConfig(string deviceName)
            => CurrentConfig = PlotConfig.Find(deviceName) ?? throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "eInvalidInput: no plot device " + deviceName);
    }

    public partial class MediaBounds
    {
        internal MediaBounds(Point2d pageSize) { PageSize = pageSize; }
        public Point2d PageSize { get; }
    }

    public partial class PlotConfig
    {
        static readonly (string name, double w, double h)[] IsoSheets = { ("A0", 841, 1189), ("A1", 594, 841), ("A2", 420, 594), ("A3", 297, 420), ("A4", 210, 297) };
        readonly List<(string canonical, string locale, double w, double h)> _media = new List<(string, string, double, double)>();

        PlotConfig(string path)
        {
            FullPath = path;
            // Every device here gets the five ISO full-bleed sheets A0 to A4 in both orientations,
            // followed by the .pmp's user sizes. The host takes a device's media from its driver,
            // so a real device may list other sizes or none of these.
            foreach (var (n, a, b) in IsoSheets)
                foreach (var (w, h) in new[] { (a, b), (b, a) })
                    _media.Add((string.Format(CultureInfo.InvariantCulture, "ISO_full_bleed_{0}_({1:F2}_x_{2:F2}_MM)", n, w, h),
                                string.Format(CultureInfo.InvariantCulture, "ISO full bleed {0} ({1:F2} x {2:F2} 毫米)", n, w, h), w, h));
            var pmp = PmpPath(path);
            if (pmp != null) _media.AddRange(ReadPmpSizes(ReadPia(pmp)));
        }

        public string FullPath { get; }
        public string DeviceName => Path.GetFileName(FullPath);
        public StringCollection CanonicalMediaNames { get { var c = new StringCollection(); c.AddRange(_media.Select(m => m.canonical).ToArray()); return c; } }
        internal bool Has(string canonical) => _media.Any(m => m.canonical == canonical);
        (string canonical, string locale, double w, double h) Media(string canonical)
            => Has(canonical) ? _media.First(m => m.canonical == canonical) : throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "eInvalidInput: " + DeviceName + " has no media " + canonical);
        public MediaBounds GetMediaBounds(string canonicalName) { var m = Media(canonicalName); return new MediaBounds(new Point2d(m.w, m.h)); }
        internal string GetLocaleMediaName(string canonicalName) => Media(canonicalName).locale;

        /// <summary>The plotter folders: PRINTERCONFIGDIR, a ;-list (PlotterFolders.cs sets it for the session).</summary>
        internal static IEnumerable<string> PlotterFolders()
            => Convert.ToString(ApplicationServices.Core.Application.GetSystemVariable("PRINTERCONFIGDIR")).Split(';').Select(d => d.Trim().Trim('"')).Where(Directory.Exists);

        /// <summary>A device by .pc3 path or by name in the plotter folders; null when there is none.</summary>
        internal static PlotConfig Find(string deviceName)
        {
            if (string.IsNullOrWhiteSpace(deviceName)) return null;
            var name = Path.GetFileName(deviceName.Replace('\\', '/'));
            var path = File.Exists(deviceName) && name.EndsWith(".pc3", StringComparison.OrdinalIgnoreCase) ? deviceName
                : PlotterFolders().SelectMany(d => Directory.GetFiles(d, "*.pc3")).FirstOrDefault(f => string.Equals(Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase));
            return path == null ? null : new PlotConfig(Path.GetFullPath(path));
        }

        /// <summary>The .pmp the device names: its full path, else its file name beside the .pc3 or in "PMP Files" there.</summary>
        static string PmpPath(string pc3)
        {
            var text = ReadPia(pc3);
            if (text == null) return null;
            string Value(string key) => text.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
                .Select(l => l.Substring(key.Length + 1).Trim('"', '\r', '\0')).FirstOrDefault();
            var full = Value("user_defined_model_pathname");
            if (!string.IsNullOrEmpty(full) && File.Exists(full)) return full;
            var baseName = Value("user_defined_model_basename");
            if (string.IsNullOrEmpty(baseName)) return null;
            var dir = Path.GetDirectoryName(pc3);
            return new[] { Path.Combine(dir, baseName), Path.Combine(dir, "PMP Files", baseName) }.FirstOrDefault(File.Exists);
        }

        /// <summary>The text of a PIA file: a header, "pmzlibcodec", then a zlib stream; null when the file is not one.</summary>
        static string ReadPia(string path)
        {
            var bytes = File.ReadAllBytes(path);
            var marker = Encoding.ASCII.GetString(bytes).IndexOf("pmzlibcodec", StringComparison.Ordinal);
            if (marker < 0) return null;
            for (int i = marker + 11; i + 1 < bytes.Length; i++)
            {
                if (bytes[i] != 0x78 || ((bytes[i] << 8) + bytes[i + 1]) % 31 != 0) continue;
                try
                {
                    using var text = new StreamReader(new DeflateStream(new MemoryStream(bytes, i + 2, bytes.Length - i - 2), CompressionMode.Decompress), Encoding.GetEncoding(936));
                    return text.ReadToEnd();
                }
                catch (InvalidDataException) { }
            }
            return null;
        }

        /// <summary>The sizes of udm/media/size, each with the bounds of its udm/media/description entry.</summary>
        static IEnumerable<(string, string, double, double)> ReadPmpSizes(string text)
        {
            var path = new List<string>();
            var entries = new List<(string kind, Dictionary<string, string> values)>();
            foreach (var line in (text ?? "").Split('\n').Select(l => l.Trim()))
            {
                if (line.EndsWith("{"))
                {
                    path.Add(line.TrimEnd('{').Trim());
                    if (path.Count == 4 && path[0] == "udm" && path[1] == "media") entries.Add((path[2], new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)));
                }
                else if (line == "}") { if (path.Count > 0) path.RemoveAt(path.Count - 1); }
                else if (path.Count == 4 && path[0] == "udm" && path[1] == "media" && line.Contains("="))
                    entries[entries.Count - 1].values[line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1).TrimStart('"');
            }
            string Get(Dictionary<string, string> d, string k) => d.TryGetValue(k, out var v) ? v : "";
            foreach (var size in entries.Where(e => e.kind == "size").Select(e => e.values))
            {
                var desc = entries.FirstOrDefault(e => e.kind == "description" && Get(e.values, "name") == Get(size, "media_description_name")).values;
                if (desc == null || !double.TryParse(Get(desc, "media_bounds_urx"), NumberStyles.Float, CultureInfo.InvariantCulture, out var w)
                    || !double.TryParse(Get(desc, "media_bounds_ury"), NumberStyles.Float, CultureInfo.InvariantCulture, out var h)) continue;
                var locale = Get(size, "localized_name");
                yield return (Get(size, "name"), locale.Length > 0 ? locale : Get(size, "name"), w, h);
            }
        }
    }
}
