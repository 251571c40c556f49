// Replacement of the IFC library: ISO 10303-21 writer and reader (.ifc and .ifczip).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using GeometryGym.STEP;

namespace GeometryGym.Ifc
{
	internal static partial class StepSerializer
	{
		private static readonly Dictionary<ModelView, string> mViewNames = new Dictionary<ModelView, string>
		{
			{ ModelView.Ifc4DesignTransfer, "DesignTransferView" }, { ModelView.Ifc4Reference, "ReferenceView" }, { ModelView.ReferenceView_V1_2, "ReferenceView_V1.2" },
			{ ModelView.COORDINATIONVIEW_V2, "CoordinationView_V2.0" }, { ModelView.IFC4X3_ALIGNMENT, "Alignment-basedView" }, { ModelView.Ifc2x3Coordination, "CoordinationView" },
			{ ModelView.Ifc4X3NotAssigned, "NotAssigned" }, { ModelView.Ifc4NotAssigned, "NotAssigned" }, { ModelView.Ifc2x3NotAssigned, "NotAssigned" }, { ModelView.NotDefined, "NotDefined" },
		};
		internal static string SchemaName(ReleaseVersion r)
		{
			switch (r)
			{
				case ReleaseVersion.IFC2X3: return "IFC2X3";
				case ReleaseVersion.IFC4X1: return "IFC4X1";
				case ReleaseVersion.IFC4X2: return "IFC4X2";
				case ReleaseVersion.IFC4X3_RC1: case ReleaseVersion.IFC4X3_RC2: case ReleaseVersion.IFC4X3_RC3: case ReleaseVersion.IFC4X3_RC4:
				case ReleaseVersion.IFC4X3: case ReleaseVersion.IFC4X3_ADD1: case ReleaseVersion.IFC4X3_ADD2: case ReleaseVersion.IFC4X4: return r.ToString();
				default: return "IFC4";
			}
		}

		// ---------------- writer ----------------
		internal static string AttributesText(BaseClassIfc e)
		{
			var sb = new StringBuilder("(");
			bool first = true;
			DatabaseIfc db = e.Database;
			ReleaseVersion release = db?.Release ?? ReleaseVersion.IFC4X3_ADD2;
			foreach (var a in Attributes(e.GetType()))
			{
				if (!e.IsAttributeInRelease(a.Name, release)) continue;
				if (!first) sb.Append(',');
				first = false;
				if (a.Derived) { sb.Append('*'); continue; }
				object v = a.Property?.GetValue(e);
				if (!(v is ITuple) && Members(v) is List<object> members && !members.Any(o => IsWritten(db, o))) { sb.Append('$'); continue; }
				AppendValue(sb, v, db);
			}
			return sb.Append(')').ToString();
		}
		private static void AppendValue(StringBuilder sb, object v, DatabaseIfc db)
		{
			switch (v)
			{
				case null: sb.Append('$'); return;
				case BaseClassIfc b:
					if (db != null && b.Database == null) Adopt(db, b);
					else if (db != null && b.Database != db) b = Duplicate(db, b, db.mDuplicates);
					if (b.StepId <= 0 || db?.mOmitted?.Contains(b) == true) sb.Append('$'); else sb.Append('#').Append(b.StepId);
					return;
				case IfcValue val: sb.Append(val.StepClassName.ToUpperInvariant()).Append('('); AppendPlain(sb, val.Value); sb.Append(')'); return;
				case StepTyped t: sb.Append(t.Name).Append('('); AppendValue(sb, t.Value, db); sb.Append(')'); return;
				case StepEnum en: sb.Append('.').Append(en.Name).Append('.'); return;
				case string s: sb.Append(ParserSTEP.Encode(s)); return;
				case IDictionary d: AppendList(sb, d.Values, db); return;
				case ITuple tu:
					sb.Append('(');
					for (int i = 0; i < tu.Length; i++) { if (i > 0) sb.Append(','); AppendValue(sb, tu[i], db); }
					sb.Append(')');
					return;
				case IEnumerable list: AppendList(sb, list, db); return;
				default: AppendPlain(sb, v); return;
			}
		}
		private static void AppendList(StringBuilder sb, IEnumerable list, DatabaseIfc db)
		{
			sb.Append('(');
			bool first = true;
			foreach (object o in list) { if (!IsWritten(db, o)) continue; if (!first) sb.Append(','); first = false; AppendValue(sb, o, db); }
			sb.Append(')');
		}
		private static void AppendPlain(StringBuilder sb, object v)
		{
			switch (v)
			{
				case null: sb.Append(".U."); return;
				case bool b: sb.Append(b ? ".T." : ".F."); return;
				case double d: sb.Append(double.IsNaN(d) ? "$" : ParserSTEP.DoubleToString(d)); return;
				case float f: sb.Append(ParserSTEP.DoubleToString(f)); return;
				case string s: sb.Append(ParserSTEP.Encode(s)); return;
				case Enum e:
					string n = e.ToString();
					if (n == "NULL" || e is IfcSIPrefix p && p == IfcSIPrefix.NONE) sb.Append('$'); else sb.Append('.').Append(n).Append('.');
					return;
				case IFormattable f2: sb.Append(f2.ToString(null, CultureInfo.InvariantCulture)); return;
				default: sb.Append(ParserSTEP.Encode(v.ToString())); return;
			}
		}

