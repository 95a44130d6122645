// Stand-in for the CAD host program itself (acad.exe), written for this project; not the maker's
// code. It opens a drawing (or starts an empty one) and takes commands and prompt answers line by
// line from a script file or standard input, as the host's script files do:
//   NETLOAD <path>   loads a plug-in and calls its IExtensionApplication.Initialize;
//   any other word   runs the [CommandMethod] of that name, or a host command ([HostCommand]);
//   the rest of a command's line, if any, is its first answer.
// Editor.WriteMessage goes to standard output; a command's exception is printed and the next line
// goes on. Text queued by SendStringToExecute runs when the current command returns, its words
// split at spaces and line ends as the command line does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using CoreApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Autodesk.AutoCAD
{
    /// <summary>Marks a static method (Document) as a command of the host itself.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class HostCommandAttribute : Attribute
    {
        public HostCommandAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    public static partial class Host
    {
        public const string CancelInput = "*Cancel*";
        static readonly LinkedList<string> Pending = new LinkedList<string>();
        static readonly List<string> Queued = new List<string>();
        static TextReader _source;
        static TextWriter _out = Console.Out;
        static readonly Dictionary<string, (MethodInfo method, Type type)> PluginCommands = new Dictionary<string, (MethodInfo, Type)>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<Type, object> CommandObjects = new Dictionary<Type, object>();
        static readonly Dictionary<string, MethodInfo> HostCommands = typeof(Host).Assembly.GetTypes()
            .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            .Where(m => HostCommandOf(m) != null)
            .ToDictionary(m => HostCommandOf(m).Name, StringComparer.OrdinalIgnoreCase);

        /// <summary>A method's host command mark; a method whose signature names types that don't load here (WPF windows) has none.</summary>
        static HostCommandAttribute HostCommandOf(MethodInfo m)
        {
            try { return m.GetCustomAttribute<HostCommandAttribute>(); }
            catch (System.Exception) { return null; }
        }

        /// <summary>Text queued so far and not yet run (for a look from outside).</summary>
        public static IReadOnlyList<string> QueuedText => Queued.ToList();

        public static int Main(string[] args)
        {
            Console.OutputEncoding = new System.Text.UTF8Encoding(false);
            string drawing = null, script = null;
            for (int i = 0; i < args.Length; i++)
            {
                if ((args[i] == "/s" || args[i] == "--script") && i + 1 < args.Length) script = args[++i];
                else drawing = args[i];
            }
            using var input = script == null ? Console.In : new StreamReader(script);
            Run(input, Console.Out, drawing);
            return 0;
        }

        /// <summary>Starts a new session: the given drawing (or an empty one) and the commands read from input.</summary>
        public static void Run(TextReader input, TextWriter output, string drawing = null)
        {
            Start(output, drawing);
            _source = input;
            while (true)
            {
                TakeQueued();
                var line = NextInput();
                if (line == null) break;
                Execute(line);
            }
            output.Flush();
        }

        /// <summary>A fresh session with one open drawing, and nothing queued.</summary>
        public static Document Start(TextWriter output, string drawing = null)
        {
            _out = output ?? Console.Out;
            Pending.Clear(); Queued.Clear(); _source = null;
            CoreApp.DocumentManager = new DocumentCollection();
            AcadApplication.Instance = new AcadApplication();
            return drawing == null ? CoreApp.DocumentManager.Add(null) : CoreApp.DocumentManager.Open(drawing, false);
        }

        internal static void Write(string s) => _out.Write(s);

        /// <summary>The next answer: pending words first, then the next line of the script; null at its end.</summary>
        internal static string NextInput()
        {
            if (Pending.Count > 0) { var s = Pending.First.Value; Pending.RemoveFirst(); return s; }
            return _source?.ReadLine()?.TrimEnd('\r');
        }

        internal static void Queue(string text) => Queued.Add(text);

        static void TakeQueued()
        {
            if (Queued.Count == 0) return;
            var words = Queued.SelectMany(SplitCommandText).ToList();
            Queued.Clear();
            for (int i = words.Count - 1; i >= 0; i--) Pending.AddFirst(words[i]);
        }

        /// <summary>Splits queued text as the command line does: a space or line end is Enter; a Lisp form or a quoted name stays whole.</summary>
        internal static IEnumerable<string> SplitCommandText(string text)
        {
            var word = new System.Text.StringBuilder();
            int depth = 0; bool quoted = false;
            foreach (var c in text)
            {
                if (c == '"') quoted = !quoted;
                if (!quoted && c == '(') depth++;
                if (!quoted && c == ')') depth--;
                if (depth == 0 && !quoted && (c == ' ' || c == '\n' || c == '\r')) { yield return word.ToString(); word.Clear(); continue; }
                word.Append(c);
            }
            if (word.Length > 0) yield return word.ToString();
        }

        internal static string FormatAnswer(object o) => o switch
        {
            null => "",
            Point3d p => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", p.X, p.Y, p.Z),
            Point2d p => string.Format(CultureInfo.InvariantCulture, "{0},{1}", p.X, p.Y),
            ObjectId id => id.Target is Entity e && e.TryGetExtents(out var x) ? FormatAnswer(x.MinPoint) : "",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => o.ToString(),
        };

        /// <summary>Runs the given words now, as a command and its answers, then goes back to what was pending.</summary>
        internal static void RunNow(IEnumerable<string> words)
        {
            var saved = Pending.ToList(); Pending.Clear();
            var source = _source; _source = null;
            foreach (var w in words) Pending.AddLast(w);
            try
            {
                while (Pending.Count > 0)
                {
                    var line = NextInput();
                    if (line.Length > 0) Execute(line);
                }
            }
            finally { _source = source; foreach (var s in saved) Pending.AddLast(s); }
        }

        /// <summary>Runs one command line.</summary>
        public static void Execute(string line)
        {
            line = line.Trim();
            if (line.Length == 0 || line == CancelInput) return;
            if (line.StartsWith("("))
            {
                Write($"\n; 错误: 此环境没有 LISP 解释器: {line}");
                return;
            }
            int sp = line.IndexOf(' ');
            string name = (sp < 0 ? line : line.Substring(0, sp)).TrimStart('_', '.').ToUpperInvariant();
            if (sp > 0) Pending.AddFirst(line.Substring(sp + 1).Trim());
            var doc = CoreApp.DocumentManager.MdiActiveDocument;
            Write($"\n命令: {name}");
            MethodInfo method = null; object target = null;
            if (HostCommands.TryGetValue(name, out var hc)) method = hc;
            else if (PluginCommands.TryGetValue(name, out var pc))
            {
                method = pc.method;
                if (!method.IsStatic && !CommandObjects.TryGetValue(pc.type, out target)) CommandObjects[pc.type] = target = Activator.CreateInstance(pc.type);
            }
            else { Write($"\n未知命令“{name}”。按 F1 查看帮助。"); return; }

            if (doc != null) doc.CommandInProgress = name;
            doc?.RaiseCommandWillStart(name);
            try
            {
                // A host command that returns false was cancelled.
                var done = method.Invoke(target, method.GetParameters().Length == 1 ? new object[] { doc } : null);
                if (doc != null) doc.CommandInProgress = "";
                if (done is false) doc?.RaiseCommandCancelled(name);
                else doc?.RaiseCommandEnded(name);
            }
            catch (TargetInvocationException ex)
            {
                if (doc != null) doc.CommandInProgress = "";
                var inner = ex.InnerException ?? ex;
                Write($"\n; 错误: {inner.GetType().FullName}: {inner.Message}\n{inner.StackTrace}");
                doc?.RaiseCommandFailed(name);
            }
        }

        /// <summary>Loads a plug-in: registers its commands, then calls Initialize on each IExtensionApplication.</summary>
        [HostCommand("NETLOAD")]
        static void NetLoad(Document doc)
        {
            var path = NextInput();
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path.Trim('"'))) { Write($"\n无法加载程序集: {path}"); return; }
            var asm = Assembly.LoadFrom(Path.GetFullPath(path.Trim('"')));
            LoadCommands(asm);
            foreach (var t in LoadableTypes(asm).Where(t => !t.IsAbstract && Is<IExtensionApplication>(t)))
                ((IExtensionApplication)Activator.CreateInstance(t)).Initialize();
        }

        /// <summary>Types of an assembly that load here (those built on WPF do not).</summary>
        static IEnumerable<Type> LoadableTypes(Assembly asm)
        {
            try { return asm.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { return ex.Types.Where(t => t != null); }
        }

        static bool Is<T>(Type t)
        {
            try { return typeof(T).IsAssignableFrom(t); }
            catch (System.Exception) { return false; }
        }

        internal static void LoadCommands(Assembly asm)
        {
            foreach (var t in LoadableTypes(asm))
            {
                MethodInfo[] methods;
                try { methods = t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly); }
                catch (System.Exception) { continue; }
                foreach (var m in methods)
                {
                    IEnumerable<CommandMethodAttribute> attrs;
                    try { attrs = m.GetCustomAttributes<CommandMethodAttribute>(); } catch (System.Exception) { continue; }
                    foreach (var a in attrs) PluginCommands[a.GlobalName] = (m, t);
                }
            }
        }

        [HostCommand("OPEN")]
        static void Open(Document doc) => CoreApp.DocumentManager.Open(NextInput().Trim('"'), false);

        [HostCommand("SAVEAS")]
        static void SaveAs(Document doc)
        {
            var path = NextInput().Trim('"');
            doc.Database.SaveAs(path, DwgVersion.Current);
            doc.Name = Path.GetFullPath(path);
        }

        [HostCommand("QSAVE")]
        static void QSave(Document doc) => doc.Database.SaveAs(doc.Name, DwgVersion.Current);
    }
}
