// Stand-in for the CAD host's API: geometry value collections and bounding block.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Geometry
{
    /// <summary>A plain list of values that also works as a non-generic IList (the host's collections are both).</summary>
    public class ValueCollection<T> : IList, IEnumerable<T>
    {
        internal readonly List<T> Items = new List<T>();
        public ValueCollection() { }
        public ValueCollection(T[] values) { Items.AddRange(values); }
        public int Add(T value) { Items.Add(value); return Items.Count - 1; }
        public void RemoveAt(int index) => Items.RemoveAt(index);
        public void Clear() => Items.Clear();
        public int Count => Items.Count;
        public T this[int index] { get => Items[index]; set => Items[index] = value; }
        public T[] ToArray() => Items.ToArray();
        public IEnumerator<T> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
        int IList.Add(object value) => Add((T)value);
        bool IList.Contains(object value) => value is T t && Items.Contains(t);
        int IList.IndexOf(object value) => value is T t ? Items.IndexOf(t) : -1;
        void IList.Insert(int index, object value) => Items.Insert(index, (T)value);
        void IList.Remove(object value) { if (value is T t) Items.Remove(t); }
        object IList.this[int index] { get => Items[index]; set => Items[index] = (T)value; }
        bool IList.IsReadOnly => false;
        bool IList.IsFixedSize => false;
        void ICollection.CopyTo(System.Array array, int index) => ((ICollection)Items).CopyTo(array, index);
        bool ICollection.IsSynchronized => false;
        object ICollection.SyncRoot => Items;
    }

    public class Point3dCollection : ValueCollection<Point3d>
    {
        public Point3dCollection() { }
        public Point3dCollection(Point3d[] points) : base(points) { }
    }

    public class Point2dCollection : ValueCollection<Point2d>
    {
        public Point2dCollection() { }
    }

    public class IntegerCollection : ValueCollection<int>
    {
        public IntegerCollection() { }
        public IntegerCollection(int[] values) : base(values) { }
    }

    public class DoubleCollection : ValueCollection<double>
    {
        public DoubleCollection() { }
        public DoubleCollection(double[] values) : base(values) { }
    }

    public class BoundBlock3d
    {
        Point3d mMin, mMax;
        bool mEmpty = true;
        public BoundBlock3d() { }
        public BoundBlock3d Extend(Point3d p)
        {
            if (mEmpty) { mMin = mMax = p; mEmpty = false; }
            else
            {
                mMin = new Point3d(System.Math.Min(mMin.X, p.X), System.Math.Min(mMin.Y, p.Y), System.Math.Min(mMin.Z, p.Z));
                mMax = new Point3d(System.Math.Max(mMax.X, p.X), System.Math.Max(mMax.Y, p.Y), System.Math.Max(mMax.Z, p.Z));
            }
            return this;
        }
        public Point3d GetMinimumPoint() => mMin;
        public Point3d GetMaximumPoint() => mMax;
    }
}