		// Entities left out of the file: a class the file's release does not have, a property set without properties
		// (its HasProperties needs one at least), and then, in turn, an entity whose required attribute would have no
		// value left (a reference to a left-out entity, or an aggregate of only such). A reference in an optional
		// attribute is written $, and a left-out entity is dropped from an aggregate.
		private static readonly HashSet<string> mOptionalReferences = new HashSet<string> { "IfcProduct.ObjectPlacement", "IfcProduct.Representation", "IfcObjectPlacement.PlacementRelTo", "IfcStyledItem.Item", "IfcTypeObject.HasPropertySets", "IfcTypeProduct.RepresentationMaps" };
		private static HashSet<BaseClassIfc> OmittedEntities(DatabaseIfc db)
		{
			var omitted = new HashSet<BaseClassIfc>(db.mEntities.Values.Where(e => e is IfcPropertySet ps && ps.HasProperties.Count == 0 || !FactoryIfc.IsClassInRelease(e.StepClassName, db.Release)));
			db.mOmitted = omitted;
			for (bool more = omitted.Count > 0; more; )
			{
				more = false;
				foreach (BaseClassIfc e in db.mEntities.Values)
				{
					if (omitted.Contains(e)) continue;
					foreach (var a in Attributes(e.GetType()))
					{
						if (a.Derived || !e.IsAttributeInRelease(a.Name, db.Release) || mOptionalReferences.Contains(a.DeclaringClass.Name + "." + a.Name)) continue;
						object v = a.Property?.GetValue(e);
						bool lost = v is BaseClassIfc b ? !IsWritten(db, b) :
							Members(v) is List<object> members && members.Count > 0 && !members.Any(o => IsWritten(db, o));
						if (lost) { omitted.Add(e); more = true; break; }
					}
				}
			}
			return omitted;
		}
		private static bool IsWritten(DatabaseIfc db, object o)
		{
			if (!(o is BaseClassIfc b) || db?.mOmitted == null) return true;
			if (b.Database != db && db.mDuplicates.TryGetValue(b, out BaseClassIfc copy)) b = copy;
			return !db.mOmitted.Contains(b);
		}

