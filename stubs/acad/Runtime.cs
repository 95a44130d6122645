// Stand-in for the CAD host's Autodesk.AutoCAD.Runtime types, written from what the project's files
// call; not the maker's code.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    [Flags]
    public enum CommandFlags
    {
        Modal = 0, Transparent = 1, UsePickSet = 2, Redraw = 4, NoPerspective = 8, NoMultiple = 16,
        NoTileMode = 32, NoPaperSpace = 64, NoOem = 256, Undefined = 512, InProgress = 1024,
        Defun = 2048, NoNewStack = 65536, NoInternalLock = 131072, DocReadLock = 524288,
        DocExclusiveLock = 1048576, Session = 2097152, Interruptible = 4194304, NoHistory = 8388608,
        NoUndoMarker = 16777216, NoBlockEditor = 33554432, NoActionRecording = 67108864, ActionMacro = 134217728,
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed partial class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) : this(null, globalName, null, CommandFlags.Modal) { }
        public CommandMethodAttribute(string globalName, CommandFlags flags) : this(null, globalName, null, flags) { }
        public CommandMethodAttribute(string groupName, string globalName, CommandFlags flags) : this(groupName, globalName, null, flags) { }
        public CommandMethodAttribute(string groupName, string globalName, string localizedNameId, CommandFlags flags)
        {
            GroupName = groupName; GlobalName = globalName; LocalizedNameId = localizedNameId; Flags = flags;
        }
        public string GroupName { get; }
        public string GlobalName { get; }
        public string LocalizedNameId { get; }
        public CommandFlags Flags { get; }
    }

    public enum ErrorStatus
    {
        OK = 0, NotApplicable = 3, InvalidInput = 4, KeyNotFound = 17, DuplicateKey = 18, InvalidKey = 19,
        NullObjectId = 20, NotInDatabase = 23, NoDatabase = 24, FileNotFound = 54, WasErased = 62,
        NotOpenForWrite = 66, InvalidIndex = 71, NotImplementedYet = 78, DuplicateRecordName = 118,
        BadDxfSequence = 134, FileAccessErr = 136, NoInputFiles = 145, InvalidDwgVersion = 170,
        WrongObjectType = 6, LockViolation = 420, OnLockedLayer = 421, InvalidLayer = 72, FilerError = 43,
        NotThatKindOfClass = 5, XRefDependent = 121, SelfReference = 145 + 1000, CannotBeResolved = 1001,
        InvalidXrefObjectId = 1002, FileNotFoundOrInvalid = 1003
    }

    public partial class Exception : System.Exception
    {
        public Exception() : this(ErrorStatus.NotApplicable) { }
        /// <summary>
        /// Built from a status alone, the message here is the bare enum name ("InvalidInput"),
        /// unlike AutoCAD, whose messages carry the "e" prefix ("eInvalidInput").
        /// </summary>
        public Exception(ErrorStatus status) : base(status.ToString()) { ErrorStatus = status; }
        public Exception(ErrorStatus status, string message) : base(message) { ErrorStatus = status; }
        public ErrorStatus ErrorStatus { get; }
    }

    public partial class RXObject : IDisposable
    {
        public bool IsDisposed { get; protected set; }
        /// <summary>
        /// Disposing here only sets the flag; in AutoCAD it also releases the native object the
        /// wrapper holds.
        /// </summary>
        public virtual void Dispose() { IsDisposed = true; }
        public static RXClass GetClass(Type type) => RXClass.GetClass(type);
        public RXClass GetRXClass() => RXClass.GetClass(GetType());
    }

    public partial class RXClass
    {
        static readonly Dictionary<Type, RXClass> Classes = new Dictionary<Type, RXClass>();
        RXClass(Type type) { Type = type; }
        public Type Type { get; }
        public string Name => "AcDb" + Type.Name switch { "Polyline" => "Polyline", "DBText" => "Text", _ => Type.Name };
        public string DxfName => Type.Name switch
        {
            "Polyline" => "LWPOLYLINE", "DBText" => "TEXT", "BlockReference" => "INSERT", "ProxyEntity" => "ACAD_PROXY_ENTITY",
            "AttributeReference" => "ATTRIB", "AttributeDefinition" => "ATTDEF", _ => Type.Name.ToUpperInvariant()
        };
        public RXClass MyParent => Type.BaseType == null || Type.BaseType == typeof(RXObject) ? null : GetClass(Type.BaseType);
        public bool IsDerivedFrom(RXClass other) => other != null && other.Type.IsAssignableFrom(Type);
        public static RXClass GetClass(Type type)
        {
            lock (Classes)
            {
                if (!Classes.TryGetValue(type, out var c)) Classes[type] = c = new RXClass(type);
                return c;
            }
        }
        public override string ToString() => Name;
    }
}
