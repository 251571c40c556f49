/*
 * Keeps track of what an earlier import left in the drawing and what this import creates, so that
 * entities can be found again by IFC global id. The constructor scans the drawing's surfaces,
 * feature lines, alignments and their profiles, including those under sites. It records the names
 * in use and maps each stored global id to its entity. While importing, callers use
 * IdentifyPreviousImport<T> to get an existing entity, which also marks the id as active, and
 * GenerateUniqueName to get fresh names. PurgeObsolete belongs last, because it erases every
 * recorded entity whose id was never marked.
 */
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Civil3D_IFC.Common.Log;
using Civil3D_IFC.Exporter;
using GeometryGym.Ifc;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;
using ObjectId = Autodesk.AutoCAD.DatabaseServices.ObjectId;

namespace Civil3D_IFC.Importer;


class ImportEntityRepository
{
    /// <summary>
    /// Holds the sites and surfaces made during this import, keyed by IFC global id, so later
    /// products can find the Civil object that their IfcSite or surface became.
    /// </summary>
    Dictionary<string /* globalid */, Site> mSites = [];
    Dictionary<string /* globalid */, Surface> mSurfaces = [];

    /// <summary>
    /// These start with the names already in the drawing. GenerateUniqueName adds each name it
    /// hands out to the set passed to it.
    /// </summary>
    internal HashSet<string> mAlignmentNames = [];
    internal HashSet<string> mProfileNames = [];
    internal HashSet<string> mFeatureLineNames = [];
    internal HashSet<string> mSurfaceNames = [];

    /// <summary>
    /// Only entities whose properties yield a non-empty GlobalId are entered here.
    /// </summary>
    internal Dictionary<string /* globalid */, Entity> mDictionaryExistingByGlobalId = [];
    internal HashSet<string /* globalid */> mActiveGlobalIds = [];

    internal ImportEntityRepository(CivilDocument civilDocument,
                                    Autodesk.AutoCAD.ApplicationServices.Document document,
                                    ImportFactory factory, Autodesk.AutoCAD.DatabaseServices.Transaction transaction)
    {
        CivilObjectCollections previousCivilObjects = new(civilDocument, document, transaction,
                                                          Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite);

        foreach (SiteWrapper sw in previousCivilObjects.mSites.Values)
        {
            // Feature lines only add names. They never get a global-id entry, so PurgeObsolete
            // never erases them.
            foreach (FeatureLine fl in sw.mFeatureLines)
            {
                mFeatureLineNames.Add(fl.Name);
            }
            foreach (Alignment align in sw.mAlignments.Values.Select(x => x.mAlignment))
            {
                IdentifyPreviousImport(align, document, factory, transaction);
            }
        }

        foreach (Surface surf in previousCivilObjects.mSurfaces)
        {
            IdentifyPreviousImport(surf, document, factory, transaction);
        }

        foreach (FeatureLine fl in previousCivilObjects.mFeatureLines.Values)
        {
            mFeatureLineNames.Add(fl.Name);
        }

        foreach (Alignment align in previousCivilObjects.mAlignments.Values.Select(x => x.mAlignment))
        {
            IdentifyPreviousImport(align, document, factory, transaction);
        }
    }