		internal static void Write(DatabaseIfc db, TextWriter w, string fileName)
		{
			db.mDuplicates.Clear();
			var data = new StringBuilder();
			// Entities referred to but made without this database (or in another) are registered (or copied) first.
			var registered = new HashSet<int>();
			while (true)
			{
				var pending = db.mEntities.Values.Where(e => !registered.Contains(e.StepId)).ToList();
				if (pending.Count == 0) break;
				foreach (BaseClassIfc e in pending)
				{
					registered.Add(e.StepId);
					var refs = new List<BaseClassIfc>();
					foreach (var a in Attributes(e.GetType())) if (!a.Derived && e.IsAttributeInRelease(a.Name, db.Release)) Collect(a.Property?.GetValue(e), refs);
					foreach (BaseClassIfc b in refs) { if (b.Database == null) Adopt(db, b); else if (b.Database != db) Duplicate(db, b, db.mDuplicates); }
				}
			}
			try
			{
				HashSet<BaseClassIfc> omitted = OmittedEntities(db);
				var written = new HashSet<int>();
				while (true)
				{
					var pending = db.mEntities.Values.Where(e => !written.Contains(e.StepId)).ToList();
					if (pending.Count == 0) break;
					foreach (BaseClassIfc e in pending)
					{
						written.Add(e.StepId);
						if (omitted.Contains(e)) continue;
						data.Append('#').Append(e.StepId).Append('=').Append(e.StepClassName.ToUpperInvariant()).Append(AttributesText(e)).Append(";\r\n");
					}
				}
			}
			finally { db.mOmitted = null; }
			FactoryIfc f = db.Factory;
			string author = f.mPerson == null ? "" : string.Join(" ", new[] { f.mPerson.GivenName, f.mPerson.FamilyName }.Where(s => !string.IsNullOrEmpty(s)));
			string org = f.mOrganization?.Name ?? "";
			string system = f.Application?.ApplicationFullName ?? f.ApplicationFullName ?? "";
			mViewNames.TryGetValue(db.ModelView, out string view);
			w.Write("ISO-10303-21;\r\nHEADER;\r\n");
			w.Write("FILE_DESCRIPTION((" + ParserSTEP.Encode("ViewDefinition [" + (view ?? db.ModelView.ToString()) + "]") + "),'2;1');\r\n");
			// The preprocessor field is written as a fixed text in this stub, whereas the library
			// writes its own name and version there.
			w.Write("FILE_NAME(" + ParserSTEP.Encode(fileName) + "," + ParserSTEP.Encode(IfcDateTime.FormatSTEP(DateTime.Now)) + ",(" + ParserSTEP.Encode(author) + "),(" + ParserSTEP.Encode(org) + ")," +
				ParserSTEP.Encode("IFC library replacement") + "," + ParserSTEP.Encode(system) + "," + ParserSTEP.Encode(db.Authorization ?? "") + ");\r\n");
			w.Write("FILE_SCHEMA(('" + SchemaName(db.Release) + "'));\r\n");
			foreach (string c in db.Comments) w.Write("/* " + (c ?? "").Replace("*/", "* /") + " */\r\n");
			w.Write("ENDSEC;\r\n\r\nDATA;\r\n");
			w.Write(data.ToString());
			w.Write("ENDSEC;\r\n\r\nEND-ISO-10303-21;\r\n");
		}

		// ---------------- reader ----------------
		private class Ref { public int Id; public Ref(int id) { Id = id; } }
		private class Num { public string Text; public Num(string t) { Text = t; } }
		private class Star { }
		private static readonly Star Derived = new Star();
		private static readonly object NoValue = new object();

