// Replacement of the IFC library: attribute metadata from [StepAttributes], entity lookups by name, copy and dispose.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GeometryGym.STEP;

namespace GeometryGym.Ifc
{
	internal class StepAttribute
	{
		public string Name;
		public PropertyInfo Property;
		public bool Derived;
		public Type DeclaringClass;
	}

	internal static partial class StepSerializer
	{
		private static readonly Dictionary<Type, List<StepAttribute>> mAttributes = new Dictionary<Type, List<StepAttribute>>();
		private static Dictionary<string, Type> mTypes, mEntityTypes;
		private const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

		internal static PropertyInfo FindProperty(Type t, string name)
		{
			for (Type c = t; c != null && c != typeof(object); c = c.BaseType)
			{
				PropertyInfo pi = c.GetProperty(name, All | BindingFlags.DeclaredOnly);
				if (pi != null) return pi;
			}
			return null;
		}

		internal static List<StepAttribute> Attributes(Type t)
		{
			lock (mAttributes)
			{
				if (mAttributes.TryGetValue(t, out var list)) return list;
				var chain = new List<Type>();
				for (Type c = t; c != null && typeof(BaseClassIfc).IsAssignableFrom(c); c = c.BaseType) chain.Insert(0, c);
				list = new List<StepAttribute>();
				foreach (Type c in chain)
				{
					var a = c.GetCustomAttributes(typeof(StepAttributesAttribute), false).OfType<StepAttributesAttribute>().FirstOrDefault();
					if (a == null) continue;
					if (a.Derived != null) foreach (string d in a.Derived) foreach (var x in list.Where(x => x.Name == d)) x.Derived = true;
					foreach (string n in a.Names) list.Add(new StepAttribute { Name = n, DeclaringClass = c, Property = FindProperty(c, n) ?? FindProperty(t, n) });
				}
				mAttributes[t] = list;
				return list;
			}
		}

		private static void BuildTypes()
		{
			if (mTypes != null) return;
			var types = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
			var entities = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
			Type[] all;
			try { all = typeof(BaseClassIfc).Assembly.GetTypes(); } catch (ReflectionTypeLoadException e) { all = e.Types.Where(x => x != null).ToArray(); }
			foreach (Type t in all.Where(x => x.Namespace == "GeometryGym.Ifc" && !x.IsGenericTypeDefinition && !x.IsNested && x.Name.StartsWith("Ifc")))
			{
				if (!types.ContainsKey(t.Name)) types[t.Name] = t;
				if (typeof(BaseClassIfc).IsAssignableFrom(t) && !t.IsAbstract && !entities.ContainsKey(t.Name)) entities[t.Name] = t;
			}
			mEntityTypes = entities;
			mTypes = types;
		}
		internal static Type ClassType(string name) { BuildTypes(); return name != null && mTypes.TryGetValue(name, out Type t) ? t : null; }
		internal static Type EntityType(string name) { BuildTypes(); return name != null && mEntityTypes.TryGetValue(name, out Type t) ? t : null; }

		internal static object GetValue(BaseClassIfc e, StepAttribute a) => a.Property?.GetValue(e);
		// The members of an aggregate attribute value (a dictionary's values); null when the value is no aggregate.
		internal static List<object> Members(object v) => v is IEnumerable en && !(v is string) && !(v is IfcValue) ? (v is IDictionary d ? d.Values : en).Cast<object>().ToList() : null;

		// The entities this entity refers to through its attributes.
		internal static IEnumerable<BaseClassIfc> References(BaseClassIfc e)
		{
			var result = new List<BaseClassIfc>();
			foreach (var a in Attributes(e.GetType()))
				if (!a.Derived) Collect(GetValue(e, a), result);
			return result;
		}
		private static void Collect(object v, List<BaseClassIfc> result)
		{
			if (v == null || v is string || v is IfcValue) return;
			if (v is BaseClassIfc b) { result.Add(b); return; }
			if (v is StepTyped t) { Collect(t.Value, result); return; }
			if (v is IDictionary d) { foreach (object o in d.Values) Collect(o, result); return; }
			if (v is IEnumerable en) foreach (object o in en) Collect(o, result);
		}

		// Registers an entity made without a database, and the entities it refers to.
		internal static void Adopt(DatabaseIfc db, BaseClassIfc e)
		{
			if (e == null || e.Database != null) return;
			db.Register(e);
			foreach (BaseClassIfc r in References(e)) Adopt(db, r);
		}

