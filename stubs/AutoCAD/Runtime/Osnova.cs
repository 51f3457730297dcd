// Stand-in for the AutoCAD .NET API (AutoCAD cannot be had here): base runtime types.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    public class Exception : System.Exception
    {
        internal Exception(string sporocilo) : base(sporocilo) { }
    }

    public abstract class DisposableWrapper : IDisposable
    {
        internal DisposableWrapper() { }
        public void Dispose() { Zapri(); GC.SuppressFinalize(this); }
        internal virtual void Zapri() { }
    }

    public class RXObject : DisposableWrapper
    {
        internal RXObject() { }
        public virtual object Clone() => MemberwiseClone();
        /// <summary>
        /// Copies nothing here, unlike AutoCAD's CopyFrom.
        /// </summary>
        public virtual void CopyFrom(RXObject source) { }
    }

    public class RXClass : RXObject
    {
        internal RXClass(string dxf) { DxfName = dxf; }
        public string DxfName { get; }
    }
}