		private class Parser
		{
			private readonly string s;
			private int p, line = 1;
			public Parser(string text) { s = text; }
			public int Line => line;
			public Exception Error(string message) => new FormatException("IFC file error at line " + line + ": " + message);
			public void Skip()
			{
				while (p < s.Length)
				{
					char c = s[p];
					if (c == '\n') { line++; p++; }
					else if (char.IsWhiteSpace(c)) p++;
					else if (c == '/' && p + 1 < s.Length && s[p + 1] == '*')
					{
						int end = s.IndexOf("*/", p + 2);
						if (end < 0) throw Error("unterminated comment");
						for (int i = p; i < end; i++) if (s[i] == '\n') line++;
						p = end + 2;
					}
					else break;
				}
			}
			public bool End { get { Skip(); return p >= s.Length; } }
			public char Peek() { Skip(); if (p >= s.Length) throw Error("unexpected end of file"); return s[p]; }
			public void Expect(char c) { if (Peek() != c) throw Error("expected '" + c + "' but found '" + s[p] + "'"); p++; }
			public bool TryTake(char c) { if (!End && s[p] == c) { p++; return true; } return false; }
			public string Keyword()
			{
				Skip();
				int st = p;
				while (p < s.Length && (char.IsLetterOrDigit(s[p]) || s[p] == '_' || s[p] == '-')) p++;
				if (p == st) throw Error("expected a keyword but found '" + (p < s.Length ? s[p].ToString() : "end of file") + "'");
				return s.Substring(st, p - st);
			}
			public int EntityId()
			{
				Expect('#');
				int st = p;
				while (p < s.Length && char.IsDigit(s[p])) p++;
				if (p == st) throw Error("expected an entity id");
				return int.Parse(s.Substring(st, p - st), CultureInfo.InvariantCulture);
			}
			public object Value()
			{
				char c = Peek();
				switch (c)
				{
					case '$': p++; return null;
					case '*': p++; return Derived;
					case '#': return new Ref(EntityId());
					case '\'':
						{
							var sb = new StringBuilder();
							p++;
							while (true)
							{
								if (p >= s.Length) throw Error("unterminated string");
								char ch = s[p++];
								if (ch == '\'')
								{
									if (p < s.Length && s[p] == '\'') { sb.Append("''"); p++; continue; }
									break;
								}
								if (ch == '\n') line++;
								if (ch != '\r' && ch != '\n') sb.Append(ch);
							}
							return ParserSTEP.Decode(sb.ToString());
						}
					case '.':
						{
							int end = s.IndexOf('.', p + 1);
							if (end < 0) throw Error("unterminated enumeration");
							string name = s.Substring(p + 1, end - p - 1);
							p = end + 1;
							return new StepEnum(name);
						}
					case '(': return Parameters();
					case '"':
						{
							int end = s.IndexOf('"', p + 1);
							if (end < 0) throw Error("unterminated binary");
							string b = s.Substring(p + 1, end - p - 1);
							p = end + 1;
							return b;
						}
					default:
						if (char.IsDigit(c) || c == '-' || c == '+')
						{
							int st = p++;
							while (p < s.Length && (char.IsDigit(s[p]) || s[p] == '.' || s[p] == 'E' || s[p] == 'e' || s[p] == '-' || s[p] == '+')) p++;
							return new Num(s.Substring(st, p - st));
						}
						if (char.IsLetter(c))
						{
							string name = Keyword();
							Expect('(');
							object inner = Peek() == ')' ? null : Value();
							while (TryTake(',')) Value();
							Expect(')');
							return new StepTyped(name, inner);
						}
						throw Error("unexpected character '" + c + "'");
				}
			}
			public List<object> Parameters()
			{
				Expect('(');
				var list = new List<object>();
				if (TryTake(')')) return list;
				while (true)
				{
					list.Add(Value());
					if (TryTake(',')) continue;
					Expect(')');
					return list;
				}
			}
			// Skips a complex instance "(A(..)B(..))".
			public void SkipComplex()
			{
				Expect('(');
				while (Peek() != ')') { Keyword(); Parameters(); }
				Expect(')');
			}
		}

		internal static void Read(DatabaseIfc db, string text)
		{
			var parser = new Parser(text);
			var records = new List<Tuple<BaseClassIfc, List<object>, int>>();
			string keyword = parser.Keyword();
			if (!keyword.StartsWith("ISO-10303-21")) throw parser.Error("not an ISO 10303-21 file");
			parser.Expect(';');
			db.mReading = true;
			try
			{
				while (!parser.End)
				{
					if (parser.Peek() == '#')
					{
						int line = parser.Line;
						int id = parser.EntityId();
						parser.Expect('=');
						if (parser.Peek() == '(') { parser.SkipComplex(); parser.Expect(';'); continue; }
						string name = parser.Keyword();
						List<object> args = parser.Parameters();
						parser.Expect(';');
						Type t = EntityType(name);
						if (t == null) continue;
						var e = (BaseClassIfc)Activator.CreateInstance(t, true);
						db.Register(e, id);
						records.Add(Tuple.Create(e, args, line));
						continue;
					}
					string kw = parser.Keyword();
					if (kw == "HEADER" || kw == "DATA" || kw == "ENDSEC") { parser.Expect(';'); continue; }
					if (kw.StartsWith("END-ISO-10303-21")) { parser.TryTake(';'); break; }
					List<object> hargs = parser.Parameters();
					parser.Expect(';');
					Header(db, kw, hargs);
				}
				foreach (var r in records)
				{
					try { SetAttributes(db, r.Item1, r.Item2); }
					catch (Exception ex) { throw new FormatException("IFC file error at line " + r.Item3 + ": " + r.Item1.StepClassName + " " + ex.Message, ex); }
				}
				foreach (Action a in db.mDeferred) a();
				db.mDeferred.Clear();
				foreach (var r in records) r.Item1.PostParse();
				foreach (var root in records.Select(r => r.Item1).OfType<IfcRoot>()) if (!string.IsNullOrEmpty(root.GlobalId)) db.mGlobalIds[root.GlobalId] = root;
			}
			finally { db.mReading = false; }
		}

