/*
 * Pairs exported IFC products with their export logs, and groups Civil 3D objects with the child
 * objects they own so later export code can walk ready lists instead of resolving ids. The pipe
 * network, pressure network, site and bridge wrappers each have two constructors. One stores only
 * the parent and leaves the child collections empty. The other chains to it, then opens every
 * child id read-only through the caller's transaction. Objects opened that way depend on that
 * transaction, so the collected children should be used while it is still open.
 */
using GeometryGym.Ifc;
using Civil3D_IFC.Common.Log;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;

namespace Civil3D_IFC.Exporter
{
    class ProductWrapper
    {
        /// <summary>
        /// The IFC product created for one source object, stored with the log record for that
        /// object's export.
        /// </summary>
        internal IfcProduct mProduct;
        internal ObjectLogExport mLog;

        internal ProductWrapper(IfcProduct product, ObjectLogExport log)
        {
            mProduct = product;
            mLog = log;
        }
    }

    class EntityWrapper
    {
        internal Entity mEntity;
        /// <summary>
        /// Initialized at declaration so the constructor can append into it. AddRange copies the
        /// given sequence, so later changes to that sequence do not reach this list, and a null
        /// sequence makes AddRange throw.
        /// </summary>
        internal List<DBObject> mExplodedObjects = new List<DBObject>();

        internal EntityWrapper(Entity entity, IEnumerable<DBObject> explodedObjects)
        {
            mEntity = entity;
            mExplodedObjects.AddRange(explodedObjects);
        }
    }


    class PipeNetworkWrapper
    {
        internal Network mNetwork;
        internal List<Structure> mStructures = new List<Structure>();
        internal List<Pipe> mPipes = new List<Pipe>();

        internal PipeNetworkWrapper(Network network)
        {
            mNetwork = network;
        }

        /// <summary>
        /// The chained constructor sets mNetwork first. The pattern match adds a structure only
        /// when the opened object really is a Structure, so anything else is skipped.
        /// </summary>
        internal PipeNetworkWrapper(Network network, Transaction transaction) : this(network)
        {
            foreach (ObjectId id in network.GetStructureIds())
            {
                if (transaction.GetObject(id, OpenMode.ForRead) is Structure structure)
                {
                    mStructures.Add(structure);
                }
            }

            // Pipes are appended in the order GetPipeIds returns them, so list order follows the
            // network's id order.
            foreach (ObjectId id in network.GetPipeIds())
            {
                Pipe pipe = transaction.GetObject(id, OpenMode.ForRead) as Pipe;
                mPipes.Add(pipe);
            }
        }
    }


    class PressurePipeNetworkWrapper
    {
        internal PressurePipeNetwork mNetwork;
        internal List<PressureFitting> mFittings = new List<PressureFitting>();
        internal List<PressurePipe> mPipes = new List<PressurePipe>();
        internal List<PressureAppurtenance> mAppurtenances = new List<PressureAppurtenance>();

        internal PressurePipeNetworkWrapper(PressurePipeNetwork network)
        {
            mNetwork = network;
        }

        /// <summary>
        /// Fittings, pipes and appurtenances are gathered in three separate passes, each keeping
        /// the id order returned by the network.
        /// </summary>
        internal PressurePipeNetworkWrapper(PressurePipeNetwork network, Transaction transaction) : this(network)
        {
            foreach (ObjectId id in network.GetFittingIds())
            {
                PressureFitting fitting = transaction.GetObject(id, OpenMode.ForRead) as PressureFitting;
                mFittings.Add(fitting);
            }

            foreach (ObjectId id in network.GetPipeIds())
            {
                PressurePipe pipe = transaction.GetObject(id, OpenMode.ForRead) as PressurePipe;
                mPipes.Add(pipe);
            }

            foreach (ObjectId id in network.GetAppurtenanceIds())
            {
                PressureAppurtenance appurtenance = transaction.GetObject(id, OpenMode.ForRead) as PressureAppurtenance;
                mAppurtenances.Add(appurtenance);
            }
        }
    }

    class CorridorWrapper
    {
        internal Corridor Corridor { get; set; }
        /// <summary>
        /// Captured once in the constructor and only readable afterwards, so it records whether the
        /// corridor was current when it was wrapped. For example, a corridor that is out of date at
        /// wrap time gives false, and it stays false even if the corridor is rebuilt later.
        /// </summary>
        internal bool InitialUpToDate { get; private set; }

