// Stand-in for the CAD host's API: the runtime base classes (plain; no native objects behind them).
using System;

namespace Autodesk.AutoCAD.Runtime
{
    public class DisposableWrapper : IDisposable
    {
        public bool IsDisposed { get; private set; }
        public virtual void Dispose() { IsDisposed = true; }
    }

    public class RXObject : DisposableWrapper
    {
        public static RXClass GetClass(Type type) => new RXClass(type);
    }

    public class RXClass : RXObject
    {
        internal Type Type { get; }
        internal RXClass(Type type) { Type = type; }
        public string Name => Type?.Name;
        public override bool Equals(object obj) => obj is RXClass c && c.Type == Type;
        public override int GetHashCode() => Type?.GetHashCode() ?? 0;
    }
}
