/*
 * Sorts the objects of a Civil 3D drawing into typed lists and wrapper dictionaries that the
 * exporter later reads. One constructor takes the whole document: cogo points, surfaces, corridors
 * with the alignments and feature lines of their baselines, siteless alignments, sites, bridges,
 * both kinds of pipe network, siteless feature lines, and then every model-space entity through
 * ExtractAllShapes and addCADObject. The other constructor takes a selection set in two passes.
 * First it wraps the selected sites, bridges and networks. Then it routes the remaining objects
 * through AddEntity, skipping children whose parent was selected, and finally records the
 * corridors that were not gathered. The CreateOrFind helpers share the wrapper dictionaries, so
 * all pieces reached for one parent id land in a single wrapper.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Ribbon;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.Aec.PropertyData.DatabaseServices;
using Civil3D_IFC.Common;

namespace Civil3D_IFC.Exporter
{
	/// <summary>
	/// Holds every gathered object grouped by kind; all filling happens inside the constructors,
	/// and the fields are internal so other exporter code can read them directly.
	/// </summary>
	class CivilObjectCollections
	{
		/// <summary>
		/// Set to true only by the whole-document constructor; the selection-set and empty
		/// constructors leave it false.
		/// </summary>
		internal bool IsEntireDocument { get; private set; } = false;

		/// <summary>
		/// Civil 3D terrain surfaces; AutoCAD surface entities from model space go to
		/// mAutoCADSurfaces instead.
		/// </summary>
		internal List<Autodesk.Civil.DatabaseServices.Surface> mSurfaces
			= new List<Autodesk.Civil.DatabaseServices.Surface>();
		/// <summary>
		/// Corridors to process, each wrapped once when it is read.
		/// </summary>
		internal List<CorridorWrapper> mCorridors = new List<CorridorWrapper>();  
		/// <summary>
		/// Filled only by the selection-set constructor with document corridors that were not added
		/// to mCorridors.
		/// </summary>
		internal List<CorridorWrapper> mCorridorsNotExported = new List<CorridorWrapper>();  
		/// <summary>
		/// Alignments not placed under a site wrapper, keyed by id so an alignment reached several
		/// times is looked up rather than wrapped again.
		/// </summary>
		internal Dictionary<ObjectId, AlignmentWrapper> mAlignments
			= new Dictionary<ObjectId, AlignmentWrapper>();
		internal List<Autodesk.Civil.DatabaseServices.CogoPoint> mCogoPoints
			= new List<Autodesk.Civil.DatabaseServices.CogoPoint>();

		/// <summary>
		/// Keyed by site id; besides selected or document sites, CreateOrFindSite adds entries on
		/// demand when a selected child refers to a site.
		/// </summary>
		internal Dictionary<ObjectId, SiteWrapper> mSites
			= new Dictionary<ObjectId, SiteWrapper>();
		internal Dictionary<ObjectId, BridgeWrapper> mBridges
			= new Dictionary<ObjectId, BridgeWrapper>();
		internal Dictionary<ObjectId, PipeNetworkWrapper> mPipeNetworks
			= new Dictionary<ObjectId, PipeNetworkWrapper>();
		internal Dictionary<ObjectId, PressurePipeNetworkWrapper> mPressurePipeNetworks
			= new Dictionary<ObjectId, PressurePipeNetworkWrapper>();

		/// <summary>
		/// Keyed by id, so the same feature line met from two baselines occupies one entry.
		/// </summary>
		internal Dictionary<ObjectId, Autodesk.Civil.DatabaseServices.FeatureLine> mFeatureLines
			= new Dictionary<ObjectId, Autodesk.Civil.DatabaseServices.FeatureLine>();

		/// <summary>
		/// This list and the ones below it are filled by addCADObject, one list per AutoCAD entity
		/// type it recognises.
		/// </summary>
		internal List<BlockReference> mBlockReferences = new List<BlockReference>();
		internal List<Autodesk.Aec.DatabaseServices.MultiViewBlockReference> mBlockReferencesMultiView = new List<Autodesk.Aec.DatabaseServices.MultiViewBlockReference>();
		internal List<PolyFaceMesh> mPolyFaceMeshEntities = new List<PolyFaceMesh>();
		internal List<SubDMesh> mSubdMeshEntities = new List<SubDMesh>();
		internal List<Autodesk.AutoCAD.DatabaseServices.Surface> mAutoCADSurfaces = new List<Autodesk.AutoCAD.DatabaseServices.Surface>();
		internal List<Solid3d> mSolids = new List<Solid3d>();
		internal List<Body> mBodies = new List<Body>();
		internal List<DBPoint> mPoints = new List<DBPoint>();
		internal List<Polyline> mPolylines = new List<Polyline>();
		internal List<Polyline3d> m3dPolylines = new List<Polyline3d>();
		internal List<Line> mLines = new List<Line>();
		internal List<Circle> mCircles = new List<Circle>();
		internal List<Arc> mArcs = new List<Arc>();
		internal List<Ellipse> mEllipses = new List<Ellipse>();
		internal List<Spline> mSplines = new List<Spline>();
		/// <summary>
		/// Entities that matched no list but whose Explode produced at least one piece that is not
		/// text, hatch or dimension.
		/// </summary>
		internal List<EntityWrapper> mExplodedEntities = new List<EntityWrapper>();

		/// <summary>
		/// Solids from model space that carry at least one property set, together with wrappers for
		/// those sets.
		/// </summary>
		internal DictionaryOfShapesCorridors<Solid3d> mDictionaryOfSolids = new DictionaryOfShapesCorridors<Solid3d>();
		/// <summary>
		/// Bodies with property sets, stored the same way as mDictionaryOfSolids.
		/// </summary>
		internal DictionaryOfShapesCorridors<Body> mDictionaryOfLinks = new DictionaryOfShapesCorridors<Body>();

		private HashSet<string> unrecognizedClasses = new HashSet<string>();
		
		/// <summary>
		/// Leaves every collection empty and IsEntireDocument false.
		/// </summary>
		internal CivilObjectCollections()
		{
		}

		/// <summary>
		/// Reads the whole document; openMode is handed to GetObject, which falls back to read mode
		/// if the requested mode fails, so each loop only has to skip null results.
		/// </summary>
		internal CivilObjectCollections(CivilDocument civilDocument, Document document, Transaction transaction, OpenMode openMode)
		{
			IsEntireDocument = true;

			// Each cogo point is read inside its own try, so a failure drops only that point and
			// the loop goes on.
			foreach (ObjectId objectId in civilDocument.CogoPoints)
			{
				try
				{
					CogoPoint cogoPoint = GetObject(objectId, transaction, openMode) as CogoPoint;
					if (cogoPoint != null)
					{
						mCogoPoints.Add(cogoPoint);
					}
				}
				catch
				{
				}
			}

			foreach (ObjectId surfaceId in civilDocument.GetSurfaceIds())
			{
				Autodesk.Civil.DatabaseServices.Surface surface = GetObject(surfaceId, transaction, openMode) as Autodesk.Civil.DatabaseServices.Surface;
				if (surface != null)
				{
					mSurfaces.Add(surface);
				}
			}

			// Alignments and feature lines are taken from every baseline of each corridor, so
			// objects a corridor depends on are gathered even if they belong to a site.
			foreach (ObjectId corridorId in civilDocument.CorridorCollection)
			{
				Corridor corridor = GetObject(corridorId, transaction, openMode) as Corridor;
				if (corridor != null)
				{
					mCorridors.Add(new CorridorWrapper(corridor));

					foreach (Autodesk.Civil.DatabaseServices.Baseline baseline in corridor.Baselines)
					{
						try
						{
							ObjectId alignmentId = baseline.AlignmentId;
							// The ContainsKey check stops a second baseline on the same alignment
							// from wrapping it again; true is the same flag that AddEntity takes
							// from ExportSelectedAlignmentWithAllSubEntities.
							if (alignmentId != ObjectId.Null && !mAlignments.ContainsKey(alignmentId))
							{
								Autodesk.Civil.DatabaseServices.Alignment alignment = GetObject(alignmentId, transaction, openMode) as Autodesk.Civil.DatabaseServices.Alignment;
								if (alignment != null)
								{
									AlignmentWrapper alignmentWrapper = new AlignmentWrapper(alignment, true, transaction);
									mAlignments[alignmentId] = alignmentWrapper;
								}
							}
						}
						catch
						{
						}

						// Kept in a separate try so a failure reading the feature line does not
						// undo the alignment already stored for this baseline.
						try
						{
							ObjectId featureLineId = baseline.FeatureLineId;
							// The continue goes on to the next baseline; the alignment step above
							// has already run for this one.
							if (featureLineId == ObjectId.Null) continue;
							if (!mFeatureLines.ContainsKey(featureLineId))
							{
								var featureLine = GetObject(featureLineId, transaction, openMode) as Autodesk.Civil.DatabaseServices.FeatureLine;
								if(featureLine != null)
								{
										mFeatureLines[featureLineId] = featureLine;
								}
							}
						}
						catch
						{
						}
					}
				}
			}

			// The indexer overwrites, so an alignment that was already wrapped through a corridor
			// baseline and is also siteless gets a new wrapper that replaces the earlier one.
			foreach(ObjectId alignmentId in civilDocument.GetSitelessAlignmentIds())
			{
				Autodesk.Civil.DatabaseServices.Alignment alignment = GetObject(alignmentId, transaction, openMode) as Autodesk.Civil.DatabaseServices.Alignment;
                if (alignment != null)
                {
                    AlignmentWrapper alignmentWrapper = new AlignmentWrapper(alignment, true, transaction);
                    mAlignments[alignmentId] = alignmentWrapper;
                }
            }
			
			// Sites, bridges and both network kinds are each wrapped once per id, with the
			// transaction passed to the wrapper constructor.
			foreach (ObjectId siteId in civilDocument.GetSiteIds())
			{
				Site site = GetObject(siteId, transaction, openMode) as Site;
				if (site != null)
				{
					SiteWrapper siteWrapper = new SiteWrapper(site, transaction);
					mSites[site.Id] = siteWrapper;
				}
			}

			foreach (ObjectId bridgeId in civilDocument.GetBridgeIds())
			{
				Bridge bridge = GetObject(bridgeId, transaction, openMode) as Bridge;
				if (bridge != null)
				{
					BridgeWrapper bridgeWrapper = new BridgeWrapper(bridge, transaction);
					mBridges[bridgeId] = bridgeWrapper;
				}
			}

			foreach (ObjectId networkId in civilDocument.GetPipeNetworkIds())
			{
				Network pipeNetwork = GetObject(networkId, transaction, openMode) as Network;
				if (pipeNetwork != null)
				{
					PipeNetworkWrapper networkWrapper = new PipeNetworkWrapper(pipeNetwork, transaction);
					mPipeNetworks[networkId] = networkWrapper;
				}
			}

			foreach (ObjectId networkId in civilDocument.GetPressurePipeNetworkIds())
			{
				PressurePipeNetwork pipeNetwork = GetObject(networkId, transaction, openMode) as PressurePipeNetwork;
				if (pipeNetwork != null)
				{
					PressurePipeNetworkWrapper networkWrapper = new PressurePipeNetworkWrapper(pipeNetwork, transaction);
					mPressurePipeNetworks[networkId] = networkWrapper;
				}
			}

			foreach (ObjectId featureLineId in civilDocument.GetSitelessFeatureLineIds())
			{
				var featureline = GetObject(featureLineId, transaction, openMode) as Autodesk.Civil.DatabaseServices.FeatureLine;
				mFeatureLines[featureLineId] = featureline;
			}

			// Plain AutoCAD entities come last, after all Civil 3D containers are read.
			ExtractAllShapes(document, transaction, openMode);
		}
		
		/// <summary>
		/// Builds the collections from a user selection, always opening objects for read.
		/// </summary>
		internal CivilObjectCollections(SelectionSet selectionSet, Transaction transaction, CivilDocument civilDocument, IfcInfraConfiguration config)
		{
			OpenMode openMode = OpenMode.ForRead;

			//first select sites and bridges and networks because the structure of sites the links are the alignments and profiles in structure
			//then add the alignments and subentities
			ObjectId[] objectIds = selectionSet.GetObjectIds();
			// Selected objects that are not sites, bridges or networks are held here for the
			// second pass.
			List<DBObject> otherObjects = new List<DBObject>();
            // Ids of the containers selected in the first pass, used to skip children the user
            // selected along with their parent.
            HashSet<ObjectId> siteIds = new HashSet<ObjectId>();
            HashSet<ObjectId> networkIds = new HashSet<ObjectId>();
            HashSet<ObjectId> pressurePipenetworkIds = new HashSet<ObjectId>();
            HashSet<ObjectId> bridgeIds = new HashSet<ObjectId>();

            // First pass: each object lands in at most one container dictionary, because every
            // match ends with continue; anything else waits in otherObjects.
            foreach (ObjectId objectId in objectIds)
			{
				DBObject dbObject = GetObject(objectId, transaction, openMode);
				if (dbObject == null)
					continue;

				{
					Site site = dbObject as Site;
					if (site != null)
					{
						SiteWrapper siteWrapper = new SiteWrapper(site, transaction);
						mSites[objectId] = siteWrapper;
						siteIds.Add(objectId);
						continue;
					}
				}

				{
					Bridge bridge = dbObject as Bridge;
					if (bridge != null)
					{
						BridgeWrapper bridgeWrapper = new BridgeWrapper(bridge, transaction);
						mBridges[bridge.Id] = bridgeWrapper;
                        bridgeIds.Add(bridge.Id);
                        continue;
					}
				}
				{
					Network pipeNetwork = dbObject as Network;
					if (pipeNetwork != null)
					{
						PipeNetworkWrapper networkWrapper = new PipeNetworkWrapper(pipeNetwork, transaction);
						mPipeNetworks[objectId] = networkWrapper;
						networkIds.Add(objectId);
						continue;
					}
				}

				{
					PressurePipeNetwork pipeNetwork = dbObject as PressurePipeNetwork;
					if (pipeNetwork != null)
					{
						PressurePipeNetworkWrapper networkWrapper = new PressurePipeNetworkWrapper(pipeNetwork, transaction);
						mPressurePipeNetworks[objectId] = networkWrapper;
						pressurePipenetworkIds.Add(objectId);
						continue;
					}
				}
				otherObjects.Add(dbObject);				
			}

			// Second pass: an alignment or feature line whose site was selected, a bridge
			// structure whose bridge was selected, or a part whose network was selected is
			// skipped, because its parent already has a wrapper from the first pass.
			foreach(DBObject dbObject in otherObjects)
			{
				try
				{
					Alignment alignment = dbObject as Alignment;
					if (alignment != null)
					{
						if (siteIds.Contains(alignment.SiteId))
							continue;
					}
					else
					{
                        FeatureLine featureLine = dbObject as FeatureLine;
						if (featureLine != null)
						{
							if (siteIds.Contains(featureLine.SiteId))
	                            continue;
						}
						else
						{
							BridgeStructure bridgeStructure = dbObject as BridgeStructure;
							if(bridgeStructure != null)
							{
								if (bridgeIds.Contains(bridgeStructure.BridgeId))
									continue;
							}
							else
							{
								Autodesk.Civil.DatabaseServices.Part part = dbObject as Autodesk.Civil.DatabaseServices.Part;
								if (part != null)
                        		{
                            		if (networkIds.Contains(part.NetworkId))
                                		continue;
                        		}
								else
								{
				                    Autodesk.Civil.DatabaseServices.PressurePart pressurePart = dbObject as Autodesk.Civil.DatabaseServices.PressurePart;
				                    if (pressurePart != null)
				                    {
				                        if (pressurePipenetworkIds.Contains(pressurePart.NetworkId))
				                            continue;
				                    }
								}
							}
						}
					}
				}
				catch {} // in case siteid is invalid

                // Reached by every object that was not skipped, including ones whose parent-id
                // lookup threw and was swallowed by the catch above.
                AddEntity(dbObject, transaction, config, openMode);
			}

			// find the corridors not have been selected or included in selected sites
			CorridorCollection corridorCollection = civilDocument.CorridorCollection;
			// Equal counts are taken to mean nothing is left to list. Example: with 3 corridors in
			// the document and 1 selected, the other 2 end up in mCorridorsNotExported.
			if(corridorCollection.Count != mCorridors.Count)
			{
				HashSet<ObjectId> corridorIds = new HashSet<ObjectId>();
				foreach (var corridorWrapper in mCorridors)
				{
					corridorIds.Add(corridorWrapper.Corridor.Id);
				}

				foreach (var corridorId in corridorCollection)
				{
					// HashSet.Add returns false for ids already present, so only corridors that
					// were not gathered are wrapped.
					if (corridorIds.Add(corridorId))
					{
						// Opens without erased objects; a non-corridor result becomes null through
						// the cast and is skipped.
						Corridor corridor = transaction.GetObject(corridorId, OpenMode.ForRead, false) as Corridor;
						if (corridor != null)
						{
							mCorridorsNotExported.Add(new CorridorWrapper(corridor));
						}

					
					}
				}
			}
        }

		/// <summary>
		/// Tries the requested mode first. If that throws and the mode was not ForRead, it retries
		/// ForRead. It returns null when both attempts fail, so callers test for null instead of
		/// catching.
		/// </summary>
		private DBObject GetObject(ObjectId id, Transaction transaction, OpenMode openMode)
		{
			DBObject dbObject = null;
			try
            {
                dbObject = transaction.GetObject(id, openMode);
			}
			catch
			{
				try
				{
					if (openMode != OpenMode.ForRead)
						dbObject = transaction.GetObject(id, OpenMode.ForRead);
				}
				catch
				{
				}
			}
			return dbObject;
		}

		/// <summary>
		/// Walks model space; the block table itself is always opened for read, while the
		/// model-space record uses the caller's mode.
		/// </summary>
		private void ExtractAllShapes(Document document, Transaction transaction, OpenMode openMode)
		{
			Autodesk.AutoCAD.DatabaseServices.Database db = document.Database;
			BlockTable blockTable = transaction.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
			ObjectId objId = blockTable[BlockTableRecord.ModelSpace];
			BlockTableRecord model = GetObject(objId, transaction, openMode) as BlockTableRecord;

			foreach (ObjectId id in model)
			{
                    // Null, erased or invalid ids are skipped before opening, so GetObject is not
                    // asked for them.
                    if (id.IsNull || id.IsErased || id.IsEffectivelyErased || !id.IsValid)
						continue;

                    DBObject dbObject = GetObject(id, transaction, openMode);
					if (dbObject != null)
					{
                        addCADObject(dbObject, transaction);
                    }
			}
		}

		/// <summary>
		/// Returns true only when the object was stored in one of the entity lists. It returns
		/// false for Civil 3D entities and cogo points, which are gathered elsewhere, for excluded
		/// annotation types, for non-entities, and for unmatched types, including ones that were
		/// successfully exploded.
		/// </summary>
		private bool addCADObject(DBObject dbObject, Transaction transaction)
		{
			bool cannotAddObject = false;

			// Civil 3D objects are handled by the constructors and AddEntity, so they are never
			// added here or exploded.
			if (dbObject is Autodesk.Civil.DatabaseServices.Entity || dbObject is CogoPoint) // don't add these types
				return false;
			if (IsExcludedObject(dbObject))
				return false;

            Autodesk.AutoCAD.DatabaseServices.Entity entity = dbObject as Autodesk.AutoCAD.DatabaseServices.Entity;
            if (entity != null)
			{
				Solid3d solid = dbObject as Solid3d;
				if (solid != null)
				{
					// The solid is listed whether or not it has property sets; the dictionary gets
					// only solids with at least one set.
					mSolids.Add(solid);
					// Each property-set id is wrapped with the current transaction.
					ObjectIdCollection ids = PropertyDataServices.GetPropertySets(solid); 

					List<PropertySetWrapper> propertySets = new List<PropertySetWrapper>();
					foreach (ObjectId id in ids)
					{
						PropertySetWrapper psw = new PropertySetWrapper(id, transaction);
						propertySets.Add(psw);
					}

					if (propertySets.Count > 0)
						mDictionaryOfSolids.TryAdd(solid, propertySets);
				}
				else
				{
					Body body = dbObject as Body;
					if (body != null)
					{
						mBodies.Add(body);
						ObjectIdCollection ids = PropertyDataServices.GetPropertySets(body); 

						List<PropertySetWrapper> propertySets = new List<PropertySetWrapper>();
						foreach (ObjectId id in ids)
						{
							PropertySetWrapper psw = new PropertySetWrapper(id, transaction);
							propertySets.Add(psw);
						}

						if (propertySets.Count > 0)
							mDictionaryOfLinks.TryAdd(body, propertySets);
					}
					else
					{

						PolyFaceMesh polyFaceMesh = dbObject as PolyFaceMesh;
						if (polyFaceMesh != null)
						{
							mPolyFaceMeshEntities.Add(polyFaceMesh);
						}
						else
						{
							SubDMesh subdMesh = dbObject as SubDMesh;
							if (subdMesh != null)
							{
								mSubdMeshEntities.Add(subdMesh);
							}
							else

							{
								Autodesk.AutoCAD.DatabaseServices.Surface surface = dbObject as Autodesk.AutoCAD.DatabaseServices.Surface;
								if (surface != null)
								{
									mAutoCADSurfaces.Add(surface);
								}

								else
								{
									DBPoint dbPoint = dbObject as DBPoint;
									if (dbPoint != null)
									{
										mPoints.Add(dbPoint);
									}
									else
									{
										BlockReference blockReference = dbObject as BlockReference;
										if (blockReference != null)
										{
											mBlockReferences.Add(blockReference);
										}
										else
										{
											Autodesk.Aec.DatabaseServices.MultiViewBlockReference mblockReference = dbObject as Autodesk.Aec.DatabaseServices.MultiViewBlockReference;
											if (mblockReference != null)
											{
												mBlockReferencesMultiView.Add(mblockReference);
											}
											else if (dbObject is Curve)
											{
												{
													Polyline polyline = dbObject as Polyline;
													if (polyline != null)
													{
														mPolylines.Add(polyline);
													}
													else
													{
														Polyline3d polyline3D = dbObject as Polyline3d;
														if (polyline3D != null)
														{
															m3dPolylines.Add(polyline3D);
														}
														else
														{
															Line line = dbObject as Line;
															if (line != null)
															{
																mLines.Add(line);
															}
															else
															{
																Circle circle = dbObject as Circle;
																if (circle != null)
																{
																	mCircles.Add(circle);
																}
																else
																{
																	Arc arc = dbObject as Arc;
																	if (arc != null)
																	{
																		mArcs.Add(arc);
																	}
																	else
																	{
																		Spline spline = dbObject as Spline;
																		if (spline != null)
																		{
																			mSplines.Add(spline);
																		}
																		else
																		{
																			Ellipse ellipse = dbObject as Ellipse;
																			if (ellipse != null)
																			{
																				mEllipses.Add(ellipse);
																			}
																			else
																			{
																				cannotAddObject = true;
																			}
																		}
																	}
																}
															}
														}
													}
												}
											}
											else
											{
												cannotAddObject = true;
											}
										}
									}
								}
							}
						}
					}
				}

				// can't create an IFC object for the current entity, but try to explode it into more fundamental types
				if (cannotAddObject)
                {
					DBObjectCollection results = new DBObjectCollection();
					try
					{
						entity.Explode(results);

						List<DBObject> comps = CivilObjectCollections.FilterSupportedObjects(results);

						if (comps.Count > 0)
						{
							EntityWrapper ew = new EntityWrapper(entity, comps);
							mExplodedEntities.Add(ew);
						}
						foreach (DBObject result in results)
							if (!comps.Contains(result)) result.Dispose();
					}
					catch
                    {
						// not all entities have explode methods
                    }
				}
			}
			else
            {
				// Non-entity objects such as tables or dictionaries are never stored.
				cannotAddObject = true;
			}

			if (cannotAddObject)
				return false;
			return true;
		}
		/// <summary>
		/// Checks the object against each Civil 3D kind in turn; most matches return immediately,
		/// and anything left falls to addCADObject at the end. The whole body sits in a try, so any
		/// exception silently drops the object.
		/// </summary>
		private void AddEntity(DBObject dbObject, Transaction transaction, IfcInfraConfiguration config, OpenMode openMode)
		{
			try
			{
				if (dbObject == null)
					return;

				{
					CogoPoint cogoPoint = dbObject as CogoPoint;
					if (cogoPoint != null)
					{
						mCogoPoints.Add(cogoPoint);
						return;
					}
				}
				{
					Autodesk.Civil.DatabaseServices.Surface surface = dbObject as Autodesk.Civil.DatabaseServices.Surface;
					if (surface != null)
					{
						mSurfaces.Add(surface);
						return;
					}
				}

				{
					Corridor corridor = dbObject as Corridor;
					if (corridor != null)
					{
						mCorridors.Add(new CorridorWrapper(corridor));
						return;
					}
				}
				{
					Alignment alignment = dbObject as Alignment;
					if (alignment != null)
					{
						// A selected alignment is flagged to produce its horizontal representation
						// even if a wrapper was already made for one of its profiles.
						bool exportAllSubEntities = config.Export.ExportSelectedAlignmentWithAllSubEntities;

						try
						{
							// An alignment with a site goes into that site's wrapper. If reading
							// SiteId throws, the catch falls through to the siteless dictionary
							// below.
							if (alignment.SiteId != ObjectId.Null)
							{
								SiteWrapper siteWrapper = CreateOrFindSite(alignment.SiteId, transaction);
								AlignmentWrapper alignmentWrapper;

								if (!siteWrapper.mAlignments.TryGetValue(alignment.Id, out alignmentWrapper))
								{
									alignmentWrapper = new AlignmentWrapper(alignment, exportAllSubEntities, transaction);  
									siteWrapper.mAlignments[alignment.Id] = alignmentWrapper;
								}

								alignmentWrapper.mGenerateHorizontalRepresentation = true;
								return;
							}
						}
						catch { }

						{
							AlignmentWrapper alignmentWrapper;

							if (!mAlignments.TryGetValue(alignment.Id, out alignmentWrapper))
							{
								alignmentWrapper = new AlignmentWrapper(alignment, exportAllSubEntities, transaction);
								mAlignments[alignment.Id] = alignmentWrapper;
							}

							alignmentWrapper.mGenerateHorizontalRepresentation = true;
						}
						return;
					}
				}

				{
					var featureLine = dbObject as Autodesk.Civil.DatabaseServices.FeatureLine;
					if (featureLine != null) 
					{
						try
						{
							// A feature line with a site is added to the site wrapper's list;
							// otherwise, or if the site lookup throws, it goes into mFeatureLines
							// by id.
							if (featureLine.SiteId != ObjectId.Null)
							{
								SiteWrapper siteWrapper = CreateOrFindSite(featureLine.SiteId, transaction);
								siteWrapper.mFeatureLines.Add(featureLine);
								return;
							}
						}
						catch { }

						mFeatureLines[featureLine.Id] = featureLine;
					}
				}

				{ 
					// A selected profile pulls in its parent alignment. If the profile comes
					// first, the wrapper is made with the flag false and a later selected
					// alignment turns it true; if the alignment comes first, its wrapper keeps
					// true and only gains the active profile.
					var profile = dbObject as Autodesk.Civil.DatabaseServices.Profile;
					if (profile != null)
					{
						try
						{
							Autodesk.Civil.DatabaseServices.Alignment alignment = GetObject(profile.AlignmentId, transaction, openMode) as Autodesk.Civil.DatabaseServices.Alignment;
							bool exportAllSubEntities = false;

							// If the parent alignment cannot be read, the cast gives null, this
							// access throws, and the catch drops the profile.
							if (alignment.SiteId != ObjectId.Null)
							{
								SiteWrapper siteWrapper;
								if (!mSites.TryGetValue(alignment.SiteId, out siteWrapper))
								{
									siteWrapper = CreateOrFindSite(alignment.SiteId, transaction);
								}
                                AlignmentWrapper alignmentWrapper;
								if (!siteWrapper.mAlignments.TryGetValue(alignment.Id, out alignmentWrapper))
                                {
									alignmentWrapper = new AlignmentWrapper(alignment, exportAllSubEntities, transaction);
									alignmentWrapper.mGenerateHorizontalRepresentation = false;
									siteWrapper.mAlignments[alignment.Id] = alignmentWrapper;
                                }
                                alignmentWrapper.ActivateProfile(profile);
                            }
                            else
							{
								AlignmentWrapper alignmentWrapper;
								if (!mAlignments.TryGetValue(alignment.Id, out alignmentWrapper))
								{
									alignmentWrapper = new AlignmentWrapper(alignment, exportAllSubEntities, transaction);
									alignmentWrapper.mGenerateHorizontalRepresentation = false;
									mAlignments[alignment.Id] = alignmentWrapper;
								}
								alignmentWrapper.ActivateProfile(profile);
							}
						}
						catch {}
						return;
					}
				}
				
				{
					BridgeStructure bridgeStructure = dbObject as BridgeStructure;
					if (bridgeStructure != null)
                    {
						// The bridge wrapper is found or created before the subtype is known, so
						// it exists even when the structure matches none of the subtypes below.
						BridgeWrapper bridgeWrapper = CreateOrFindBridge(bridgeStructure.BridgeId, transaction);

						BridgeDeck deck = dbObject as BridgeDeck;
						if (deck != null)
						{
							bridgeWrapper.mDeck = deck;
							return;
						}
					
						BridgeAbutment abutment = dbObject as BridgeAbutment;
						if (abutment != null)
						{
							bridgeWrapper.mAbutments.Add(abutment);
							return;
						}
						
						BridgeFoundation bridgeFoundation = dbObject as BridgeFoundation;
						if (bridgeFoundation != null)
						{
							bridgeWrapper.mFoundations.Add(bridgeFoundation);
							return;
						}
                       
						BridgeGirder bridgeGirder = dbObject as BridgeGirder;
						if (bridgeGirder != null)
						{
							bridgeWrapper.mGirders.Add(bridgeGirder);
							return;
						}
                       
						BridgePier bridgePier = dbObject as BridgePier;
						if (bridgePier != null)
						{
							bridgeWrapper.mPiers.Add(bridgePier);
							return;
						}
                       
						BridgeGenericObject genericObject = dbObject as BridgeGenericObject;
						if (genericObject != null)
						{
							bridgeWrapper.mGenerics.Add(genericObject);
							return;
						}
                    }
				}

                {
					{
						// Gravity parts other than pipes and structures still create the network
						// wrapper but are not stored in it, and carry on to the later checks.
						Autodesk.Civil.DatabaseServices.Part part = dbObject as Autodesk.Civil.DatabaseServices.Part;
						if (part != null)
						{
							PipeNetworkWrapper networkWrapper = CreateOrFindPipeNetwork(part.NetworkId, transaction);

							Pipe pipe = dbObject as Pipe;
							if (pipe != null)
							{
								networkWrapper.mPipes.Add(pipe);
								return;
							}

							Structure structure = dbObject as Structure;
							if (structure != null)
							{
								networkWrapper.mStructures.Add(structure);
								return;
							}
						}
					}
					{
						// Pressure parts are sorted the same way into pipes, fittings and
						// appurtenances of their network's wrapper.
						PressurePart part = dbObject as PressurePart;
						if (part != null)
						{
							PressurePipeNetworkWrapper networkWrapper = CreateOrFindPressurePipeNetwork(part.NetworkId, transaction);

							PressurePipe pipe = dbObject as PressurePipe;
							if (pipe != null)
							{
								networkWrapper.mPipes.Add(pipe);
								return;
							}

							PressureFitting fitting = dbObject as PressureFitting;
							if (fitting != null)
							{
								networkWrapper.mFittings.Add(fitting);
								return;
							}

							PressureAppurtenance appurtenance = dbObject as PressureAppurtenance;
							if (appurtenance != null)
							{
								networkWrapper.mAppurtenances.Add(appurtenance);
								return;
							}
						}
					}
                }

				{
					// Objects that matched no Civil 3D kind are sorted by AutoCAD entity type.
					addCADObject(dbObject, transaction);
				}
			}
			catch {}
		}
		
		/// <summary>
		/// Returns the site wrapper already stored for this id, or creates and stores one. Unlike
		/// selected sites, the wrapper is built from the site alone without the transaction; a
		/// non-site id makes the cast pass null to the wrapper.
		/// </summary>
		private SiteWrapper CreateOrFindSite(ObjectId siteId, Transaction transaction)
		{
			SiteWrapper siteWrapper;
			if (mSites.TryGetValue(siteId, out siteWrapper))
			{
				return siteWrapper;
			}

			siteWrapper = new SiteWrapper(transaction.GetObject(siteId, OpenMode.ForRead, false) as Site);
			mSites[siteId] = siteWrapper;
			return siteWrapper;
		}

		/// <summary>
		/// Same lookup-or-create rule for bridges, so every structure of one bridge lands in one
		/// wrapper.
		/// </summary>
		private BridgeWrapper CreateOrFindBridge(ObjectId bridgeId, Transaction transaction)
		{
			BridgeWrapper bridgeWrapper;
			if (mBridges.TryGetValue(bridgeId, out bridgeWrapper))
			{
				return bridgeWrapper;
			}

			bridgeWrapper = new BridgeWrapper(transaction.GetObject(bridgeId, OpenMode.ForRead, false) as Bridge);
			mBridges[bridgeId] = bridgeWrapper;
			return bridgeWrapper;
		}
		
		/// <summary>
		/// Same rule for gravity pipe networks, keyed by the part's NetworkId.
		/// </summary>
		private PipeNetworkWrapper CreateOrFindPipeNetwork(ObjectId networkId, Transaction transaction)
		{
			PipeNetworkWrapper networkWrapper;
			if (mPipeNetworks.TryGetValue(networkId, out networkWrapper))
			{
				return networkWrapper;
			}

			networkWrapper = new PipeNetworkWrapper(transaction.GetObject(networkId, OpenMode.ForRead, false) as Network);
			mPipeNetworks[networkId] = networkWrapper;
			return networkWrapper;
		}

		/// <summary>
		/// Same rule for pressure pipe networks.
		/// </summary>
		private PressurePipeNetworkWrapper CreateOrFindPressurePipeNetwork(ObjectId networkId, Transaction transaction)
		{
			PressurePipeNetworkWrapper networkWrapper;
			if (mPressurePipeNetworks.TryGetValue(networkId, out networkWrapper))
			{
				return networkWrapper;
			}

			networkWrapper = new PressurePipeNetworkWrapper(transaction.GetObject(networkId, OpenMode.ForRead, false) as PressurePipeNetwork);
			mPressurePipeNetworks[networkId] = networkWrapper;
			return networkWrapper;
		}

		/// <summary>
		/// Keeps the input order and drops only the types IsExcludedObject rejects; used on
		/// exploded pieces.
		/// </summary>
		internal static List<DBObject> FilterSupportedObjects(DBObjectCollection collection)
		{
			List<DBObject> list = new List<DBObject>();
			foreach (DBObject dbObject in collection)
			{
				if (!IsExcludedObject(dbObject)) { list.Add(dbObject); }
			}

			return list;
		}

		/// <summary>
		/// Rejects single-line text, multiline text, hatches and every Dimension subtype, both for
		/// model-space entities and for pieces from Explode.
		/// </summary>
		private static bool IsExcludedObject(DBObject dbObject)
		{
			if (dbObject is DBText || dbObject is Hatch || dbObject is MText || dbObject is Dimension)
			{
				return true;
			}

			return false;
		}
	}
}