    void IdentifyPreviousImport(Autodesk.AutoCAD.DatabaseServices.Entity entity,
                                Autodesk.AutoCAD.ApplicationServices.Document document,
                                ImportFactory factory, Autodesk.AutoCAD.DatabaseServices.Transaction transaction)
    {
        // The log and property reader only serve to pull the GlobalId out of the entity's
        // properties, using the factory's property set definitions.
        ObjectLogExport log = new(entity, "");
        ObjectProperties properties = new(document.Database, transaction, factory.mDictionaryPropertySetDefinitions, log);
        properties.extract(entity, true, null);
        string globalId = properties.GlobalId;

        if (!string.IsNullOrEmpty(globalId))
        {
            // A later entity with the same global id overwrites an earlier one, so only the last
            // is reused or purged.
            this.mDictionaryExistingByGlobalId[globalId] = entity;
        }
        if (entity is Surface surface) this.mSurfaceNames.Add(surface.Name);
        if (entity is Alignment alignment)
        {
            this.mAlignmentNames.Add(alignment.Name);
            // Profiles are reached through their alignment and recorded by the same recursive
            // call, so they too can be reused or purged.
            foreach (ObjectId profileId in alignment.GetProfileIds())
            {
                if (transaction.GetObject(profileId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite)
                               is Profile profile)
                {
                    this.mProfileNames.Add(profile.Name);
                    IdentifyPreviousImport(profile, document, factory, transaction);
                }
            }
        }
    }
    /// <summary>
    /// The object of type T that an earlier import made for this global id, or null. The id is
    /// marked active, so PurgeObsolete keeps that object.
    /// </summary>
    internal T IdentifyPreviousImport<T>(string globalId) where T : Entity
    {
        // The id is marked even when nothing matches or the stored entity is not a T. In that case
        // the existing entity escapes the purge but is not returned.
        mActiveGlobalIds.Add(globalId);
        return mDictionaryExistingByGlobalId.TryGetValue(globalId, out Entity entity) ? entity as T : null;
    }
    internal void StoreSite(GeometryGym.Ifc.IfcSite ifcSite, Site site)
    {
        mSites[ifcSite.GlobalId] = site;
    }
    internal ObjectId GetSiteId(GeometryGym.Ifc.IfcSite ifcSite)
    {
        // A null site or an unknown global id gives ObjectId.Null rather than an exception.
        if (ifcSite is not null && mSites.TryGetValue(ifcSite.GlobalId, out Site site))
        {
            return site.Id;
        }
        else
        {
            return ObjectId.Null;
        }
    }
    internal void StoreSurface(IfcProduct ifcSurface, Surface surface)
    {
        mSurfaces[ifcSurface.GlobalId] = surface;
    }
    internal ObjectId GetSurfaceId(IfcProduct ifcSurface)
    {
        if (ifcSurface is not null && mSurfaces.TryGetValue(ifcSurface.GlobalId, out Surface surface))
        {
            return surface.Id;
        }
        else
        {
            return ObjectId.Null;
        }
    }

    /// <summary> Creates an Object Name that is unique within this drawing.</summary>
    internal string GenerateUniqueName(string nominatedName,
                                       string globalId,
                                       HashSet<string> existingNames)
    {
        string coreName = nominatedName;
        // An empty nominated name falls back to the global id, then to "Unnamed" when both are
        // empty.
        if (string.IsNullOrEmpty(coreName))
        {
            coreName = string.IsNullOrEmpty(globalId) ? "Unnamed" : globalId;
        }

        if (existingNames.Add(coreName))
        {
            return coreName;
        }
        else
        {
            // For example, with "Road" and "Road (1)" taken, the loop tries "Road (1)", then
            // returns "Road (2)", which is now in the set as well.
            int suffix = 1;
            string name = coreName + " (" + suffix + ")";

            while (!existingNames.Add(name))
            {
                suffix += 1;
                name = coreName + " (" + suffix + ")";
            }
            return name;
        }
    }

    internal void PurgeObsolete()
    {
        foreach(var entry in mDictionaryExistingByGlobalId)
        {
            string globalId = entry.Key;
            Entity entity = entry.Value;
            // Add works as the test: it returns true only for ids that no import step marked.
            // Because it also marks them, a second call erases nothing more.
            if(mActiveGlobalIds.Add(globalId))
            {
                Erase(globalId, entity);
            }
        }
    }

    void Erase(string globalId, Entity entity)
    {
        // A failed erase is logged as an error event with the entity's id, and the purge loop
        // carries on.
        try
        {
            entity.Erase();
        }
        catch
        {
            Civil3D.Civil3DEvent.AddErrorEvent($"IfcObject {globalId}", $"Failed to delete entity {entity.Id.OldIdPtr}");
        }
    }
}
