// Replacement of the IFC library: the database's factory of shared entities, units, contexts and products by class name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GeometryGym.STEP;

namespace GeometryGym.Ifc
{
	public class GenerateOptions
	{
		public bool GenerateOwnerHistory { get; set; }
	}

	public class FactoryIfc
	{
		private readonly DatabaseIfc mDatabase;
		private IfcCartesianPoint mOrigin;
		private IfcDirection mXAxis, mYAxis, mZAxis, mXAxisNegative, mYAxisNegative, mZAxisNegative;
		private IfcAxis2Placement3D mXYPlanePlacement;
		private IfcCartesianTransformationOperator3D mXYPlaneTransformation;
		internal IfcPerson mPerson;
		internal IfcOrganization mOrganization;
		private IfcOwnerHistory mOwnerHistory;
		private IfcGeometricRepresentationContext mContext;
		private readonly Dictionary<IfcGeometricRepresentationSubContext.SubContextIdentifier, IfcGeometricRepresentationSubContext> mSubContexts = new Dictionary<IfcGeometricRepresentationSubContext.SubContextIdentifier, IfcGeometricRepresentationSubContext>();
		private readonly Dictionary<string, IfcSIUnit> mSIUnits = new Dictionary<string, IfcSIUnit>();
		private readonly Dictionary<IfcConversionBasedUnit.CommonUnitName, IfcConversionBasedUnit> mConversionUnits = new Dictionary<IfcConversionBasedUnit.CommonUnitName, IfcConversionBasedUnit>();
		private readonly Dictionary<string, IfcProperty> mProperties = new Dictionary<string, IfcProperty>();

		internal FactoryIfc(DatabaseIfc db) { mDatabase = db; }

		public GenerateOptions Options { get; } = new GenerateOptions();
		public IfcApplication Application { get; set; }
		public string ApplicationFullName { get; set; } = "IFC library replacement";

		public IfcCartesianPoint Origin => mOrigin ?? (mOrigin = new IfcCartesianPoint(mDatabase, 0, 0, 0));
		public IfcDirection XAxis => mXAxis ?? (mXAxis = new IfcDirection(mDatabase, 1, 0, 0));
		public IfcDirection YAxis => mYAxis ?? (mYAxis = new IfcDirection(mDatabase, 0, 1, 0));
		public IfcDirection ZAxis => mZAxis ?? (mZAxis = new IfcDirection(mDatabase, 0, 0, 1));
		public IfcDirection XAxisNegative => mXAxisNegative ?? (mXAxisNegative = new IfcDirection(mDatabase, -1, 0, 0));
		public IfcDirection YAxisNegative => mYAxisNegative ?? (mYAxisNegative = new IfcDirection(mDatabase, 0, -1, 0));
		public IfcDirection ZAxisNegative => mZAxisNegative ?? (mZAxisNegative = new IfcDirection(mDatabase, 0, 0, -1));
		public IfcAxis2Placement3D XYPlanePlacement => mXYPlanePlacement ?? (mXYPlanePlacement = new IfcAxis2Placement3D(Origin));
		public IfcCartesianTransformationOperator3D XYPlaneTransformation => mXYPlaneTransformation ?? (mXYPlaneTransformation = new IfcCartesianTransformationOperator3D(Origin));
		public IfcSIUnit SILength => SIUnit(IfcUnitEnum.LENGTHUNIT, IfcSIPrefix.NONE, IfcSIUnitName.METRE);

		public IfcPerson Person => mPerson ?? (mPerson = new IfcPerson(mDatabase));
		public IfcOrganization Organization => mOrganization ?? (mOrganization = new IfcOrganization(mDatabase, "Unknown"));
		internal IfcOwnerHistory OwnerHistory
		{
			get
			{
				if (mOwnerHistory == null)
				{
					bool generate = Options.GenerateOwnerHistory;
					Options.GenerateOwnerHistory = false;
					IfcApplication app = Application ?? (Application = IfcApplication.Construct(Organization, "1.0", ApplicationFullName, "IFC"));
					mOwnerHistory = new IfcOwnerHistory(new IfcPersonAndOrganization(Person, Organization), app);
					Options.GenerateOwnerHistory = generate;
				}
				return mOwnerHistory;
			}
		}