		internal static BaseClassIfc Duplicate(DatabaseIfc db, BaseClassIfc e, Dictionary<BaseClassIfc, BaseClassIfc> map)
		{
			if (e == null) return null;
			if (e.Database == db) return e;
			if (map.TryGetValue(e, out BaseClassIfc done)) return done;
			var copy = (BaseClassIfc)Activator.CreateInstance(e.GetType(), true);
			db.Register(copy);
			map[e] = copy;
			foreach (var a in Attributes(e.GetType()))
			{
				if (a.Derived || a.Property == null) continue;
				object v = a.Property.GetValue(e);
				if (v == null) continue;
				if (v is BaseClassIfc b) { SetProperty(copy, a.Property, Duplicate(db, b, map)); continue; }
				if (v is IEnumerable en && !(v is string))
				{
					object target = a.Property.GetValue(copy);
					var items = (v is IDictionary d ? d.Values : en).Cast<object>().Select(o => o is BaseClassIfc ob ? Duplicate(db, ob, map) : o).ToList();
					if (target != null && !a.Property.CanWrite) { AddItems(target, items); continue; }
				}
				if (a.Property.CanWrite) SetProperty(copy, a.Property, v);
			}
			if (copy is IfcRoot root) root.GlobalId = ParserIfc.EncodeGuid(Guid.NewGuid());
			return copy;
		}
		internal static void SetProperty(BaseClassIfc e, PropertyInfo pi, object value)
		{
			MethodInfo set = pi.GetSetMethod(true) ?? FindProperty(pi.DeclaringType, pi.Name)?.GetSetMethod(true);
			set?.Invoke(e, new[] { value });
		}
		internal static void AddItems(object target, IEnumerable<object> items)
		{
			if (target is IStepCollection sc) { foreach (object o in items) sc.AddObject(o); return; }
			if (target is IDictionary d)
			{
				foreach (object o in items) if (o != null) { object key = o.GetType().GetProperty("Name")?.GetValue(o) ?? ""; d[key] = o; }
				return;
			}
			if (target is IList l)
			{
				Type it = target.GetType().IsGenericType ? target.GetType().GetGenericArguments()[0] : typeof(object);
				foreach (object o in items) if (o == null || it.IsInstanceOfType(o)) l.Add(o);
			}
		}
		internal static bool RemoveItem(object target, BaseClassIfc e)
		{
			if (target is IDictionary d)
			{
				var keys = d.Keys.Cast<object>().Where(k => d[k] == e).ToList();
				foreach (var k in keys) d.Remove(k);
				return keys.Count > 0;
			}
			MethodInfo remove = target.GetType().GetMethod("Remove", new[] { e.GetType() }) ?? target.GetType().GetMethods().FirstOrDefault(m => m.Name == "Remove" && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType.IsInstanceOfType(e));
			if (remove == null) return false;
			bool any = false;
			while (Contains(target, e) && remove.Invoke(target, new object[] { e }) is bool b && b) any = true;
			return any;
		}
		private static bool Contains(object target, BaseClassIfc e) => ((IEnumerable)target).Cast<object>().Contains(e);
	}

	public abstract partial class BaseClassIfc
	{
		public static Type GetType(string classNameIfc) => StepSerializer.ClassType(classNameIfc?.Trim());

		// Removes this entity from its database and from every entity that refers to it; with children also
		// the entities it refers to that nothing else uses.
		public bool Dispose(bool children)
		{
			DatabaseIfc db = Database;
			if (db == null) return false;
			List<BaseClassIfc> refs = children ? StepSerializer.References(this).ToList() : null;
			foreach (BaseClassIfc e in db.mEntities.Values.ToList())
			{
				if (e == this) continue;
				foreach (var a in StepSerializer.Attributes(e.GetType()))
				{
					if (a.Property == null || a.Derived) continue;
					object v = a.Property.GetValue(e);
					if (v == null) continue;
					if (v == this) StepSerializer.SetProperty(e, a.Property, null);
					else if (StepSerializer.Members(v)?.Contains(this) == true)
						StepSerializer.RemoveItem(v, this);
				}
			}
			foreach (var a in StepSerializer.Attributes(GetType()))
			{
				if (a.Property == null || a.Derived) continue;
				object v = a.Property.GetValue(this);
				if (v is BaseClassIfc && a.Property.GetSetMethod(true) != null) StepSerializer.SetProperty(this, a.Property, null);
				else if (v is IStepCollection) v.GetType().GetMethod("Clear")?.Invoke(v, null);
			}
			db.Unregister(this);
			if (children)
			{
				foreach (BaseClassIfc r in refs)
				{
					if (r.Database != db) continue;
					bool used = db.mEntities.Values.Any(e => StepSerializer.References(e).Contains(r));
					if (!used) r.Dispose(true);
				}
			}
			return true;
		}
	}
}