		private static void Header(DatabaseIfc db, string keyword, List<object> args)
		{
			string Str(object o) => o is string s ? s : o is List<object> l ? string.Join(" ", l.OfType<string>()) : "";
			switch (keyword)
			{
				case "FILE_DESCRIPTION":
					string desc = Str(args.ElementAtOrDefault(0));
					int a = desc.IndexOf('['), b = desc.IndexOf(']');
					if (a >= 0 && b > a)
					{
						string view = desc.Substring(a + 1, b - a - 1).Trim();
						var match = mViewNames.Where(kv => string.Equals(kv.Value, view, StringComparison.OrdinalIgnoreCase)).Select(kv => (ModelView?)kv.Key).FirstOrDefault();
						db.ModelView = match ?? (Enum.TryParse(view, true, out ModelView mv) ? mv : ModelView.NotDefined);
					}
					break;
				case "FILE_NAME":
					var info = new STEPFileInformation { Name = Str(args.ElementAtOrDefault(0)) };
					if (DateTime.TryParse(Str(args.ElementAtOrDefault(1)), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime ts)) info.TimeStamp = ts;
					if (args.ElementAtOrDefault(2) is List<object> au) info.Author.AddRange(au.OfType<string>());
					if (args.ElementAtOrDefault(3) is List<object> og) info.Organization.AddRange(og.OfType<string>());
					info.PreprocessorVersion = Str(args.ElementAtOrDefault(4));
					info.OriginatingSystem = Str(args.ElementAtOrDefault(5));
					info.Authorization = Str(args.ElementAtOrDefault(6));
					db.OriginatingFileInformation = info;
					break;
				case "FILE_SCHEMA":
					string schema = Str(args.ElementAtOrDefault(0)).Trim().ToUpperInvariant();
					if (Enum.TryParse(schema, true, out ReleaseVersion rv)) db.Release = rv;
					else if (schema.StartsWith("IFC4X3")) db.Release = ReleaseVersion.IFC4X3;
					else if (schema.StartsWith("IFC4X1")) db.Release = ReleaseVersion.IFC4X1;
					else if (schema.StartsWith("IFC4X2")) db.Release = ReleaseVersion.IFC4X2;
					else if (schema.StartsWith("IFC4")) db.Release = ReleaseVersion.IFC4;
					else if (schema.StartsWith("IFC2X")) db.Release = ReleaseVersion.IFC2X3;
					break;
			}
		}

		private static void SetAttributes(DatabaseIfc db, BaseClassIfc e, List<object> args)
		{
			var attributes = Attributes(e.GetType()).Where(a => e.IsAttributeInRelease(a.Name, db.Release)).ToList();
			for (int i = 0; i < attributes.Count && i < args.Count; i++)
			{
				StepAttribute a = attributes[i];
				object raw = args[i];
				if (a.Derived || a.Property == null || raw == null || raw is Star) continue;
				PropertyInfo pi = a.Property;
				if (!Assign(db, e, pi, raw))
				{
					PropertyInfo obsolete = FindProperty(e.GetType(), a.Name + "_OBSOLETE");
					if (obsolete != null) Assign(db, e, obsolete, raw);
				}
			}
		}

		private static bool IsCollection(Type t) => t != typeof(string) && typeof(IEnumerable).IsAssignableFrom(t) && !typeof(IfcValue).IsAssignableFrom(t) && !typeof(BaseClassIfc).IsAssignableFrom(t);
		private static Type ItemType(Type t)
		{
			if (t.IsArray) return t.GetElementType();
			if (typeof(IDictionary).IsAssignableFrom(t) && t.IsGenericType) return t.GetGenericArguments()[1];
			Type ie = t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IEnumerable<>) ? t : t.GetInterfaces().FirstOrDefault(x => x.IsGenericType && x.GetGenericTypeDefinition() == typeof(IEnumerable<>));
			return ie?.GetGenericArguments()[0] ?? typeof(object);
		}

