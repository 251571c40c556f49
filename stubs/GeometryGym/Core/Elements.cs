// Replacement of the IFC library: element classes (built, geographic, distribution) and ports.
using System;
using System.Collections.Generic;
using System.Linq;
using GeometryGym.STEP;

namespace GeometryGym.Ifc
{
	[StepAttributes]
	public class IfcBuiltElement : IfcElement
	{
		protected IfcBuiltElement() { }
		public IfcBuiltElement(DatabaseIfc db) : base(db) { }
		public IfcBuiltElement(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
	}
	[StepAttributes("PredefinedType")]
	public class IfcBuildingElementProxy : IfcBuiltElement
	{
		protected IfcBuildingElementProxy() { }
		public IfcBuildingElementProxy(DatabaseIfc db) : base(db) { }
		public IfcBuildingElementProxy(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
		public IfcBuildingElementProxyTypeEnum PredefinedType { get; set; } = IfcBuildingElementProxyTypeEnum.NOTDEFINED;
	}
	[StepAttributes("PredefinedType")]
	public class IfcFooting : IfcBuiltElement
	{
		protected IfcFooting() { }
		public IfcFooting(DatabaseIfc db) : base(db) { }
		public IfcFooting(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
		public IfcFootingTypeEnum PredefinedType { get; set; } = IfcFootingTypeEnum.NOTDEFINED;
	}
	[StepAttributes]
	public class IfcEarthworksElement : IfcBuiltElement
	{
		protected IfcEarthworksElement() { }
		public IfcEarthworksElement(DatabaseIfc db) : base(db) { }
		public IfcEarthworksElement(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
	}
	[StepAttributes("PredefinedType")]
	public class IfcCourse : IfcBuiltElement
	{
		protected IfcCourse() { }
		public IfcCourse(DatabaseIfc db) : base(db) { }
		public IfcCourse(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
		public IfcCourseTypeEnum PredefinedType { get; set; } = IfcCourseTypeEnum.NOTDEFINED;
	}
	[StepAttributes("PredefinedType")]
	public class IfcPavement : IfcBuiltElement
	{
		protected IfcPavement() { }
		public IfcPavement(DatabaseIfc db) : base(db) { }
		public IfcPavement(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
		public IfcPavementTypeEnum PredefinedType { get; set; } = IfcPavementTypeEnum.NOTDEFINED;
	}
	[StepAttributes("PredefinedType")]
	public class IfcKerb : IfcBuiltElement
	{
		protected IfcKerb() { }
		public IfcKerb(DatabaseIfc db) : base(db) { }
		public IfcKerb(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
		public IfcKerbTypeEnum PredefinedType { get; set; } = IfcKerbTypeEnum.NOTDEFINED;
	}
	[StepAttributes("PredefinedType")]
	public class IfcWall : IfcBuiltElement
	{
		protected IfcWall() { }
		public IfcWall(DatabaseIfc db) : base(db) { }
		public IfcWall(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
		public IfcWallTypeEnum PredefinedType { get; set; } = IfcWallTypeEnum.NOTDEFINED;
	}
	[StepAttributes("PredefinedType")]
	public class IfcSlab : IfcBuiltElement
	{
		protected IfcSlab() { }
		public IfcSlab(DatabaseIfc db) : base(db) { }
		public IfcSlab(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
		public IfcSlabTypeEnum PredefinedType { get; set; } = IfcSlabTypeEnum.NOTDEFINED;
	}
	[StepAttributes("PredefinedType")]
	public class IfcBeam : IfcBuiltElement
	{
		protected IfcBeam() { }
		public IfcBeam(DatabaseIfc db) : base(db) { }
		public IfcBeam(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
		public IfcBeamTypeEnum PredefinedType { get; set; } = IfcBeamTypeEnum.NOTDEFINED;
	}
	[StepAttributes("PredefinedType")]
	public class IfcColumn : IfcBuiltElement
	{
		protected IfcColumn() { }
		public IfcColumn(DatabaseIfc db) : base(db) { }
		public IfcColumn(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
		public IfcColumnTypeEnum PredefinedType { get; set; } = IfcColumnTypeEnum.NOTDEFINED;
	}
	[StepAttributes("PredefinedType")]
	public class IfcMember : IfcBuiltElement
	{
		protected IfcMember() { }
		public IfcMember(DatabaseIfc db) : base(db) { }
		public IfcMember(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
		public IfcMemberTypeEnum PredefinedType { get; set; } = IfcMemberTypeEnum.NOTDEFINED;
	}
	[StepAttributes("PredefinedType")]
	public class IfcPlate : IfcBuiltElement
	{
		protected IfcPlate() { }
		public IfcPlate(DatabaseIfc db) : base(db) { }
		public IfcPlate(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
		public IfcPlateTypeEnum PredefinedType { get; set; } = IfcPlateTypeEnum.NOTDEFINED;
	}
	[StepAttributes("PredefinedType")]
	public class IfcRailing : IfcBuiltElement
	{
		protected IfcRailing() { }
		public IfcRailing(DatabaseIfc db) : base(db) { }
		public IfcRailing(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
		public IfcRailingTypeEnum PredefinedType { get; set; } = IfcRailingTypeEnum.NOTDEFINED;
	}
	[StepAttributes("PredefinedType")]
	public class IfcGeographicElement : IfcElement
	{
		protected IfcGeographicElement() { }
		public IfcGeographicElement(DatabaseIfc db) : base(db) { }
		public IfcGeographicElement(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
		public IfcGeographicElementTypeEnum PredefinedType { get; set; } = IfcGeographicElementTypeEnum.NOTDEFINED;
	}
	[StepAttributes]
	public class IfcCivilElement : IfcElement
	{
		protected IfcCivilElement() { }
		public IfcCivilElement(DatabaseIfc db) : base(db) { }
		public IfcCivilElement(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
	}
	[StepAttributes("PredefinedType")]
	public class IfcElementAssembly : IfcElement
	{
		protected IfcElementAssembly() { }
		public IfcElementAssembly(DatabaseIfc db) : base(db) { }
		public IfcElementAssembly(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
		public IfcElementAssemblyTypeEnum PredefinedType { get; set; } = IfcElementAssemblyTypeEnum.NOTDEFINED;
	}
	[StepAttributes]
	public class IfcDistributionElement : IfcElement
	{
		protected IfcDistributionElement() { }
		public IfcDistributionElement(DatabaseIfc db) : base(db) { }
		public IfcDistributionElement(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
	}
	[StepAttributes]
	public class IfcDistributionFlowElement : IfcDistributionElement
	{
		protected IfcDistributionFlowElement() { }
		public IfcDistributionFlowElement(DatabaseIfc db) : base(db) { }
		public IfcDistributionFlowElement(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
	}
	[StepAttributes("PredefinedType")]
	public class IfcDistributionChamberElement : IfcDistributionFlowElement
	{
		protected IfcDistributionChamberElement() { }
		public IfcDistributionChamberElement(DatabaseIfc db) : base(db) { }
		public IfcDistributionChamberElement(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
		public IfcDistributionChamberElementTypeEnum PredefinedType { get; set; } = IfcDistributionChamberElementTypeEnum.NOTDEFINED;
	}
	[StepAttributes]
	public class IfcFlowSegment : IfcDistributionFlowElement
	{
		protected IfcFlowSegment() { }
		public IfcFlowSegment(DatabaseIfc db) : base(db) { }
		public IfcFlowSegment(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
	}
	[StepAttributes]
	public class IfcFlowFitting : IfcDistributionFlowElement
	{
		protected IfcFlowFitting() { }
		public IfcFlowFitting(DatabaseIfc db) : base(db) { }
		public IfcFlowFitting(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
	}
	[StepAttributes]
	public class IfcFlowController : IfcDistributionFlowElement
	{
		protected IfcFlowController() { }
		public IfcFlowController(DatabaseIfc db) : base(db) { }
		public IfcFlowController(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
	}
	[StepAttributes]
	public class IfcFlowMovingDevice : IfcDistributionFlowElement
	{
		protected IfcFlowMovingDevice() { }
		public IfcFlowMovingDevice(DatabaseIfc db) : base(db) { }
		public IfcFlowMovingDevice(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
	}
	[StepAttributes]
	public class IfcFlowTerminal : IfcDistributionFlowElement
	{
		protected IfcFlowTerminal() { }
		public IfcFlowTerminal(DatabaseIfc db) : base(db) { }
		public IfcFlowTerminal(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
	}
	[StepAttributes]
	public class IfcFlowStorageDevice : IfcDistributionFlowElement
	{
		protected IfcFlowStorageDevice() { }
		public IfcFlowStorageDevice(DatabaseIfc db) : base(db) { }
		public IfcFlowStorageDevice(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
	}
	[StepAttributes]
	public class IfcFlowTreatmentDevice : IfcDistributionFlowElement
	{
		protected IfcFlowTreatmentDevice() { }
		public IfcFlowTreatmentDevice(DatabaseIfc db) : base(db) { }
		public IfcFlowTreatmentDevice(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
	}
	[StepAttributes("PredefinedType")]
	public class IfcPipeSegment : IfcFlowSegment
	{
		protected IfcPipeSegment() { }
		public IfcPipeSegment(DatabaseIfc db) : base(db) { }
		public IfcPipeSegment(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
		public IfcPipeSegmentTypeEnum PredefinedType { get; set; } = IfcPipeSegmentTypeEnum.NOTDEFINED;
	}
	[StepAttributes("PredefinedType")]
	public class IfcPipeFitting : IfcFlowFitting
	{
		protected IfcPipeFitting() { }
		public IfcPipeFitting(DatabaseIfc db) : base(db) { }
		public IfcPipeFitting(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
		public IfcPipeFittingTypeEnum PredefinedType { get; set; } = IfcPipeFittingTypeEnum.NOTDEFINED;
	}
	[StepAttributes("PredefinedType")]
	public class IfcValve : IfcFlowController
	{
		protected IfcValve() { }
		public IfcValve(DatabaseIfc db) : base(db) { }
		public IfcValve(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
		public IfcValveTypeEnum PredefinedType { get; set; } = IfcValveTypeEnum.NOTDEFINED;
	}
	[StepAttributes("PredefinedType")]
	public class IfcPump : IfcFlowMovingDevice
	{
		protected IfcPump() { }
		public IfcPump(DatabaseIfc db) : base(db) { }
		public IfcPump(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
		public IfcPumpTypeEnum PredefinedType { get; set; } = IfcPumpTypeEnum.NOTDEFINED;
	}
	[StepAttributes("PredefinedType")]
	public class IfcSanitaryTerminal : IfcFlowTerminal
	{
		protected IfcSanitaryTerminal() { }
		public IfcSanitaryTerminal(DatabaseIfc db) : base(db) { }
		public IfcSanitaryTerminal(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
		public IfcSanitaryTerminalTypeEnum PredefinedType { get; set; } = IfcSanitaryTerminalTypeEnum.NOTDEFINED;
	}
	[StepAttributes("PredefinedType")]
	public class IfcTank : IfcFlowStorageDevice
	{
		protected IfcTank() { }
		public IfcTank(DatabaseIfc db) : base(db) { }
		public IfcTank(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
		public IfcTankTypeEnum PredefinedType { get; set; } = IfcTankTypeEnum.NOTDEFINED;
	}
	[StepAttributes("PredefinedType")]
	public class IfcInterceptor : IfcFlowTreatmentDevice
	{
		protected IfcInterceptor() { }
		public IfcInterceptor(DatabaseIfc db) : base(db) { }
		public IfcInterceptor(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
		public IfcInterceptorTypeEnum PredefinedType { get; set; } = IfcInterceptorTypeEnum.NOTDEFINED;
	}
	[StepAttributes]
	public abstract class IfcFeatureElement : IfcElement
	{
		protected IfcFeatureElement() { }
		protected IfcFeatureElement(DatabaseIfc db) : base(db) { }
		protected IfcFeatureElement(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
	}
	[StepAttributes]
	public abstract class IfcGeotechnicalElement : IfcElement
	{
		protected IfcGeotechnicalElement() { }
		protected IfcGeotechnicalElement(DatabaseIfc db) : base(db) { }
		protected IfcGeotechnicalElement(IfcObjectDefinition host, IfcObjectPlacement placement, IfcProductDefinitionShape representation) : base(host, placement, representation) { }
	}
	public enum IfcGeotechnicalStratumTypeEnum { SOLID, VOID, WATER, USERDEFINED, NOTDEFINED }
	// A concrete geotechnical element, so that files holding strata (surfaces read by the importer) can be read.
	[StepAttributes("PredefinedType")]
	public class IfcGeotechnicalStratum : IfcGeotechnicalElement
	{
		/// <summary>
		/// Only this protected constructor exists here, so other code can create a stratum only
		/// through reflection, as FactoryIfc.Construct does with Activator.CreateInstance; the
		/// library's class has public constructors.
		/// </summary>
		protected IfcGeotechnicalStratum() { }
		public IfcGeotechnicalStratumTypeEnum PredefinedType { get; set; } = IfcGeotechnicalStratumTypeEnum.NOTDEFINED;
	}
	[StepAttributes]
	public abstract class IfcPort : IfcProduct
	{
		protected IfcPort() { }
		protected IfcPort(DatabaseIfc db) : base(db) { }
	}
	[StepAttributes("FlowDirection", "PredefinedType", "SystemType")]
	public class IfcDistributionPort : IfcPort
	{
		protected IfcDistributionPort() { }
		public IfcDistributionPort(IfcElement host) : base(host.Database)
		{
			if (Database.Release < ReleaseVersion.IFC4) new IfcRelConnectsPortToElement(this, host);
			else host.AddNested(this);
			if (host.ObjectPlacement != null) ObjectPlacement = new IfcLocalPlacement(host.ObjectPlacement, Database.Factory.XYPlanePlacement);
		}
		public IfcFlowDirectionEnum FlowDirection { get; set; } = IfcFlowDirectionEnum.NOTDEFINED;
		public IfcDistributionPortTypeEnum PredefinedType { get; set; } = IfcDistributionPortTypeEnum.NOTDEFINED;
		public IfcDistributionSystemEnum SystemType { get; set; } = IfcDistributionSystemEnum.NOTDEFINED;
		protected internal override bool IsAttributeInRelease(string attribute, ReleaseVersion release) => release >= ReleaseVersion.IFC4 || attribute == "FlowDirection";
	}

}