		public IfcGeometricRepresentationContext GeometricRepresentationContext()
		{
			if (mContext != null && mContext.Database == mDatabase) return mContext;
			mContext = mDatabase.Project?.RepresentationContexts.OfType<IfcGeometricRepresentationContext>().FirstOrDefault(c => !(c is IfcGeometricRepresentationSubContext) && (c.ContextType ?? "Model") == "Model")
				?? mDatabase.OfType<IfcGeometricRepresentationContext>().FirstOrDefault(c => !(c is IfcGeometricRepresentationSubContext));
			if (mContext == null)
			{
				mContext = new IfcGeometricRepresentationContext(mDatabase, 3, mDatabase.Tolerance, XYPlanePlacement);
				mDatabase.Project?.RepresentationContexts.Add(mContext);
			}
			return mContext;
		}
		internal void AttachContexts(IfcProject project) { if (mContext != null) project.RepresentationContexts.Add(mContext); }
		public IfcGeometricRepresentationSubContext SubContext(IfcGeometricRepresentationSubContext.SubContextIdentifier identifier)
		{
			if (mSubContexts.TryGetValue(identifier, out var sub) && sub.Database == mDatabase) return sub;
			IfcGeometricRepresentationContext parent = GeometricRepresentationContext();
			sub = parent.HasSubContexts.FirstOrDefault(s => string.Equals(s.ContextIdentifier, identifier.ToString(), StringComparison.OrdinalIgnoreCase))
				?? new IfcGeometricRepresentationSubContext(parent, identifier);
			mSubContexts[identifier] = sub;
			return sub;
		}

		public IfcSIUnit SIUnit(IfcUnitEnum unitType, IfcSIPrefix prefix, IfcSIUnitName name)
		{
			string key = unitType + "|" + prefix + "|" + name;
			if (mSIUnits.TryGetValue(key, out IfcSIUnit u)) return u;
			return mSIUnits[key] = new IfcSIUnit(mDatabase, unitType, prefix, name);
		}
		public IfcUnit LengthUnit(IfcUnitAssignment.Length length)
		{
			switch (length)
			{
				case IfcUnitAssignment.Length.Millimetre: case IfcUnitAssignment.Length.MILLI: return SIUnit(IfcUnitEnum.LENGTHUNIT, IfcSIPrefix.MILLI, IfcSIUnitName.METRE);
				case IfcUnitAssignment.Length.Centimetre: case IfcUnitAssignment.Length.CENTI: return SIUnit(IfcUnitEnum.LENGTHUNIT, IfcSIPrefix.CENTI, IfcSIUnitName.METRE);
				case IfcUnitAssignment.Length.Inch: case IfcUnitAssignment.Length.INCH: return ConversionUnit(IfcConversionBasedUnit.CommonUnitName.inch);
				case IfcUnitAssignment.Length.Foot: case IfcUnitAssignment.Length.FOOT: return ConversionUnit(IfcConversionBasedUnit.CommonUnitName.foot);
				default: return SILength;
			}
		}
		public IfcConversionBasedUnit ConversionUnit(IfcConversionBasedUnit.CommonUnitName name)
		{
			if (mConversionUnits.TryGetValue(name, out var existing)) return existing;
			IfcUnitEnum type; double factor; string text; IfcSIUnitName si; IfcSIPrefix prefix = IfcSIPrefix.NONE;
			Func<double, IfcValue> measure;
			switch (name)
			{
				case IfcConversionBasedUnit.CommonUnitName.inch: type = IfcUnitEnum.LENGTHUNIT; factor = 0.0254; text = "inch"; break;
				case IfcConversionBasedUnit.CommonUnitName.foot: case IfcConversionBasedUnit.CommonUnitName.ft: type = IfcUnitEnum.LENGTHUNIT; factor = 0.3048; text = "foot"; break;
				case IfcConversionBasedUnit.CommonUnitName.MILE: type = IfcUnitEnum.LENGTHUNIT; factor = 1609.344; text = "mile"; break;
				case IfcConversionBasedUnit.CommonUnitName.NAUTICALMILE: type = IfcUnitEnum.LENGTHUNIT; factor = 1852; text = "nautical mile"; break;
				case IfcConversionBasedUnit.CommonUnitName.ft2: type = IfcUnitEnum.AREAUNIT; factor = 0.09290304; text = "square foot"; break;
				case IfcConversionBasedUnit.CommonUnitName.ft3: type = IfcUnitEnum.VOLUMEUNIT; factor = 0.028316846592; text = "cubic foot"; break;
				// Any unit name not listed above falls through to an hour unit in this stub (time,
				// factor 3600 to seconds); the library builds each unit it supports with that
				// unit's own type and factor.
				case IfcConversionBasedUnit.CommonUnitName.HOUR: default: type = IfcUnitEnum.TIMEUNIT; factor = 3600; text = "hour"; break;
			}
			switch (type)
			{
				case IfcUnitEnum.LENGTHUNIT: si = IfcSIUnitName.METRE; measure = v => new IfcLengthMeasure(v); break;
				case IfcUnitEnum.AREAUNIT: si = IfcSIUnitName.SQUARE_METRE; measure = v => new IfcAreaMeasure(v); break;
				case IfcUnitEnum.VOLUMEUNIT: si = IfcSIUnitName.CUBIC_METRE; measure = v => new IfcVolumeMeasure(v); break;
				case IfcUnitEnum.TIMEUNIT: default: si = IfcSIUnitName.SECOND; measure = v => new IfcTimeMeasure(v); break;
			}
			var unit = new IfcConversionBasedUnit(type, text, new IfcMeasureWithUnit(measure(factor), SIUnit(type, prefix, si)));
			mConversionUnits[name] = unit;
			return unit;
		}