		// Sets one attribute; false when the value does not fit the property.
		private static bool Assign(DatabaseIfc db, BaseClassIfc e, PropertyInfo pi, object raw)
		{
			Type pt = pi.PropertyType;
			bool canSet = (pi.GetSetMethod(true) ?? FindProperty(pi.DeclaringType, pi.Name)?.GetSetMethod(true)) != null;
			if (IsCollection(pt) && !typeof(ITuple).IsAssignableFrom(pt) && raw is List<object> list)
			{
				Type it = ItemType(pt);
				var items = list.Select(o => Convert(db, o, it)).Where(o => o != NoValue).ToList();
				if (items.Count < list.Count(o => o != null) && items.Count == 0) return false;
				if (items.Any(o => o != null && !it.IsInstanceOfType(o))) return false;
				object target = pi.GetValue(e);
				if (target is IDictionary && db.mReading) { db.mDeferred.Add(() => AddItems(target, items)); return true; }
				if (target != null && (!canSet || target is IStepCollection)) { AddItems(target, items); return true; }
				if (!canSet) return false;
				object value = Convert(db, list, pt);
				if (value == NoValue) return false;
				SetProperty(e, pi, value);
				return true;
			}
			object v = Convert(db, raw, pt);
			if (v == NoValue || !canSet) return false;
			SetProperty(e, pi, v);
			return true;
		}

		private static object Convert(DatabaseIfc db, object raw, Type target)
		{
			Type nt = Nullable.GetUnderlyingType(target);
			if (raw == null || raw is Star) return target == typeof(double) ? double.NaN : target.IsValueType && nt == null ? NoValue : null;
			if (nt != null) target = nt;
			switch (raw)
			{
				case Ref r:
					BaseClassIfc ent = db[r.Id];
					if (ent == null) return null;
					return target.IsInstanceOfType(ent) ? ent : NoValue;
				case StepTyped t:
					{
						if (typeof(IfcValue).IsAssignableFrom(target) || target.IsInterface || target == typeof(object))
						{
							object v = CreateValue(t.Name, t.Value);
							if (v != null && target.IsInstanceOfType(v)) return v;
						}
						if (target == typeof(double) && t.Value is Num n0) return ParseDouble(n0.Text);
						if (target == typeof(object)) return new StepTyped(t.Name, Convert(db, t.Value, typeof(object)));
						return Convert(db, t.Value, target);
					}
				case Num n:
					if (target == typeof(double) || target == typeof(object)) return ParseDouble(n.Text);
					if (target == typeof(float)) return (float)ParseDouble(n.Text);
					if (target == typeof(int)) return (int)Math.Round(ParseDouble(n.Text));
					if (target == typeof(long)) return (long)Math.Round(ParseDouble(n.Text));
					if (target == typeof(string)) return n.Text;
					return NoValue;
				case StepEnum en:
					if (target == typeof(bool)) return en.Name == "T" ? true : en.Name == "F" ? false : NoValue;
					if (target.IsEnum)
					{
						try { return Enum.Parse(target, en.Name, true); }
						catch (ArgumentException)
						{
							string alt = en.Name.Replace("_", "");
							foreach (string name in Enum.GetNames(target)) if (string.Equals(name.Replace("_", ""), alt, StringComparison.OrdinalIgnoreCase)) return Enum.Parse(target, name);
							return NoValue;
						}
					}
					if (target == typeof(object)) return en;
					if (target == typeof(string)) return en.Name;
					return NoValue;
				case string s:
					if (target == typeof(string) || target == typeof(object)) return s;
					if (target.IsEnum) { try { return Enum.Parse(target, s.Replace('-', '_').Replace(' ', '_'), true); } catch (ArgumentException) { return NoValue; } }
					return NoValue;
				case List<object> list:
					{
						if (target == typeof(object)) return list.Select(o => Convert(db, o, typeof(object))).ToList();
						if (typeof(ITuple).IsAssignableFrom(target) && target.IsGenericType)
						{
							Type[] args = target.GetGenericArguments();
							if (list.Count < args.Length) return NoValue;
							object[] vals = new object[args.Length];
							for (int i = 0; i < args.Length; i++) { vals[i] = Convert(db, list[i], args[i]); if (vals[i] == NoValue) return NoValue; }
							return Activator.CreateInstance(target, vals);
						}
						if (!IsCollection(target)) return NoValue;
						Type it = ItemType(target);
						var items = list.Select(o => Convert(db, o, it)).Where(o => o != NoValue).ToList();
						if (target.IsArray)
						{
							Array arr = Array.CreateInstance(it, items.Count);
							for (int i = 0; i < items.Count; i++) arr.SetValue(items[i], i);
							return arr;
						}
						Type concrete = target.IsInterface ? typeof(List<>).MakeGenericType(it) : target;
						object coll = Activator.CreateInstance(concrete, true);
						AddItems(coll, items);
						return coll;
					}
			}
			return NoValue;
		}

