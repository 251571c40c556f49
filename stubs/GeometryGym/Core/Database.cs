// Replacement of the IFC library: the model database (registration, lookups, units, header data).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GeometryGym.STEP;

namespace GeometryGym.Ifc
{
	public partial class DatabaseIfc : IEnumerable<BaseClassIfc>
	{
		internal readonly SortedDictionary<int, BaseClassIfc> mEntities = new SortedDictionary<int, BaseClassIfc>();
		internal readonly Dictionary<string, IfcRoot> mGlobalIds = new Dictionary<string, IfcRoot>();
		internal int mNextId = 1;
		private FactoryIfc mFactory;
		private IfcProject mProject;
		private double mTolerance = double.NaN;

		public DatabaseIfc() : this(ModelView.Ifc4X3NotAssigned) { }
		public DatabaseIfc(ModelView view)
		{
			ModelView = view;
			Release = view == ModelView.Ifc4DesignTransfer || view == ModelView.Ifc4NotAssigned || view == ModelView.Ifc4Reference || view == ModelView.ReferenceView_V1_2 ? ReleaseVersion.IFC4 :
				view == ModelView.COORDINATIONVIEW_V2 || view == ModelView.Ifc2x3NotAssigned || view == ModelView.Ifc2x3Coordination ? ReleaseVersion.IFC2X3 : ReleaseVersion.IFC4X3_ADD2;
		}
		public DatabaseIfc(string filePath) : this(ModelView.Ifc4X3NotAssigned) { ReadFile(filePath); }

		public ReleaseVersion Release { get; set; }
		public ModelView ModelView { get; set; }
		public FactoryIfc Factory => mFactory ?? (mFactory = new FactoryIfc(this));
		public IfcProject Project { get => mProject ?? (mProject = this.OfType<IfcProject>().FirstOrDefault()); internal set => mProject = value; }
		public string FileName { get; set; } = "";
		public List<string> Comments { get; } = new List<string>();
		public string Authorization { get; set; } = "";
		public STEPFileInformation OriginatingFileInformation = null;
		public string SourceFilePath { get; internal set; } = "";

		public double Tolerance
		{
			get
			{
				if (!double.IsNaN(mTolerance)) return mTolerance;
				var ctx = Project?.RepresentationContexts.OfType<IfcGeometricRepresentationContext>().FirstOrDefault(c => !(c is IfcGeometricRepresentationSubContext));
				double p = ctx == null ? double.NaN : ctx.Precision;
				return !double.IsNaN(p) && p > 0 ? p : 0.0001 / LengthSIFactor();
			}
			set => mTolerance = value;
		}

		internal double LengthSIFactor()
		{
			IfcNamedUnit u = Project?.UnitsInContext?[IfcUnitEnum.LENGTHUNIT];
			return u == null ? 1 : u.SIFactor();
		}
		// The SI scale of the model's length unit: metres per unit (0.001 in a millimetre model).
		public double ScaleSI => LengthSIFactor();
		// Factor that turns the model's plane angle unit into radians.
		public double ScaleAngle()
		{
			IfcNamedUnit u = Project?.UnitsInContext?[IfcUnitEnum.PLANEANGLEUNIT];
			return u == null ? 1 : u.SIFactor();
		}

		public BaseClassIfc this[string globalId] => globalId != null && mGlobalIds.TryGetValue(globalId, out IfcRoot r) ? r : null;
		public BaseClassIfc this[int stepId] => mEntities.TryGetValue(stepId, out BaseClassIfc e) ? e : null;

		internal void Register(BaseClassIfc entity)
		{
			if (entity.Database == this && entity.StepId > 0) return;
			entity.Database = this;
			entity.StepId = mNextId++;
			mEntities[entity.StepId] = entity;
			if (entity is IfcRoot root && !string.IsNullOrEmpty(root.GlobalId)) mGlobalIds[root.GlobalId] = root;
			if (entity is IfcProject p && mProject == null) mProject = p;
		}
		internal void Register(BaseClassIfc entity, int stepId)
		{
			entity.Database = this;
			entity.StepId = stepId;
			mEntities[stepId] = entity;
			if (stepId >= mNextId) mNextId = stepId + 1;
		}
		internal void Unregister(BaseClassIfc entity)
		{
			if (entity.Database != this) return;
			mEntities.Remove(entity.StepId);
			if (entity is IfcRoot root && root.GlobalId != null && mGlobalIds.TryGetValue(root.GlobalId, out IfcRoot r) && r == root) mGlobalIds.Remove(root.GlobalId);
			if (mProject == entity) mProject = null;
		}

		public IEnumerator<BaseClassIfc> GetEnumerator() => mEntities.Values.ToList().GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