		internal static Type ResolveClass(string className, out string predefined)
		{
			predefined = null;
			if (string.IsNullOrEmpty(className)) return null;
			string cls = className.Trim();
			int dot = cls.IndexOf('.');
			if (dot > 0) { predefined = cls.Substring(dot + 1); cls = cls.Substring(0, dot); }
			return BaseClassIfc.GetType(cls);
		}
		// Classes of IFC4X3 that IFC4 does not have: the factory does not build them for an older release, and the
		// writer leaves them out of an older release's file (StepSerializer.OmittedEntities).
		private static readonly HashSet<string> mIfc4x3Only = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "IfcFacility", "IfcBuiltElement", "IfcCourse", "IfcPavement", "IfcKerb", "IfcEarthworksElement", "IfcBorehole", "IfcReferent", "IfcAlignment", "IfcAlignmentHorizontal", "IfcAlignmentVertical", "IfcAlignmentCant", "IfcAlignmentSegment", "IfcLinearElement",
			"IfcAlignmentHorizontalSegment", "IfcAlignmentVerticalSegment", "IfcAlignmentCantSegment", "IfcCurveSegment", "IfcGradientCurve", "IfcSegmentedReferenceCurve", "IfcClothoid", "IfcPolynomialCurve",
			"IfcLinearPlacement", "IfcAxis2PlacementLinear", "IfcPointByDistanceExpression", "IfcRelPositions", "IfcRigidOperation", "IfcSectionedSolid", "IfcSectionedSolidHorizontal", "IfcSectionedSurface",
			"IfcTriangulatedIrregularNetwork", "IfcRoad", "IfcRoadPart", "IfcRailway", "IfcRailwayPart", "IfcBridge", "IfcBridgePart", "IfcFacilityPart", "IfcFacilityPartCommon", "IfcGeotechnicalStratum",
			"IfcBuiltElementType", "IfcCourseType", "IfcKerbType", "IfcPavementType" };
		internal static bool IsClassInRelease(string className, ReleaseVersion release) => release >= ReleaseVersion.IFC4X3_RC1 || !mIfc4x3Only.Contains(className);
		private bool ExistsInRelease(Type t)
		{
			if (mDatabase.Release >= ReleaseVersion.IFC4X3_RC1) return true;
			if (typeof(IfcFacility).IsAssignableFrom(t) && t != typeof(IfcBuilding) || typeof(IfcFacilityPart).IsAssignableFrom(t)) return false;
			return !mIfc4x3Only.Contains(t.Name);
		}
		internal static void SetPredefinedType(BaseClassIfc obj, string predefined)
		{
			if (string.IsNullOrEmpty(predefined)) return;
			PropertyInfo pi = obj.GetType().GetProperty("PredefinedType");
			if (pi == null || !pi.CanWrite) return;
			Type et = Nullable.GetUnderlyingType(pi.PropertyType) ?? pi.PropertyType;
			if (!et.IsEnum) return;
			try { pi.SetValue(obj, Enum.Parse(et, predefined, true)); return; } catch (ArgumentException) { }
			if (Enum.GetNames(et).Contains("USERDEFINED"))
			{
				pi.SetValue(obj, Enum.Parse(et, "USERDEFINED"));
				if (obj is IfcObject o) o.ObjectType = predefined; else if (obj is IfcElementType et2) et2.ElementType = predefined;
			}
		}
		private IfcProduct Construct(Type t, IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation)
		{
			object[] args = { host, placement, representation };
			foreach (ConstructorInfo ci in t.GetConstructors().OrderByDescending(c => c.GetParameters().Length))
			{
				ParameterInfo[] ps = ci.GetParameters();
				if (ps.Length == 0 || ps.Length > 3) continue;
				if (ps.Length == 1 && ps[0].ParameterType == typeof(DatabaseIfc)) continue;
				bool ok = true;
				for (int i = 0; i < ps.Length && ok; i++) ok = args[i] == null ? !ps[i].ParameterType.IsValueType : ps[i].ParameterType.IsInstanceOfType(args[i]);
				if (!ok || host == null) continue;
				var p = (IfcProduct)ci.Invoke(args.Take(ps.Length).ToArray());
				if (placement != null && p.ObjectPlacement == null) p.ObjectPlacement = placement;
				if (representation != null && p.Representation == null) p.Representation = representation;
				return p;
			}
			ConstructorInfo dbc = t.GetConstructor(new[] { typeof(DatabaseIfc) });
			IfcProduct product;
			if (dbc != null)
				product = (IfcProduct)dbc.Invoke(new object[] { mDatabase });
			else
			{
				product = (IfcProduct)Activator.CreateInstance(t, true);
				mDatabase.Register(product);
			}
			if (host is IfcProduct hp) hp.AddElement(product); else host?.AddAggregated(product);
			product.ObjectPlacement = placement;
			product.Representation = representation;
			return product;
		}
		public IfcProduct ConstructProduct(string className, IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation)
		{
			Type t = ResolveClass(className, out string predefined);
			if (t == null || !typeof(IfcProduct).IsAssignableFrom(t)) return null;
			if (!ExistsInRelease(t))
			{
				if (typeof(IfcFacility).IsAssignableFrom(t)) t = typeof(IfcBuilding);
				else if (typeof(IfcFacilityPart).IsAssignableFrom(t)) t = typeof(IfcBuildingStorey);
				else if (typeof(IfcElement).IsAssignableFrom(t)) t = typeof(IfcBuildingElementProxy);
				else return null;
				predefined = null;
			}
			if (t.IsAbstract) return null;
			IfcProduct result = Construct(t, host, placement, representation);
			if (result == null) return null;
			if (result.GetType().Name != ResolveClass(className, out _).Name) result.ObjectType = className;
			SetPredefinedType(result, predefined);
			return result;
		}
		public IfcElement ConstructElement(string className, IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation)
		{
			Type t = ResolveClass(className, out _);
			if (t == null || !typeof(IfcElement).IsAssignableFrom(t))
			{
				var proxy = (IfcElement)Construct(mDatabase.Release >= ReleaseVersion.IFC4X3_RC1 ? typeof(IfcBuiltElement) : typeof(IfcBuildingElementProxy), host, placement, representation);
				proxy.ObjectType = className;
				return proxy;
			}
			return ConstructProduct(className, host, placement, representation) as IfcElement;
		}

		// Deep copy of an entity into this database (the entity itself when it already belongs to it).
		public T Duplicate<T>(T entity)
		{
			if (!(entity is BaseClassIfc e)) return entity;
			if (e.Database == mDatabase) return entity;
			return (T)(object)StepSerializer.Duplicate(mDatabase, e, new Dictionary<BaseClassIfc, BaseClassIfc>());
		}
		// Returns an equal property already in this database, or adds this one.
		public T DuplicateProperty<T>(T property) where T : IfcProperty
		{
			if (property == null) return null;
			if (property.Database != mDatabase) property = Duplicate(property);
			string key = property.StepClassName + StepSerializer.AttributesText(property);
			if (mProperties.TryGetValue(key, out IfcProperty existing) && existing is T t && existing.Database == mDatabase)
			{
				if (existing != property && property.PartOfPset.Count == 0) property.Dispose(false);
				return t;
			}
			mProperties[key] = property;
			return property;
		}
	}
}
