/*
 * Holds export settings for writing a drawing to IFC: output defaults, facet tolerances,
 * per-entity export switches, base point limits, the target schema name, and author, facility and
 * project attributes. SetDatabase is the only member that acts on a model; it copies the
 * owner-history switch into the factory options and then applies the author attributes. The two
 * ShouldSerialize methods return false, so serializers that honour that naming pattern omit the
 * deprecated ModelViewDefinition and UseReleaseCandidate members.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Civil3D_IFC.Civil3D;
using Civil3D_IFC.Exporter;
using GeometryGym.Ifc;
using System;
using System.Collections.Generic;

namespace Civil3D_IFC
{
    public class IfcInfraExportConfiguration
    {
        public  string DefaultOutputFolder = "";


        public bool DefaultIfcZip = false;

        /// <summary>
        /// Kept as one value per unit system, with the imperial value three times the metric one.
        /// </summary>
        public double FacetDistanceToleranceMetric = .002;
        public double FacetDistanceToleranceImperial = .006;
        public bool AbortIfOutOfDate = false;
        public bool AutomaticSaveDocument = false;
        public bool ExportPropertiesFromCivilEntityProperties = true;
        public bool ExportMaterials = true;
        public bool ExportAlignments = true;
        public bool ExportLines { get; set; } = false;
        public bool ExportArcs { get; set; } = false;
        public bool ExportCircles { get; set; } = false;
        public bool ExportEllipses { get; set; } = false;
        public bool ExportSplines { get; set; } = false;
        public bool ExportAutoCADSurfaces { get; set; } = true;
        public bool ExportSubDMesh { get; set; } = true;
        public bool ExportAlignmentWithNoHorizontalGeometry { get; set; } = false;
        public bool ExportAlignmentWithinSpatialStructure { get; set; } = false;
        public bool ExportAlignmentMajorStationsAsReferents = true;
        public bool ExportAlignmentGeometryPointsAsReferents = true;
        public bool ExportAlignmentProfilePointsAsReferents = true;
        public bool ExportAlignmentCantCriticalPointsAsReferents = true;
        public bool ExportAlignmentPolynomialGeometryWithLengthMeasures { get; set; } = true;
        public bool ExportCorridorFeatureLines = false;
        public bool ExportAlignmentMinorStationsAsReferents = false;
        public bool ExportAlignmentSampleLines = true;

        public bool ExportNestedAlignmentWhenMultipleProfiles { get; set; } = true;
        public bool ExportSelectedAlignmentWithAllSubEntities { get; set; } = true;
        public bool ExportCorridors = true;
        public bool ExportCorridorLinks = true;
        public bool ExportCorridorShapesAsFallBackGeometry = true;
        public bool ExportCorridorShapesAsSweptGeometry = true;
        public bool ExportBridges = true;
        public bool ExportCogoPoints = true;
        public bool ExportFeatureLines = true;
        public bool ExportSurfaces = true;
        public bool ExportBlockReferences = true;
        public bool ExportSolids = true;
        public bool ExportBodies = true;
        public bool ExportPoints = true;
        public bool ExportPolylines = true;
        public bool ExportPolyFaceMesh = true;
        public bool VisibleLayersOnly = false;
        public bool ExportListPropertiesAsEnumeration = true;
        public bool BasePointMinExtents = true;
        public bool ExportNonEPSGProjectedCoordinateSystem = true;
        public int BasePointPlanSignificantFigures = 0;
        public int BasePointElevationSignificantFigures = 0;
        public bool ExportRigidOperationCoordinateSystem { get; set; } = true;
        public bool ProjectBasePointOnRootPlacement = false;
        /// <summary>
        /// Paired by unit: 10 miles is about 16.1 km and 300 miles about 483 km, so the metric
        /// error limit is a little looser than the imperial one.
        /// </summary>
        public double BasePointWarningMiles = 10;
        public double BasePointWarningKilometers = 16;
        public double BasePointErrorMiles = 300;
        public double BasePointErrorKilometers = 500;


        /// <summary>
        /// Returns false, so UseReleaseCandidate is left out of serialized output.
        /// </summary>
        public bool ShouldSerializeUseReleaseCandidate ()
        {
            return false;
        }
        [Obsolete("DEPRECATED")]
        public string ModelViewDefinition = "";

        /// <summary>
        /// Stored as the enum member name, for example "IFC4X3_RC1", so it can be compared with the
        /// entries of IFCVerionsCurrentlySupported.
        /// </summary>
        public string IfcVersion = ReleaseVersion.IFC4X3_RC1.ToString();
        [Obsolete("DEPRECATED")]
        public bool UseReleaseCandidate = false;
        public bool ShouldSerializeModelViewDefinition()
        {
            return false;
        }
        /// <summary>
        /// Uses the default case-sensitive string comparer; "DRAFT_IFC4X4" is a literal name, not
        /// taken from ReleaseVersion.
        /// </summary>
        public HashSet<string> IFCVerionsCurrentlySupported = new HashSet<string> { ReleaseVersion.IFC2X3.ToString(), ReleaseVersion.IFC4X3_RC1.ToString(), "DRAFT_IFC4X4" };

        /// <summary>
        /// Can be set to null; SetDatabase then skips the author step.
        /// </summary>
        public AuthorAttributes AuthorAttributes { get; set; } = new AuthorAttributes();
        public FacilityAttributes FacilityAttributes { get; set; } = new FacilityAttributes();
        public ProjectAttributes ProjectAttributes { get; set; } = new ProjectAttributes();
        public List<string> PropertyTemplatePaths { get; set; } = new List<string>();
        public List<string> PropertyManagementPaths { get; set; } = new List<string>();
        public string PropertyListDelimiters { get; set; } = ";";

        /// <summary>
        /// Off by default; SetDatabase copies it into db.Factory.Options.
        /// </summary>
        public bool GenerateOwnerHistory = false;


        /// <summary>
        /// Applies only the owner-history option and, when AuthorAttributes is not null, the author
        /// details; the other settings are not touched here.
        /// </summary>
        public void SetDatabase(DatabaseIfc db)
        {
            db.Factory.Options.GenerateOwnerHistory = this.GenerateOwnerHistory;
            if (AuthorAttributes != null)
                AuthorAttributes.SetDatabase(db);
        }
    }
}