		private static double ParseDouble(string s) => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);

		private static object CreateValue(string name, object inner)
		{
			Type t = ClassType(name);
			if (t == null || !typeof(IfcValue).IsAssignableFrom(t) || t.IsAbstract) return null;
			const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
			ConstructorInfo ci;
			switch (inner)
			{
				case string s:
					ci = t.GetConstructor(all, null, new[] { typeof(string) }, null);
					return ci?.Invoke(new object[] { s });
				case Num n:
					double d = ParseDouble(n.Text);
					if ((ci = t.GetConstructor(all, null, new[] { typeof(double) }, null)) != null) return ci.Invoke(new object[] { d });
					if ((ci = t.GetConstructor(all, null, new[] { typeof(long) }, null)) != null) return ci.Invoke(new object[] { (long)Math.Round(d) });
					if ((ci = t.GetConstructor(all, null, new[] { typeof(int) }, null)) != null) return ci.Invoke(new object[] { (int)Math.Round(d) });
					return null;
				case StepEnum en:
					if (en.Name == "U" && (ci = t.GetConstructor(all, null, new[] { typeof(bool?) }, null)) != null) return ci.Invoke(new object[] { null });
					if ((ci = t.GetConstructor(all, null, new[] { typeof(bool) }, null)) != null) return ci.Invoke(new object[] { en.Name == "T" });
					return null;
			}
			return null;
		}
	}

	public partial class DatabaseIfc
	{
		internal bool mReading;
		internal readonly List<Action> mDeferred = new List<Action>();
		internal readonly Dictionary<BaseClassIfc, BaseClassIfc> mDuplicates = new Dictionary<BaseClassIfc, BaseClassIfc>();
		internal HashSet<BaseClassIfc> mOmitted;

		public bool WriteFile(string filePath)
		{
			string full = Path.GetFullPath(filePath);
			string dir = Path.GetDirectoryName(full);
			if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
			bool zip = string.Equals(Path.GetExtension(full), ".ifczip", StringComparison.OrdinalIgnoreCase);
			string name = string.IsNullOrEmpty(FileName) ? Path.GetFileNameWithoutExtension(full) + ".ifc" : Path.GetFileName(FileName);
			var sw = new StringWriter(CultureInfo.InvariantCulture);
			StepSerializer.Write(this, sw, name);
			if (zip)
			{
				if (File.Exists(full)) File.Delete(full);
				using (ZipArchive archive = ZipFile.Open(full, ZipArchiveMode.Create))
				{
					ZipArchiveEntry entry = archive.CreateEntry(Path.GetFileNameWithoutExtension(full) + ".ifc");
					using (var w = new StreamWriter(entry.Open(), new UTF8Encoding(false))) w.Write(sw.ToString());
				}
			}
			else File.WriteAllText(full, sw.ToString(), new UTF8Encoding(false));
			return true;
		}

		private void ReadFile(string filePath)
		{
			string full = Path.GetFullPath(filePath);
			string text;
			if (string.Equals(Path.GetExtension(full), ".ifczip", StringComparison.OrdinalIgnoreCase))
			{
				using (ZipArchive archive = ZipFile.OpenRead(full))
				{
					ZipArchiveEntry entry = archive.Entries.FirstOrDefault(x => x.FullName.EndsWith(".ifc", StringComparison.OrdinalIgnoreCase)) ?? archive.Entries.FirstOrDefault();
					if (entry == null) throw new FormatException("IFC file error at line 0: empty archive " + filePath);
					using (var r = new StreamReader(entry.Open(), Encoding.UTF8)) text = r.ReadToEnd();
				}
			}
			else text = File.ReadAllText(full, Encoding.UTF8);
			SourceFilePath = full;
			FileName = full;
			StepSerializer.Read(this, text);
			mProject = null;
		}
	}
}