        internal CorridorWrapper(Corridor corridor)
        {
            Corridor = corridor;
            InitialUpToDate = !corridor.IsOutOfDate;
        }
    }

    class SiteWrapper
    {
        internal Site mSite;

        /// <summary>
        /// Keyed by the alignment's object id. Index assignment replaces an existing entry, so a
        /// repeated id keeps only the last wrapper instead of throwing.
        /// </summary>
        internal Dictionary<ObjectId, AlignmentWrapper> mAlignments = new Dictionary<ObjectId, AlignmentWrapper>();
        internal List<FeatureLine> mFeatureLines = new List<FeatureLine>();
        internal List<Parcel> mParcels = new List<Parcel>();

        internal SiteWrapper(Site site)
        {
            mSite = site;
        }

        internal SiteWrapper(Site site, Transaction transaction) : this(site)
        {
            foreach (ObjectId id in site.GetAlignmentIds())
            {
                // Every alignment on the site is wrapped with the flag true and the same
                // transaction used for the rest of the site.
                AlignmentWrapper alignment = new AlignmentWrapper((transaction.GetObject(id, OpenMode.ForRead) as Alignment), true, transaction);
                mAlignments[id] = alignment;
            }

            foreach (ObjectId id in site.GetFeatureLineIds())
            {
                FeatureLine featureLine = transaction.GetObject(id, OpenMode.ForRead) as FeatureLine;
                mFeatureLines.Add(featureLine);
            }

            foreach (ObjectId id in site.GetParcelIds())
            {
                Parcel parcel = transaction.GetObject(id, OpenMode.ForRead) as Parcel;
                mParcels.Add(parcel);
            }
        }
    }

    class BridgeWrapper
    {
        internal Bridge mBridge;

        /// <summary>
        /// Stays null when the bridge has no deck, so code reading it must check for null before
        /// use.
        /// </summary>
        internal BridgeDeck mDeck;
        internal List<BridgeAbutment> mAbutments = new List<BridgeAbutment>();
        internal List<BridgeFoundation> mFoundations = new List<BridgeFoundation>();
        internal List<BridgeGirder> mGirders = new List<BridgeGirder>();
        internal List<BridgePier> mPiers = new List<BridgePier>();
        internal List<BridgeGenericObject> mGenerics = new List<BridgeGenericObject>();

        internal BridgeWrapper(Bridge bridge)
        {
            mBridge = bridge;
        }

        internal BridgeWrapper(Bridge bridge, Transaction transaction): this(bridge)
        {
            // Skipping ObjectId.Null avoids asking the transaction to open an empty id when the
            // bridge has no deck.
            if (bridge.DeckId != ObjectId.Null)
            {
                mDeck = transaction.GetObject(bridge.DeckId, OpenMode.ForRead) as BridgeDeck;
            }

            // Each child kind fills its own list in id order: abutments, foundations, girders,
            // piers, then generic objects.
            foreach (ObjectId id in bridge.GetAbutmentIds())
            {
                BridgeAbutment abutment = transaction.GetObject(id, OpenMode.ForRead) as BridgeAbutment;
                mAbutments.Add(abutment);
            }

            foreach (ObjectId id in bridge.GetFoundationIds())
            {
                BridgeFoundation foundation = transaction.GetObject(id, OpenMode.ForRead) as BridgeFoundation;
                mFoundations.Add(foundation);
            }

            foreach (ObjectId id in bridge.GetGirderIds())
            {
                BridgeGirder girder = transaction.GetObject(id, OpenMode.ForRead) as BridgeGirder;
                mGirders.Add(girder);
            }

            foreach (ObjectId id in bridge.GetPierIds())
            {
                BridgePier pier = transaction.GetObject(id, OpenMode.ForRead) as BridgePier;
                mPiers.Add(pier);
            }

            foreach (ObjectId id in bridge.GetGenericObjectIds())
            {
                BridgeGenericObject generic = transaction.GetObject(id, OpenMode.ForRead) as BridgeGenericObject;
                mGenerics.Add(generic);
            }
        }
    }
}
