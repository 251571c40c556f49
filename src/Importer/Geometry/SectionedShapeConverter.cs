/*
 * Builds a lofted AutoCAD solid or surface from an IFC shape made of cross-section profiles placed
 * along a directrix. The abstract base holds the shape, the directrix, the factory and the product
 * scale. Subclasses supply matching lists of profiles and linear placements. ExtractEntity turns
 * each profile into a scaled polyline, moves it to its placement relative to the first one, lofts
 * the set with ruled sections, shifts the result back and adds it to model space. The subclass
 * shown reads both lists from a horizontal sectioned solid, and any failure returns null, logged
 * only when requested.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

using Civil3D_IFC.Civil3D;
using Civil3D_IFC.ExtensionMethods;

using GeometryGym.Ifc;

namespace Civil3D_IFC.Importer.Geometry
{
    abstract class SectionedShapeConverter<T> where T : IfcGeometricRepresentationItem
    {
        /// <summary>
        /// This field is protected so subclasses can read their cross sections and placements from
        /// the shape.
        /// </summary>
        protected T mSectionedShape;
        private IfcCurve mDirectrix;
        private double mScale = 1.0;
        private Matrix3d mProductTransform = Matrix3d.Identity;
        private double mTolerance = 0.0001;
        private ImportFactory mImportFactory;
        private bool mValidInputs = true;

        /// <summary>
        /// Decides whether ExtractEntity builds a solid or a surface; it defaults to a solid, and
        /// being protected lets a subclass switch.
        /// </summary>
        protected bool mIsSolid = true;

        internal SectionedShapeConverter(T sectionedShape, IfcCurve directrixIfc, ImportFactory factory, Matrix3d productTransform)
        {
            mSectionedShape = sectionedShape;
            mDirectrix = directrixIfc;
            mImportFactory = factory;


            mTolerance = directrixIfc.Database.Tolerance;
            // The product transform's scale is later applied to every profile's coordinates.
            mScale = productTransform.GetScale();
            mProductTransform = productTransform;
        }

        /// <summary>
        /// The factory's transaction must be open. Every failure path returns null and writes to
        /// the event log only when logErrors is true.
        /// </summary>
        internal Entity ExtractEntity(bool logErrors)
        {
            try
            {
                if (!mValidInputs)
                    return null;

                Transaction transaction = mImportFactory.Transaction;
                Database database = mImportFactory.Document.Database;

                // Work continues only when the directrix is an IfcIndexedPolyCurve with no
                // segments; any other curve type, or an indexed poly-curve that has segments, is
                // reported and rejected.
                if (!(mDirectrix is IfcIndexedPolyCurve) || (mDirectrix as IfcIndexedPolyCurve).Segments.Count > 0)
                {
                    if (logErrors)
                    {
                        Civil3DEvent.AddErrorEvent(mSectionedShape.ToString(), "Problem with directrix not supported yet " + mDirectrix.ToString());
                    }
                    return null;
                }

                BlockTable blockTable = transaction.GetObject(database.BlockTableId, OpenMode.ForRead) as BlockTable;

                var blockTableRecord = transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;

                // The path stays null, so the loft follows only the cross sections and not the
                // directrix.
                LoftProfile pathProfile = null;

                List<IfcProfileDef> crossSections = GetCrossSections();
                List<IfcAxis2PlacementLinear> crossSectionPlacements = GetCrossSectionPlacements();

                // Profiles and placements must pair one to one and there must be at least one
                // pair.
                if (crossSectionPlacements.Count == 0 || crossSectionPlacements.Count != crossSections.Count)
                {
                    if (logErrors)
                    {
                        Civil3DEvent.AddErrorEvent(mSectionedShape.ToString(), "Problem with placements and profiles!");
                    }
                    return null;
                }

                List<LoftProfile> profiles = new List<LoftProfile>(crossSections.Count);

                Matrix3d locMtx;
                bool valid;

                locMtx = crossSectionPlacements[0].Matrix(mImportFactory, out valid);
                if (!valid)
                {
                    if (logErrors)
                    {
                        Civil3DEvent.AddErrorEvent(mSectionedShape.ToString(), "Problem with placements and profiles!");
                    }
                    return null;
                }

                // The first section's translation becomes a local origin; every section is shifted
                // by its negative and the finished entity is moved back. For example, sections at
                // (1000,2000,0) and (1010,2000,0) are lofted at (0,0,0) and (10,0,0), and the
                // result is shifted by (1000,2000,0).
                Vector3d firstPosition = locMtx.Translation;
                Matrix3d displacement = Matrix3d.Displacement(-firstPosition);

                for (int i = 0; i < crossSections.Count; i++)
                {
                    var crossSection = crossSections[i];

                    locMtx = crossSectionPlacements[i].Matrix(mImportFactory, out valid);

                    if (!valid)
                    {
                        if (logErrors)
                        {
                            Civil3DEvent.AddErrorEvent(mSectionedShape.ToString(), "Problem with placements and profiles!");
                        }
                        return null;
                    }

                    // The placement is applied first and the shift to the local origin second.
                    locMtx = displacement.PostMultiplyBy(locMtx);

                    // The profile is only scaled here; its position and orientation come from
                    // locMtx on the next lines.
                    var polyline = profileToPolyline(crossSection);
                    if (polyline == null)
                    {
                        if (logErrors)
                        {
                            Civil3DEvent.AddErrorEvent(mSectionedShape.ToString(), "Problem creating cross section curve " + crossSection.ToString());
                        }
                        return null;
                    }

                    polyline.SetDatabaseDefaults();
                    polyline.TransformBy(locMtx);

                    var aloft = new LoftProfile(polyline);

                    profiles.Add(aloft);
                }

                // Ruled lofting joins neighbouring sections with straight ruled faces rather than
                // smooth blends between them.
                var loftOptionsBuilder = new LoftOptionsBuilder() { Ruled = true };
                var loftOptions = loftOptionsBuilder.ToLoftOptions();

                if (mIsSolid)
                {
                    var solid = new Solid3d();
                    solid.SetDatabaseDefaults();

                    // The empty array means the loft uses no guide curves.
                    solid.CreateLoftedSolid(profiles.ToArray(), new LoftProfile[0], pathProfile, loftOptions);

                    solid.TransformBy(Matrix3d.Displacement(firstPosition));

                    blockTableRecord.AppendEntity(solid);
                    transaction.AddNewlyCreatedDBObject(solid, true);

                    return solid;
                }
                else
                {
                    // The surface branch mirrors the solid branch, including the shift back to the
                    // first section's position.
                    var surface = Surface.CreateLoftedSurface(profiles.ToArray(), new LoftProfile[0], pathProfile, loftOptions);
                    surface.SetDatabaseDefaults();

                    surface.TransformBy(Matrix3d.Displacement(firstPosition));

                    blockTableRecord.AppendEntity(surface);
                    transaction.AddNewlyCreatedDBObject(surface, true);

                    return surface;
                }
            }
            catch (Exception ex)
            {
                if (logErrors)
                {
                    Civil3DEvent.AddErrorEvent(mSectionedShape.ToString(), "Exception " + ex.Message);
                }
            }
            return null;
        }

        internal abstract List<IfcProfileDef> GetCrossSections();

        internal abstract List<IfcAxis2PlacementLinear> GetCrossSectionPlacements();

        private Polyline3d profileToPolyline(IfcProfileDef profileDef)
        {
            // The scaling is about the origin and the polyline is always forced closed.
            return profileDef.ToPolyline3d(Matrix3d.Scaling(mScale, Point3d.Origin), true);
        }
    }

    /// <summary>
    /// Takes the directrix, cross sections and their positions straight from a horizontal sectioned
    /// solid.
    /// </summary>
    class SectionedShapeSolid : SectionedShapeConverter<IfcSectionedSolidHorizontal>
    {
        internal SectionedShapeSolid(IfcSectionedSolidHorizontal sectionedSolidHorizontal, ImportFactory factory, Matrix3d transform)
        : base(sectionedSolidHorizontal, sectionedSolidHorizontal.Directrix, factory, transform)
        {
        }

        internal override List<IfcProfileDef> GetCrossSections()
        {
            return mSectionedShape.CrossSections.ToList();
        }

        internal override List<IfcAxis2PlacementLinear> GetCrossSectionPlacements()
        {
            return mSectionedShape.CrossSectionPositions.ToList();
        }
    }

}
