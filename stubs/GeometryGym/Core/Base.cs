// Replacement of the IFC library: STEP entity base classes, collections, release and view enums.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GeometryGym.Ifc;

namespace GeometryGym.STEP
{
	[AttributeUsage(AttributeTargets.Class, Inherited = false)]
	public class StepAttributesAttribute : Attribute
	{
		public string[] Names { get; }
		public string[] Derived { get; set; }
		public StepAttributesAttribute(params string[] names) { Names = names ?? new string[0]; }
	}

	public abstract class STEPEntity
	{
		public int StepId { get; internal set; }
		public virtual string StepClassName => GetType().Name;
	}

	public class STEPFileInformation
	{
		public string Name { get; set; } = "";
		public DateTime TimeStamp { get; set; } = DateTime.MinValue;
		public List<string> Author { get; } = new List<string>();
		public List<string> Organization { get; } = new List<string>();
		public string PreprocessorVersion { get; set; } = "";
		public string OriginatingSystem { get; set; } = "";
		public string Authorization { get; set; } = "";
	}

	// Holder for a typed parameter NAME(value) and an enumeration .X. the reader could not bind to a class.
	internal class StepTyped { public string Name; public object Value; public StepTyped(string n, object v) { Name = n; Value = v; } }
	internal class StepEnum { public string Name; public StepEnum(string n) { Name = n; } public override string ToString() => Name; }

	internal interface IStepCollection
	{
		void AddObject(object o);
	}
}

namespace GeometryGym.Ifc
{
	using GeometryGym.STEP;

	public enum ReleaseVersion { IFC2X3, IFC2345TO4, IFC4RC4, IFC4, IFC4A1, IFC4A2, IFC4X1, IFC4X2, IFC4X3_RC1, IFC4X3_RC2, IFC4X3_RC3, IFC4X3_RC4, IFC4X3, IFC4X3_ADD1, IFC4X3_ADD2, IFC4X4 }
	public enum ModelView { Ifc4NotAssigned, Ifc4X3NotAssigned, Ifc4DesignTransfer, Ifc4Reference, ReferenceView_V1_2, NotDefined, COORDINATIONVIEW_V2, IFC4X3_ALIGNMENT, Ifc2x3NotAssigned, Ifc2x3Coordination }

	// What SET and LIST share: the items in order, and OnAdd/OnRemove that keep the inverse attributes up to date.
	public abstract class StepCollection<T> : IEnumerable<T>, IStepCollection
	{
		internal readonly List<T> mItems = new List<T>();
		internal Action<T> OnAdd, OnRemove;
		public int Count => mItems.Count;
		public bool Contains(T item) => mItems.Contains(item);
		public abstract void Add(T item);
		public void AddRange(IEnumerable<T> items) { if (items != null) foreach (T t in items.ToList()) Add(t); }
		public bool Remove(T item)
		{
			if (!mItems.Remove(item)) return false;
			if (item != null) OnRemove?.Invoke(item);
			return true;
		}
		public IEnumerator<T> GetEnumerator() => mItems.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => mItems.GetEnumerator();
		void IStepCollection.AddObject(object o) => AddObject(o);
		protected virtual void AddObject(object o) { if (o is T t) Add(t); }
	}

	public class SET<T> : StepCollection<T>
	{
		public override void Add(T item)
		{
			if (item == null || mItems.Contains(item)) return;
			mItems.Add(item);
			OnAdd?.Invoke(item);
		}
	}

	public class LIST<T> : StepCollection<T>
	{
		public T this[int index]
		{
			get => mItems[index];
			set { T old = mItems[index]; mItems[index] = value; if (old != null) OnRemove?.Invoke(old); if (value != null) OnAdd?.Invoke(value); }
		}
		public override void Add(T item) { mItems.Add(item); if (item != null) OnAdd?.Invoke(item); }
		public void Insert(int index, T item) { mItems.Insert(index, item); if (item != null) OnAdd?.Invoke(item); }
		// A list may hold unset members.
		protected override void AddObject(object o) { if (o is T t) Add(t); else if (o == null && default(T) == null) mItems.Add(default(T)); }
	}

	public abstract partial class BaseClassIfc : STEPEntity
	{
		public DatabaseIfc Database { get; internal set; }
		protected BaseClassIfc() { }
		protected BaseClassIfc(DatabaseIfc db) { db?.Register(this); }

		// A class may leave out an attribute that an older release does not have (neither written nor read).
		protected internal virtual bool IsAttributeInRelease(string attribute, ReleaseVersion release) => true;
		// Called by the reader after every attribute of every entity is set.
		protected internal virtual void PostParse() { }

		public override string ToString() => (StepId > 0 ? "#" + StepId + " " : "") + StepClassName + (this is IfcRoot r && !string.IsNullOrEmpty(r.Name) ? " " + r.Name : "");
	}
}
