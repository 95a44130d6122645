// Stand-in for the CAD host's application, documents and their events
// (Autodesk.AutoCAD.ApplicationServices), written from what the project's files call; not the
// maker's code. The late-bound application object (AcadApplication) is a plain object graph.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.ApplicationServices;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static partial class Application
    {
        public static DocumentCollection DocumentManager { get; internal set; } = new DocumentCollection();
        /// <summary>
        /// Always 24.3 in this stub, whatever runs it, unlike the host, where Version reports the
        /// release actually running.
        /// </summary>
        public static Version Version => new Version(24, 3);
        public static object AcadApplication => ApplicationServices.AcadApplication.Instance;

        /// <summary>System variables: those kept with a drawing are read from and written to it; the rest are the session's.</summary>
        internal static readonly Dictionary<string, object> SessionVariables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["ACADVER"] = "24.3s (LMS Tech)", ["FILEDIA"] = (short)1, ["CMDDIA"] = (short)1, ["CMDECHO"] = (short)1, ["EXPERT"] = (short)0,
            ["BACKGROUNDPLOT"] = (short)2, ["PROXYNOTICE"] = (short)1, ["XLOADCTL"] = (short)2, ["LOCALE"] = "CHS", ["OSMODE"] = (short)0,
            ["PICKFIRST"] = (short)1, ["SDI"] = (short)0, ["DWGCHECK"] = (short)0, ["NOMUTT"] = (short)0, ["SECURELOAD"] = (short)1,
        };

        public static object GetSystemVariable(string name)
        {
            var db = DocumentManager.MdiActiveDocument?.Database;
            switch (name.ToUpperInvariant())
            {
                case "DWGNAME": return Path.GetFileName(DocumentManager.MdiActiveDocument?.Name ?? "Drawing1.dwg");
                case "DWGPREFIX": return (Path.GetDirectoryName(DocumentManager.MdiActiveDocument?.Name ?? "") ?? "") + Path.DirectorySeparatorChar;
                case "TILEMODE": return (short)(db?.TileMode == false ? 0 : 1);
                case "CTAB": return db == null ? "Model" : (db.HeaderId("CurrentLayout").Target as Layout)?.LayoutName ?? "Model";
                case "CLAYER": return (db?.Clayer.Target as LayerTableRecord)?.Name ?? "0";
                case "INSUNITS": return (short)(db?.Insunits ?? UnitsValue.Millimeters);
                case "DBMOD": return (short)(db?.Modified == true ? 1 : 0);
            }
            if (db != null && db.Header.TryGetValue("VAR:" + name, out var v)) return v;
            if (SessionVariables.TryGetValue(name, out var s)) return s;
            throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "eInvalidInput: unknown system variable " + name);
        }

        public static void SetSystemVariable(string name, object value)
        {
            var db = DocumentManager.MdiActiveDocument?.Database;
            switch (name.ToUpperInvariant())
            {
                case "TILEMODE": if (db != null) db.TileMode = Convert.ToInt32(value) != 0; return;
                case "CTAB": if (db != null) LayoutManager.Current.CurrentLayout = Convert.ToString(value); return;
                case "CLAYER": if (db != null) db.Clayer = (db.LayerTableId.Target as LayerTable)[Convert.ToString(value)]; return;
                case "ACADVER": case "DWGNAME": case "DWGPREFIX": throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "eInvalidInput: read-only system variable " + name);
            }
            if (db != null && db.Header.ContainsKey("VAR:" + name)) db.Header["VAR:" + name] = value;
            else SessionVariables[name] = value;
        }

        /// <summary>
        /// Does nothing in this stub; in the host it redraws the application window.
        /// </summary>
        public static void UpdateScreen() { }
        /// <summary>
        /// Writes the message to the console in this stub instead of showing the host's modal alert
        /// box that waits for the user.
        /// </summary>
        public static void ShowAlertDialog(string message) => Console.WriteLine("\n[Alert] " + message);
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    /// <summary>The application object the full API adds on top of Core.Application.</summary>
    public static partial class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
        public static Version Version => Core.Application.Version;
        public static object AcadApplication => Core.Application.AcadApplication;
        public static object GetSystemVariable(string name) => Core.Application.GetSystemVariable(name);
        public static void SetSystemVariable(string name, object value) => Core.Application.SetSystemVariable(name, value);
        public static void UpdateScreen() => Core.Application.UpdateScreen();
        public static void ShowAlertDialog(string message) => Core.Application.ShowAlertDialog(message);
    }

    public partial class DocumentCollection : IEnumerable
    {
        readonly List<Document> _docs = new List<Document>();
        Document _active;
        public int Count => _docs.Count;
        public Document MdiActiveDocument
        {
            get => _active;
            set
            {
                if (_active == value) return;
                _active = value;
                HostApplicationServices.WorkingDatabase = value?.Database;
                if (value != null) Raise(DocumentActivated, value);
            }
        }
        public Document CurrentDocument => _active;
        /// <summary>
        /// Always false in this stub, while the host reports true when the code runs in the
        /// application context rather than in a document's command context.
        /// </summary>
        public bool IsApplicationContext => false;
        public event DocumentCollectionEventHandler DocumentCreated;
        public event DocumentCollectionEventHandler DocumentActivated;
        public event DocumentCollectionEventHandler DocumentToBeDestroyed;
        public event DocumentCollectionEventHandler DocumentDestroyed;

        internal Document AddDocument(Database db, string name)
        {
            var doc = new Document(db, name);
            _docs.Add(doc);
            Raise(DocumentCreated, doc);
            MdiActiveDocument = doc;
            return doc;
        }

        /// <summary>A new drawing; the template, when given and found, is read as its start.</summary>
        public Document Add(string templateFileName)
        {
            var db = new Database(true, false);
            if (!string.IsNullOrEmpty(templateFileName) && File.Exists(templateFileName)) db.ReadDwgFile(templateFileName, FileShare.Read, true, "");
            db.Filename = "";
            return AddDocument(db, $"Drawing{_docs.Count + 1}.dwg");
        }

        internal Document OpenFile(string fileName, bool forReadOnly)
        {
            var full = Path.GetFullPath(fileName);
            var open = _docs.FirstOrDefault(d => string.Equals(d.Name, full, StringComparison.OrdinalIgnoreCase));
            if (open != null) { MdiActiveDocument = open; return open; }
            var db = new Database(false, false);
            db.ReadDwgFile(full, FileShare.Read, true, "");
            db.ResolveXrefs(false, false); // an opened drawing shows its xrefs; a missing file stays unresolved
            var doc = AddDocument(db, full);
            doc.IsReadOnly = forReadOnly;
            return doc;
        }

        internal void Close(Document doc)
        {
            if (!_docs.Contains(doc)) return;
            Raise(DocumentToBeDestroyed, doc);
            _docs.Remove(doc);
            Raise(DocumentDestroyed, doc);
            if (_active == doc) MdiActiveDocument = _docs.LastOrDefault();
        }

        public Document GetDocument(Database db) => _docs.FirstOrDefault(d => d.Database == db);
        public DocumentLock LockDocument(Document doc) => doc.LockDocument();
        public void ExecuteInApplicationContext(ExecuteInApplicationContextCallback callback, object data) => callback(data);
        public IEnumerator GetEnumerator() => _docs.ToList().GetEnumerator();
    }

    public delegate void ExecuteInApplicationContextCallback(object userData);
    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);
    public partial class DocumentCollectionEventArgs : EventArgs
    {
        public DocumentCollectionEventArgs(Document doc) { Document = doc; }
        public Document Document { get; }
    }

    public static partial class DocumentCollectionExtension
    {
        public static Document Open(this DocumentCollection docs, string fileName) => docs.OpenFile(fileName, false);
        public static Document Open(this DocumentCollection docs, string fileName, bool forReadOnly) => docs.OpenFile(fileName, forReadOnly);
        /// <summary>
        /// The password is ignored in this stub; the host uses it to open a password-protected
        /// drawing.
        /// </summary>
        public static Document Open(this DocumentCollection docs, string fileName, bool forReadOnly, string password) => docs.OpenFile(fileName, forReadOnly);
        public static Document Add(this DocumentCollection docs, string templateFileName) => docs.Add(templateFileName);
        public static void CloseAll(this DocumentCollection docs) { foreach (Document d in docs) d.CloseAndDiscard(); }
    }

    public static partial class DocumentExtension
    {
        public static void CloseAndSave(this Document doc, string fileName) { doc.Database.SaveAs(fileName, DwgVersion.Current); doc.Close(); }
        public static void CloseAndDiscard(this Document doc) => doc.Close();
    }

    public partial class Document : IDisposable
    {
        internal Document(Database db, string name) { Database = db; Name = name; Editor = new Editor(this); }
        public Database Database { get; }
        public string Name { get; internal set; }
        public Editor Editor { get; }
        public bool IsReadOnly { get; internal set; }
        /// <summary>A new drawing here has no file name until it is saved.</summary>
        public bool IsNamedDrawing => !string.IsNullOrEmpty(Database.Filename);
        public bool IsActive => Core.Application.DocumentManager.MdiActiveDocument == this;
        public bool IsDisposed { get; private set; }
        public Hashtable UserData { get; } = new Hashtable();
        public string CommandInProgress { get; internal set; } = "";
        public TransactionManager TransactionManager => Database.TransactionManager;
        /// <summary>
        /// Reports Write whenever any lock is held and NotLocked otherwise, ignoring includeMyLocks
        /// and the mode each lock asked for; the host reports the lock mode actually in force.
        /// </summary>
        public DocumentLockMode LockMode(bool includeMyLocks = false) => _locks > 0 ? DocumentLockMode.Write : DocumentLockMode.NotLocked;
        int _locks;

        public event CommandEventHandler CommandWillStart;
        public event CommandEventHandler CommandEnded;
        public event CommandEventHandler CommandCancelled;
        public event CommandEventHandler CommandFailed;
        public event EventHandler BeginDocumentClose;

        internal void RaiseCommandWillStart(string name) => CommandWillStart?.Invoke(this, new CommandEventArgs(name));
        internal void RaiseCommandEnded(string name) => CommandEnded?.Invoke(this, new CommandEventArgs(name));
        internal void RaiseCommandCancelled(string name) => CommandCancelled?.Invoke(this, new CommandEventArgs(name));
        internal void RaiseCommandFailed(string name) => CommandFailed?.Invoke(this, new CommandEventArgs(name));

        public DocumentLock LockDocument() { _locks++; return new DocumentLock(() => _locks--); }
        /// <summary>
        /// The mode and command names are ignored here, so a Read lock counts as Write in LockMode,
        /// unlike the host, which grants the mode requested.
        /// </summary>
        public DocumentLock LockDocument(DocumentLockMode mode, string globalCommandName, string localCommandName, bool promptIfFails) => LockDocument();

        /// <summary>Queues text on the command line; it runs when the current command returns.</summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            if (activate) Core.Application.DocumentManager.MdiActiveDocument = this;
            // wrapUpInactiveDoc and echoCommand are ignored in this stub; in the host, echoCommand
            // decides whether the text is echoed on the command line.
            Host.Queue(command);
        }

        public void CloseAndDiscard() => Close();
        internal void Close() { BeginDocumentClose?.Invoke(this, EventArgs.Empty); Core.Application.DocumentManager.Close(this); IsDisposed = true; }
        public void Dispose() { }

        /// <summary>The late-bound ActiveDocument object of this document.</summary>
        public object GetAcadDocument() => new AcadDocument(this);
        public object AcadDocument => new AcadDocument(this);
    }

    public enum DocumentLockMode { NotLocked = 0, AutoWrite = 1, ProtectedAutoWrite = 2, Read = 4, ExclusiveWrite = 8, Write = 16 }

    public sealed partial class DocumentLock : IDisposable
    {
        readonly Action _release; bool _done;
        internal DocumentLock(Action release) { _release = release; }
        public void Dispose() { if (!_done) { _done = true; _release(); } }
    }

    public delegate void CommandEventHandler(object sender, CommandEventArgs e);
    public partial class CommandEventArgs : EventArgs
    {
        public CommandEventArgs(string name) { GlobalCommandName = name; }
        public string GlobalCommandName { get; }
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class LayoutManager
    {
        public static LayoutManager Current { get; } = new LayoutManager();
        static Database Db => HostApplicationServices.WorkingDatabase ?? throw new Runtime.Exception(Runtime.ErrorStatus.NoDatabase, "eNoDatabase");

        public string CurrentLayout
        {
            get => (Db.HeaderId("CurrentLayout").Target as Layout)?.LayoutName ?? "Model";
            set
            {
                var id = GetLayoutId(value);
                if (id.IsNull) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "eInvalidInput: no layout " + value);
                Db.Header["CurrentLayout"] = id.H;
                Db.TileMode = ((Layout)id.Target).ModelType;
            }
        }

        public ObjectId GetLayoutId(string name)
        {
            var dict = Db.LayoutDictionaryId.Target as DBDictionary;
            return dict != null && dict.Contains(name) ? dict.GetAt(name) : ObjectId.Null;
        }

        public int LayoutCount => (Db.LayoutDictionaryId.Target as DBDictionary)?.Count ?? 0;
    }
}
