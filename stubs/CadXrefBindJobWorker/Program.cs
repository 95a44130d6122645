// Stand-in for CadXrefBindJobWorker.exe, the outside worker that CadXrefBinder's XREFBINDNEWSAVE
// starts (XrefBindExternalJobRunner); written from that caller, not the maker's program.
//   CadXrefBindJobWorker.exe --source <dwg> --status <file>
// It reads the drawing with the host stand-in's database, binds its xrefs and saves the result
// beside it as <name>_新.dwg. While it works it keeps <file> up to date (UTF-8 key=value lines,
// written to <file>.tmp, then renamed): stage and detail, and at the end success, output, log,
// message and worker, which it also prints. Exit code 0 on success, 1 when the bind fails, 2 on
// bad arguments.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;

namespace CadXrefBindJobWorker
{
    internal static class Program
    {
        private const string WorkerName = "CadXrefBindJobWorker";
        private static readonly List<KeyValuePair<string, string>> Status = new List<KeyValuePair<string, string>>();
        private static string statusPath = string.Empty;
        private static string logPath = string.Empty;

        private static int Main(string[] args)
        {
            string sourcePath = string.Empty;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--source") sourcePath = args[++i];
                else if (args[i] == "--status") statusPath = args[++i];
            }

            if (string.IsNullOrWhiteSpace(sourcePath) || string.IsNullOrWhiteSpace(statusPath))
            {
                Console.Error.WriteLine("usage: CadXrefBindJobWorker --source <dwg> --status <file>");
                return 2;
            }

            logPath = Path.ChangeExtension(statusPath, ".log");
            string outputPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(sourcePath)) ?? string.Empty, Path.GetFileNameWithoutExtension(sourcePath) + "_新.dwg");
            try
            {
                Stage("Reading", sourcePath);
                using (var database = new Database(false, true))
                {
                    database.ReadDwgFile(sourcePath, FileOpenMode.OpenForReadAndAllShare, true, null);
                    HostApplicationServices.WorkingDatabase = database;
                    Stage("Resolving", Path.GetFileName(sourcePath));
                    database.ResolveXrefs(false, false);

                    var ids = new ObjectIdCollection();
                    var missing = new List<string>();
                    using (Transaction transaction = database.TransactionManager.StartTransaction())
                    {
                        var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
                        foreach (ObjectId blockId in blockTable)
                        {
                            var block = (BlockTableRecord)transaction.GetObject(blockId, OpenMode.ForRead);
                            if (!block.IsFromExternalReference) continue;
                            if (block.XrefStatus != XrefStatus.Resolved) missing.Add(block.Name + " -> " + block.PathName + " (" + block.XrefStatus + ")");
                            else if (!block.IsDependent) ids.Add(blockId); // a nested xref is bound with its parent
                        }
                        transaction.Commit();
                    }

                    if (missing.Count > 0)
                    {
                        return Finish(false, string.Empty, "Xref not resolved: " + string.Join("; ", missing));
                    }

                    Stage("Binding", ids.Count + " xref(s)");
                    if (ids.Count > 0) database.BindXrefs(ids, false);
                    Stage("Saving", outputPath);
                    database.SaveAs(outputPath, DwgVersion.Current);
                    return Finish(true, outputPath, "Bound " + ids.Count + " xref(s) into " + Path.GetFileName(outputPath));
                }
            }
            catch (Exception ex)
            {
                return Finish(false, string.Empty, ex.Message);
            }
        }

        private static void Stage(string stage, string detail)
        {
            Log(stage + ": " + detail);
            Set("stage", stage);
            Set("detail", detail);
            WriteStatus();
        }

        private static int Finish(bool success, string output, string message)
        {
            Log(message);
            Set("success", success ? "1" : "0");
            Set("output", output);
            Set("log", logPath);
            Set("message", message);
            Set("worker", WorkerName);
            WriteStatus();
            foreach (var kv in Status) Console.WriteLine(kv.Key + "=" + Escape(kv.Value));
            return success ? 0 : 1;
        }

        private static void Set(string key, string value)
        {
            Status.RemoveAll(kv => kv.Key == key);
            Status.Add(new KeyValuePair<string, string>(key, value ?? string.Empty));
        }

        /// <summary>Written whole to a .tmp file first, then renamed, so a reader never sees half of it.</summary>
        private static void WriteStatus()
        {
            string text = string.Concat(Status.Select(kv => kv.Key + "=" + Escape(kv.Value) + "\n"));
            File.WriteAllText(statusPath + ".tmp", text, new UTF8Encoding(false));
            if (File.Exists(statusPath)) File.Delete(statusPath);
            File.Move(statusPath + ".tmp", statusPath);
        }

        /// <summary>The runner's line format: backslash, line feed and carriage return escaped with a backslash.</summary>
        private static string Escape(string value) => value.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r");

        private static void Log(string line)
        {
            try { File.AppendAllText(logPath, DateTime.Now.ToString("HH:mm:ss") + " " + line + Environment.NewLine, new UTF8Encoding(false)); }
            catch (IOException) { }
        }
    }
}
