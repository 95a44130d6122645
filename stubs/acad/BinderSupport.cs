// Stand-in members that CadXrefBinder (002_CadXrefBinder) calls, written from its callers; not the
// maker's code: entity transparency and plot style name, a proxy's saved graphics (draw stream),
// and the handle a database hands to native code.
using System;
using System.Runtime.InteropServices;
using Newtonsoft.Json;

namespace Autodesk.AutoCAD.Colors
{
    public partial struct Transparency
    {
        [JsonConstructor] public Transparency(byte alpha) { Alpha = alpha; }
        public byte Alpha { get; }
    }
}

namespace Autodesk.AutoCAD.GraphicsInterface
{
    /// <summary>The graphics an application saved with an object, kept as the bytes it wrote.</summary>
    public partial class DrawStream : ICloneable
    {
        public byte[] Data { get; set; } = new byte[0];
        public object Clone() => new DrawStream { Data = (byte[])Data.Clone() };
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial struct PlotStyleDescriptor
    {
        public PlotStyleDescriptor(string name) { Name = name ?? ""; }
        public string Name { get; }
    }

    public abstract partial class Entity
    {
        public Colors.Transparency Transparency { get; set; } = new Colors.Transparency(255);
        public string PlotStyleName { get; set; } = "ByLayer";
        [JsonIgnore] public PlotStyleDescriptor PlotStyleNameId { get => new PlotStyleDescriptor(PlotStyleName); set => PlotStyleName = value.Name; }
    }

    public partial class ProxyEntity
    {
        /// <summary>Null when the application saved no graphics with the object.</summary>
        public GraphicsInterface.DrawStream DrawStream { get; set; }
    }

    public partial class Database
    {
        GCHandle _native;
        /// <summary>What native code receives for this database: a handle that leads back to it.</summary>
        public IntPtr UnmanagedObject => GCHandle.ToIntPtr(_native.IsAllocated ? _native : (_native = GCHandle.Alloc(this, GCHandleType.Weak)));
    }
}
