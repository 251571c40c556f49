// Replacement of the IFC library: concrete element type classes.
using GeometryGym.STEP;

namespace GeometryGym.Ifc
{
	[StepAttributes("PredefinedType")]
	public class IfcBuiltElementType : IfcElementType
	{
		protected IfcBuiltElementType() { }
		public IfcBuiltElementType(DatabaseIfc db, string name) : base(db, name) { }
		public IfcBuiltElementTypeEnum PredefinedType { get; set; } = IfcBuiltElementTypeEnum.NOTDEFINED;
	}
	[StepAttributes("PredefinedType")]
	public class IfcBuildingElementProxyType : IfcElementType
	{
		protected IfcBuildingElementProxyType() { }
		public IfcBuildingElementProxyType(DatabaseIfc db, string name) : base(db, name) { }
		public IfcBuildingElementProxyTypeEnum PredefinedType { get; set; } = IfcBuildingElementProxyTypeEnum.NOTDEFINED;
	}
	[StepAttributes("PredefinedType")]
	public class IfcFootingType : IfcElementType
	{
		protected IfcFootingType() { }
		public IfcFootingType(DatabaseIfc db, string name) : base(db, name) { }
		public IfcFootingTypeEnum PredefinedType { get; set; } = IfcFootingTypeEnum.NOTDEFINED;
	}
	[StepAttributes("PredefinedType")]
	public class IfcGeographicElementType : IfcElementType
	{
		protected IfcGeographicElementType() { }
		public IfcGeographicElementType(DatabaseIfc db, string name) : base(db, name) { }
		public IfcGeographicElementTypeEnum PredefinedType { get; set; } = IfcGeographicElementTypeEnum.NOTDEFINED;
	}
	[StepAttributes("PredefinedType")]
	public class IfcPipeSegmentType : IfcElementType
	{
		protected IfcPipeSegmentType() { }
		public IfcPipeSegmentType(DatabaseIfc db, string name) : base(db, name) { }
		public IfcPipeSegmentTypeEnum PredefinedType { get; set; } = IfcPipeSegmentTypeEnum.NOTDEFINED;
	}
	[StepAttributes("PredefinedType")]
	public class IfcPipeFittingType : IfcElementType
	{
		protected IfcPipeFittingType() { }
		public IfcPipeFittingType(DatabaseIfc db, string name) : base(db, name) { }
		public IfcPipeFittingTypeEnum PredefinedType { get; set; } = IfcPipeFittingTypeEnum.NOTDEFINED;
	}
	[StepAttributes("PredefinedType")]
	public class IfcValveType : IfcElementType
	{
		protected IfcValveType() { }
		public IfcValveType(DatabaseIfc db, string name) : base(db, name) { }
		public IfcValveTypeEnum PredefinedType { get; set; } = IfcValveTypeEnum.NOTDEFINED;
	}
	[StepAttributes("PredefinedType")]
	public class IfcPumpType : IfcElementType
	{
		protected IfcPumpType() { }
		public IfcPumpType(DatabaseIfc db, string name) : base(db, name) { }
		public IfcPumpTypeEnum PredefinedType { get; set; } = IfcPumpTypeEnum.NOTDEFINED;
	}
	[StepAttributes("PredefinedType")]
	public class IfcDistributionChamberElementType : IfcElementType
	{
		protected IfcDistributionChamberElementType() { }
		public IfcDistributionChamberElementType(DatabaseIfc db, string name) : base(db, name) { }
		public IfcDistributionChamberElementTypeEnum PredefinedType { get; set; } = IfcDistributionChamberElementTypeEnum.NOTDEFINED;
	}
	[StepAttributes("PredefinedType")]
	public class IfcCourseType : IfcElementType
	{
		protected IfcCourseType() { }
		public IfcCourseType(DatabaseIfc db, string name) : base(db, name) { }
		public IfcCourseTypeEnum PredefinedType { get; set; } = IfcCourseTypeEnum.NOTDEFINED;
	}
	[StepAttributes("PredefinedType")]
	public class IfcPavementType : IfcElementType
	{
		protected IfcPavementType() { }
		public IfcPavementType(DatabaseIfc db, string name) : base(db, name) { }
		public IfcPavementTypeEnum PredefinedType { get; set; } = IfcPavementTypeEnum.NOTDEFINED;
	}
	[StepAttributes("PredefinedType")]
	public class IfcKerbType : IfcElementType
	{
		protected IfcKerbType() { }
		public IfcKerbType(DatabaseIfc db, string name) : base(db, name) { }
		public IfcKerbTypeEnum PredefinedType { get; set; } = IfcKerbTypeEnum.NOTDEFINED;
	}
	[StepAttributes("PredefinedType")]
	public class IfcWallType : IfcElementType
	{
		protected IfcWallType() { }
		public IfcWallType(DatabaseIfc db, string name) : base(db, name) { }
		public IfcWallTypeEnum PredefinedType { get; set; } = IfcWallTypeEnum.NOTDEFINED;
	}
	[StepAttributes("PredefinedType")]
	public class IfcSlabType : IfcElementType
	{
		protected IfcSlabType() { }
		public IfcSlabType(DatabaseIfc db, string name) : base(db, name) { }
		public IfcSlabTypeEnum PredefinedType { get; set; } = IfcSlabTypeEnum.NOTDEFINED;
	}
	[StepAttributes("PredefinedType")]
	public class IfcBeamType : IfcElementType
	{
		protected IfcBeamType() { }
		public IfcBeamType(DatabaseIfc db, string name) : base(db, name) { }
		public IfcBeamTypeEnum PredefinedType { get; set; } = IfcBeamTypeEnum.NOTDEFINED;
	}
	[StepAttributes("PredefinedType")]
	public class IfcColumnType : IfcElementType
	{
		protected IfcColumnType() { }
		public IfcColumnType(DatabaseIfc db, string name) : base(db, name) { }
		public IfcColumnTypeEnum PredefinedType { get; set; } = IfcColumnTypeEnum.NOTDEFINED;
	}
	[StepAttributes("PredefinedType")]
	public class IfcMemberType : IfcElementType
	{
		protected IfcMemberType() { }
		public IfcMemberType(DatabaseIfc db, string name) : base(db, name) { }
		public IfcMemberTypeEnum PredefinedType { get; set; } = IfcMemberTypeEnum.NOTDEFINED;
	}
	[StepAttributes("PredefinedType")]
	public class IfcPlateType : IfcElementType
	{
		protected IfcPlateType() { }
		public IfcPlateType(DatabaseIfc db, string name) : base(db, name) { }
		public IfcPlateTypeEnum PredefinedType { get; set; } = IfcPlateTypeEnum.NOTDEFINED;
	}
	[StepAttributes("PredefinedType")]
	public class IfcRailingType : IfcElementType
	{
		protected IfcRailingType() { }
		public IfcRailingType(DatabaseIfc db, string name) : base(db, name) { }
		public IfcRailingTypeEnum PredefinedType { get; set; } = IfcRailingTypeEnum.NOTDEFINED;
	}
	[StepAttributes("PredefinedType")]
	public class IfcElementAssemblyType : IfcElementType
	{
		protected IfcElementAssemblyType() { }
		public IfcElementAssemblyType(DatabaseIfc db, string name) : base(db, name) { }
		public IfcElementAssemblyTypeEnum PredefinedType { get; set; } = IfcElementAssemblyTypeEnum.NOTDEFINED;
	}
	[StepAttributes("PredefinedType")]
	public class IfcSanitaryTerminalType : IfcElementType
	{
		protected IfcSanitaryTerminalType() { }
		public IfcSanitaryTerminalType(DatabaseIfc db, string name) : base(db, name) { }
		public IfcSanitaryTerminalTypeEnum PredefinedType { get; set; } = IfcSanitaryTerminalTypeEnum.NOTDEFINED;
	}
	[StepAttributes("PredefinedType")]
	public class IfcTankType : IfcElementType
	{
		protected IfcTankType() { }
		public IfcTankType(DatabaseIfc db, string name) : base(db, name) { }
		public IfcTankTypeEnum PredefinedType { get; set; } = IfcTankTypeEnum.NOTDEFINED;
	}
	[StepAttributes("PredefinedType")]
	public class IfcInterceptorType : IfcElementType
	{
		protected IfcInterceptorType() { }
		public IfcInterceptorType(DatabaseIfc db, string name) : base(db, name) { }
		public IfcInterceptorTypeEnum PredefinedType { get; set; } = IfcInterceptorTypeEnum.NOTDEFINED;
	}
}
