/*
 * Holds the state shared across one IFC import into Civil 3D: it caches layers, alignments and
 * profiles keyed by IFC step ids, blocks built from representation maps, and point group
 * memberships, so converters for single IFC objects can find what earlier conversions produced.
 * Each converted object ends in FinishObjectImport, which assigns its presentation layer and
 * writes extended property sets. SetDatabase has to run before that, because the file-level
 * property object it builds is added to every object's property list. FinishImport runs last: it
 * creates point groups from the collected memberships, purges obsolete repository entries, zooms
 * and ends progress reporting.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Aec.PropertyData.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.Land.Cogo;
using Civil3D_IFC.Civil3D;
using Civil3D_IFC.Common;
using Civil3D_IFC.Common.Log;
using Civil3D_IFC.ExtensionMethods;
using Civil3D_IFC.Importer.Geometry;
using GeometryGym.Ifc;
using GeometryGym.STEP;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.Runtime;
using IfcGradientCurve = GeometryGym.Ifc.IfcGradientCurve;

namespace Civil3D_IFC.Importer;

using CogoPoint = Autodesk.Civil.DatabaseServices.CogoPoint;
using DBObject = Autodesk.AutoCAD.DatabaseServices.DBObject;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;

/// <summary>
/// Uses the Document, CivilDocument, Transaction and property set dictionaries held by BaseFactory;
/// all reads and writes go through that one transaction.
/// </summary>
public class ImportFactory : BaseFactory
{
    /// <summary>
    /// Collects the point numbers of one IFC group during import so the Civil 3D point group can be
    /// created afterwards with its complete membership.
    /// </summary>
    internal class CogoGroupInput
    {
        private string mName = "";
        private string mDescription = "";
        /// <summary>
        /// A set, so a point assigned to the same group twice is listed once.
        /// </summary>
        private HashSet<uint> mPoints = new();

        internal CogoGroupInput(string name, string description)
        {
            mName = name;
            mDescription = description;
        }
        internal void addPoint(CogoPoint point)
        {
            mPoints.Add(point.PointNumber);
        }

        /// <summary>
        /// Returns null without building a query when a point group of that name already exists,
        /// when adding yields an invalid id, or when the id does not open as a PointGroup;
        /// FinishImport ignores the result.
        /// </summary>
        internal PointGroup? TryCreateGroup(CivilDocument doc, Transaction transaction)
        {
            if (doc.PointGroups.Contains(mName))
            {
                return null;
            }

            var id = doc.PointGroups.Add(mName);
            if (!id.IsValid)
            {
                return null;
            }

            if (transaction.GetObject(id, OpenMode.ForWrite) is not PointGroup pointGroup)
            {
                return null;
            }

            // Point numbers are sorted and comma-joined, so points 12, 3 and 7 give the include
            // list "3,7,12".
            var query = new StandardPointGroupQuery()
            {
                IncludeNumbers = String.Join(",", mPoints.OrderBy(x => x))
            };

            pointGroup.SetQuery(query);
            pointGroup.Description = mDescription;

            return pointGroup;
        }
    }

    /// <summary>
    /// Copied from config.Import when the factory is built.
    /// </summary>
    internal double GeometryDeviationTolerance;
    private ExtendedPropertiesFileIfc? mExtendedPropertiesFileIfc = null;

    /// <summary>
    /// Keyed by IFC group name; the first group seen with a name supplies the description.
    /// </summary>
    private Dictionary<string, CogoGroupInput> mCogoGroups = new();
    private Dictionary<ObjectId, Alignment> mDictionaryAlignments = new();
    /// <summary>
    /// Keyed by the step id of the IfcCompositeCurve, so a lookup matches that exact IFC instance,
    /// not a curve with equal geometry.
    /// </summary>
    private Dictionary<int, Alignment> mDictionaryAlignmentsByCurveStepId = new();
    private Dictionary<int, Profile> mDictionaryProfilesByCurveStepId = new();
    /// <summary>
    /// Searched in insertion order by AlignmentFromShared; each entry pairs an IFC horizontal
    /// alignment with the Civil 3D alignment built from it.
    /// </summary>
    private List<Tuple<IfcAlignmentHorizontal, Alignment>> mCommonAlignments = new();
    /// <summary>
    /// Keyed by representation map step id; CreateBlock stores only maps that produced at least one
    /// entity.
    /// </summary>
    private Dictionary<int, ObjectId> mRepresenationMapBlocks = new();

    internal ImportEntityRepository mImportEntityRepository;

    /// <summary>
    /// Filled by FindOrCreateLayer for both existing and newly added layers, so repeated names skip
    /// the layer table.
    /// </summary>
    private Dictionary<string, ObjectId> LayerIds = new();

    /// <summary>
    /// Advanced by GenerateStagePrefix; it is not checked against mStageCount.
    /// </summary>
    private int mStageCounter = 0;
    private const int mStageCount = 8;

    internal ImportFactory(CivilDocument civilDocument, Document document, Transaction transaction, IfcInfraConfiguration config)
        : base(document, civilDocument, transaction, config)
    {
        GeometryDeviationTolerance = config.Import.GeometryDeviationTolerance;
        // The repository receives this factory, so it shares the same transaction and caches.
        mImportEntityRepository = new ImportEntityRepository(civilDocument, document, this, transaction);
    }

    /// <summary> The layer of that name, added to the drawing's layer table when it has none.</summary>
    internal ObjectId FindOrCreateLayer(string layerName)
    {
        if (LayerIds.TryGetValue(layerName, out ObjectId layerId))
            return layerId;
        // The table is opened for read first; write access is requested only when a layer must be
        // added.
        var layerTable = (LayerTable)Transaction.GetObject(Document.Database.LayerTableId, OpenMode.ForRead);
        if (layerTable.Has(layerName))
            layerId = layerTable[layerName];
        else
        {
            // Adding a record requires the table to be open for write.
            layerTable.UpgradeOpen();
            var layer = new LayerTableRecord { Name = layerName };
            layerId = layerTable.Add(layer);
            // Registers the new record with the transaction so it is committed or discarded along
            // with it.
            Transaction.AddNewlyCreatedDBObject(layer, true);
        }
        return LayerIds[layerName] = layerId;
    }

    internal void FinishImport()
    {
        var doc = CivilDocument;
        var transaction = Transaction;
        // Point groups are created only here, after every point has been collected, so each query
        // lists the full membership; names that already exist in the drawing are left untouched.
        foreach (var group in mCogoGroups.Values)
        {
            group.TryCreateGroup(doc, transaction);
        }
        mImportEntityRepository.PurgeObsolete();

        ZoomExtents();
        FinishProcess();
    }

    internal void FinishObjectImport(DBObject obj, IfcObject ifcObject, bool saveIfcExportAs)
    {
        FinishObjectImport(obj, ifcObject, saveIfcExportAs, null);
    }

    internal void FinishObjectImport(DBObject obj, IfcObject ifcObject, bool saveIfcExportAs, ObjectLog log)
    {
        // Only an IfcProduct can yield a presentation layer; any other IfcObject gives null and
        // keeps its current layer.
        var layer = (ifcObject as IfcProduct)?.DetectPresentationLayer();
        FinishObjectImport(obj, ifcObject, layer, saveIfcExportAs, log);
    }

    internal void FinishObjectImport(DBObject obj, IfcObject ifcObject, IfcPresentationLayerAssignment? layer, bool saveIfcExportAs,
        ObjectLog log)
    {
        // Only entities carry a layer, so other DBObjects skip this step but still get their
        // property sets updated.
        if (layer != null && !String.IsNullOrEmpty(layer.Name))
        {
            if (obj as Autodesk.AutoCAD.DatabaseServices.Entity is { } entity)
            {
                // The layer has to exist in the layer table before the entity's Layer name can
                // point to it.
                FindOrCreateLayer(layer.Name);
                entity.Layer = layer.Name;
            }
        }

        UpdateExtendedProperties(obj, ifcObject, saveIfcExportAs);

        // The log is null when called through the overload without one.
        log?.SetHandle(obj);
    }

    void UpdateExtendedProperties(DBObject obj, IfcObject ifcObject, bool saveIfcExportAs)
    {
        if (obj == null)
            return;

        var db = Document.Database;
        var transaction = Transaction;
        var propertySetIds = PropertyDataServices.GetPropertySets(obj);
        var extendedProperties = GetExtendedProperties(obj);


        var relevantExtendedProperties = new List<ExtendedPropertiesIFC>();

        // Only property sets whose name has a registered template produce an entry; the rest of
        // the IFC property sets are ignored.
        foreach (var ifcPropertySet in ifcObject.IsDefinedBy
                     .SelectMany(x => x.RelatingPropertyDefinition).OfType<IfcPropertySet>().ToList())
        {
            if (mDictionaryPropertySetTemplates.TryGetValue(ifcPropertySet.Name, out var template))
                relevantExtendedProperties.Add(new ExtendedPropertiesIfcPropertySet(ifcPropertySet, template, db, mDictionaryPropertySetDefinitions, transaction));
        }
            
        if (ExtendedPropertiesIfcProductLinearPlacement.HasLinearPositioning(ifcObject as IfcProduct))
            relevantExtendedProperties.Add(new ExtendedPropertiesIfcProductLinearPlacement(db, mDictionaryPropertySetDefinitions, transaction));

            
        // Exactly one of the two handlers is added: horizontal alignments get their own, every
        // other object gets the generic one.
        if (ifcObject is IfcAlignmentHorizontal)
            relevantExtendedProperties.Add(new ExtendedPropertiesIfcAlignmentHorizontal(db, mDictionaryPropertySetDefinitions, transaction));
        else
            relevantExtendedProperties.Add(new ExtendedPropertiesIfcObject(ifcObject.StepClassName, db, mDictionaryPropertySetDefinitions, transaction, true, saveIfcExportAs));

        // Created by SetDatabase, which therefore must be called before any object is finished.
        relevantExtendedProperties.Add(mExtendedPropertiesFileIfc!);

        var addSpatial = true;
        // Linear elements and linear positioning elements get no spatial property set; all other
        // objects do.
        if (ifcObject is IfcLinearPositioningElement || ifcObject is IfcLinearElement)
            addSpatial = false;
        if (addSpatial)
            relevantExtendedProperties.Add(new ExtendedPropertiesIfcObjectSpatial(db, mDictionaryPropertySetDefinitions, transaction));
        SetExtendedProperties(obj, ifcObject, propertySetIds, extendedProperties, relevantExtendedProperties);
    }






    internal void SetDatabase(DatabaseIfc db)
    {
        SetCoreIfcProperties(db);
    }

    private void SetCoreIfcProperties(DatabaseIfc dbIfc)
    {
        // The database comes from the application's active document, not from the factory's
        // Document.
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        var db = doc.Database;

        var transaction = Transaction;

        mExtendedPropertiesFileIfc = new ExtendedPropertiesFileIfc(dbIfc, db, mDictionaryPropertySetDefinitions, transaction);
    }

    internal void ExtractCogoGroups(IfcProduct product, CogoPoint cogoPoint)
    {
        // Every group the product is assigned to through IfcRelAssignsToGroup.
        var groups = product.HasAssignments.OfType<IfcRelAssignsToGroup>().Select(x => x.RelatingGroup);
        foreach (var item in groups)
        {
            CogoGroupInput? group = null;
            // The first product seen in a group creates its input with that group's description;
            // later products in the same group only add their point.
            if (!mCogoGroups.TryGetValue(item.Name, out group))
            {
                group = mCogoGroups[item.Name] = new CogoGroupInput(item.Name, item.Description);
            }
            group.addPoint(cogoPoint);
        }
    }

    /// <summary>
    /// Returns the first logged alignment whose IFC name matches case-insensitively and whose
    /// geometry counts as a duplicate within tol, or null when none matches.
    /// </summary>
    internal Alignment? AlignmentFromShared(IfcAlignmentHorizontal alignmentHorizontal, double tol)
    {
        foreach (var item in mCommonAlignments)
        {
            var first = item.Item1;
            if (string.Compare(first.Name, alignmentHorizontal.Name, true) == 0 && first.IsDuplicateWorkInProgress(alignmentHorizontal, tol))
            {
                return item.Item2;
            }
        }
        return null;
    }

    internal void LogAlignment(IfcAlignmentHorizontal alignmentHorizontal, Alignment alignment)
    {
        mCommonAlignments.Add(new Tuple<IfcAlignmentHorizontal, Alignment>(alignmentHorizontal, alignment));
    }

    /// <summary>
    /// Always registered by ObjectId; the curve mapping is made only when a curve is given, so
    /// alignmentByCurve finds nothing for alignments mapped without one. A repeated key overwrites
    /// the earlier entry.
    /// </summary>
    internal void MapAlignment(IfcCompositeCurve? curve, Alignment alignment)
    {
        mDictionaryAlignments[alignment.ObjectId] = alignment;
        if (curve != null)
        {
            mDictionaryAlignmentsByCurveStepId[curve.StepId] = alignment;
        }
    }

    internal Alignment? alignmentByObjectId(ObjectId objectId)
    {
        if (mDictionaryAlignments.TryGetValue(objectId, out var alignment))
        {
            return alignment;
        }
        return null;
    }

    internal Alignment? alignmentByCurve(IfcCompositeCurve curve)
    {
        if (mDictionaryAlignmentsByCurveStepId.TryGetValue(curve.StepId, out var alignment))
        {
            return alignment;
        }
        return null;
    }

    /// <summary>
    /// Keyed by gradient curve step id; a later profile for the same curve replaces the earlier
    /// one.
    /// </summary>
    internal void MapProfile(IfcGradientCurve curve, Profile profile)
    {
        mDictionaryProfilesByCurveStepId[curve.StepId] = profile;
    }

    internal Profile? profileByGradient(IfcGradientCurve curve)
    {
        if (mDictionaryProfilesByCurveStepId.TryGetValue(curve.StepId, out var profile))
        {
            return profile;
        }
        return null;
    }

    internal void StoreBlock(IfcRepresentationMap representationMap, ObjectId blockId)
    {
        mRepresenationMapBlocks[representationMap.StepId] = blockId;
    }

    /// <summary>
    /// Returns ObjectId.Null when no block was stored for that map.
    /// </summary>
    internal ObjectId GetBlock(IfcRepresentationMap representationMap)
    {
        var retVal = ObjectId.Null;
        if (mRepresenationMapBlocks.TryGetValue(representationMap.StepId, out retVal))
        {
            return retVal;
        }
        return ObjectId.Null;
    }

    /// <summary>
    /// Cache reads and writes go through the importFactory argument, while the item converters
    /// receive this instance.
    /// </summary>
    internal ObjectId CreateBlock(
        IfcObjectDefinition? typeOrProduct,
        IfcRepresentationMap representationMap,
        ImportFactory importFactory)
    {
        // A cached block is returned before any naming or geometry work.
        var existingBlockId = importFactory.GetBlock(representationMap);
        if (existingBlockId != ObjectId.Null) return existingBlockId;

        var transaction = Transaction;
        var db = Document.Database;
        // Name fallback order: a type's name with ':' replaced by '_', else a product's "GlobalId
        // Name" (likewise), else the GlobalId, else "RepresentationMap" plus the step id when no
        // type or product is given.
        var name = "RepresentationMap" + representationMap.StepId.ToString();
        if (typeOrProduct != null)
        {
            name = typeOrProduct.GlobalId;

            var type = typeOrProduct as IfcTypeProduct;
            if (type != null)
            {
                if (!string.IsNullOrEmpty(type.Name))
                {
                    name = type.Name.Replace(":", "_");
                }
            }
            else
            {
                var product = typeOrProduct as IfcProduct;
                if (product != null && !string.IsNullOrEmpty(product.Name))
                {
                    name = product.GlobalId + " " + product.Name.Replace(":", "_");
                }
            }
        }
        // Only an IfcAxis2Placement3D origin and an IfcShapeRepresentation are handled; otherwise
        // ObjectId.Null is returned before any block is created.
        var mappingOrigin = representationMap.MappingOrigin as IfcAxis2Placement3D;
        if (mappingOrigin == null) return ObjectId.Null;
        // This placement matrix is passed to every item converter below.
        var mat = mappingOrigin.Matrix();

        var mapped = representationMap.MappedRepresentation as IfcShapeRepresentation;
        if (mapped == null) return ObjectId.Null;

        var blockTable = (BlockTable)Transaction.GetObject(db.BlockTableId, OpenMode.ForRead);
        if (blockTable.Has(name))
        {
            // A name clash is resolved by suffix: if "Pump" and "Pump_1" both exist, the block
            // becomes "Pump_2".
            var idx = 1;
            var candidateName = name + "_" + idx.ToString();
            while (blockTable.Has(candidateName))
            {
                idx++;
                candidateName = name + "_" + idx.ToString();
            }
            name = candidateName;
        }

        // The block record is added before conversion because each converter receives it as the
        // target for its entity.
        var btr = new BlockTableRecord();
        btr.Name = name;
        blockTable.UpgradeOpen();
        var blockId = blockTable.Add(btr);
        transaction.AddNewlyCreatedDBObject(btr, true);

        var convertedItems = 0;
        foreach (var item in mapped.Items)
        {
            // Item types are tested in a fixed order; an item matching none leaves ent null and is
            // reported as an error.
            Entity? ent = null;

            var extrusion = item as IfcExtrudedAreaSolid;
            if (extrusion != null)
            {
                ent = Import_ExtrudedSolid.ConvertToSolid3d(extrusion, btr, mat, this);
            }
            else
            {
                var tfs = item as IfcTriangulatedFaceSet;
                if (tfs != null)
                {
                    ent = Import_PolyFaceMesh.ConvertToPolyFaceMesh(tfs, btr, mat, this);
                }
                else
                {
                    var pfs = item as IfcPolygonalFaceSet;
                    if (pfs != null)
                    {
                        ent = Import_PolyFaceMesh.ConvertToPolyFaceMesh(pfs, btr, mat, this);
                    }
                    else
                    {
                        var obr = item as IfcFacetedBrep;
                        if (obr != null)
                        {
                            ent = Import_PolyFaceMesh.ConvertToPolyFaceMesh(obr, btr, mat, this);
                        }
                        else
                        {
                            var fbssm = item as IfcFaceBasedSurfaceModel;
                            if (fbssm != null)
                            {
                                ent = Import_PolyFaceMesh.ConvertToPolyFaceMesh(fbssm, btr, mat, this);
                            }
                            else
                            {
                                var sbsm = item as IfcShellBasedSurfaceModel;
                                if (sbsm != null)
                                {
                                    ent = Import_PolyFaceMesh.ConvertToPolyFaceMesh(sbsm, btr, mat, this);
                                }
                                else
                                {
                                    var mi = item as IfcMappedItem;
                                    if (mi != null)
                                    {
                                        // recursion
                                        ent = Import_MappedItem.ConvertToBlock(mi, btr, null, mat, importFactory);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            if (ent == null)
            {
                // A failed item does not stop the loop; the block keeps whichever items did
                // convert.
                Civil3DEvent.AddErrorEvent(typeOrProduct, "Unable to generate representation item " +
                                                          item.ToString());
            }
            else
            {
                convertedItems++;
            }
        }

        // The block is cached and returned only if at least one item converted; an empty block
        // is erased, yields ObjectId.Null and is not stored, so a later call for the same map
        // tries again.
        if (convertedItems > 0)
        {
            importFactory.StoreBlock(representationMap, blockId);
            return blockId;
        }

        // The record is already in the block table, so it is erased rather than just dropped.
        btr.Erase();
        return ObjectId.Null;
    }

    /// <summary>
    /// Each call labels the next stage, e.g. the first gives "Stage 0 of 8" and moves the counter
    /// to 1.
    /// </summary>
    internal string GenerateStagePrefix()
    {
        var retVal = "Stage " + mStageCounter.ToString() + " of " + mStageCount.ToString();
        // The same text becomes the prefix shown by progress reporting.
        SetProgressPrefix(retVal);
        mStageCounter++;
        return retVal;
    }
}
