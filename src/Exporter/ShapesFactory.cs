/*
 * Indexes corridor shape entities in a five-level tree of dictionaries, keyed by the corridor,
 * baseline, region, code and side names read from each shape's property sets. It can then find a
 * shape again from a CorridorShapeIdentification. TryAdd on the corridor level descends one level
 * at a time, creating missing child dictionaries, until the side level stores the shape and its
 * property sets in a wrapper list. TryGetShape follows the same keys downward and returns null at
 * the first missing key. When several wrappers share one side key, it picks a shape by testing
 * node locations against points meshed from that shape's geometry on first use.
 */
using Autodesk.AutoCAD.BoundaryRepresentation;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;
using Civil3D_IFC.Common;
using System.Collections.Generic;
using System.Linq;

namespace Civil3D_IFC.Exporter
{
    /// <summary>
    /// Each level maps a name to the next level down. mName is the key this level was stored under
    /// in its parent, and mPropertyName is the property whose value supplies the keys of this
    /// level's own entries.
    /// </summary>
    abstract class DictionaryOfShapes<T> : Dictionary<string, T>
    {
        protected string mName = "";
        protected string mPropertyName = "";

        protected DictionaryOfShapes(string name, string propertyName)
        {
            mName = name;
            mPropertyName = propertyName;
        }
        /// <summary>
        /// Scans the property sets in order and takes the value from the first one whose
        /// TryGetStringValue succeeds for mPropertyName. If none has it, name is left empty and
        /// false is returned.
        /// </summary>
        protected bool TryGetName(List<PropertySetWrapper> propertySets, out string name)
        {
            foreach (PropertySetWrapper propertySet in propertySets)
            {
                if (propertySet.TryGetStringValue(mPropertyName, out name))
                {
                    return true;
                }
            }
            name = "";
            return false;
        }
        /// <summary>
        /// Returns the child stored under the name found in the property sets, or default (null for
        /// these reference types) when the name is missing or is not yet a key. In the second case
        /// the out name is still set, so callers can tell a new key (name set, result null) from no
        /// key (name empty).
        /// </summary>
        internal T GetDictionary(List<PropertySetWrapper> propertySets, out string name)
        {
            name = "";
            if (TryGetName(propertySets, out name))
            {
                if (TryGetValue(name, out T value))
                {
                    return value;
                }
            }
            return default;
        }
        public override string ToString()
        {
            return mPropertyName + " " + mName;
        }
    }
    /// <summary>
    /// Root level, keyed by CorridorName; it gets an empty name because it has no parent.
    /// </summary>
    class DictionaryOfShapesCorridors<T> : DictionaryOfShapes<DictionaryOfShapesBaselines<T>> where T : Entity
    {
        /// <summary>
        /// Holds every shape ever passed to TryAdd, whether it was indexed or not, so DisposeShapes
        /// reaches all of them.
        /// </summary>
        private List<T> mShapes = new List<T>();
        internal DictionaryOfShapesCorridors() : base("", "CorridorName")
        {
        }
        internal bool TryAdd(T shape, List<PropertySetWrapper> shapePropertySets)
        {
            // The shape is recorded before the name check, so a shape lacking the key properties
            // is still disposed later.
            mShapes.Add(shape);
            string name = "";
            DictionaryOfShapesBaselines<T> dictionaryOfShapesBaselines = GetDictionary(shapePropertySets, out name);
            // Returns true only when every level down to Side found its property. It returns false
            // at the first level that did not, but dictionaries already created at higher levels
            // stay in place, e.g. a shape with a corridor name but no baseline name leaves an
            // empty baseline dictionary under that corridor.
            if (!string.IsNullOrEmpty(name))
            {
                if (dictionaryOfShapesBaselines == null)
                {
                    // The chained assignment stores the new child in this dictionary and keeps a
                    // reference, so the shape can be passed on to it.
                    dictionaryOfShapesBaselines = this[name] = new DictionaryOfShapesBaselines<T>(name);
                }
                return dictionaryOfShapesBaselines.TryAdd(shape, shapePropertySets);
            }
            return false;
        }
        /// <summary>
        /// Returns null if the corridor name is not a key; otherwise each lower level repeats the
        /// same keyed step down to the side level.
        /// </summary>
        internal ShapePropertySetWrapper<T> TryGetShape(CorridorShapeIdentification shapeId)
        {
            if (this.TryGetValue(shapeId.mCorridorName, out DictionaryOfShapesBaselines<T> dictionaryOfShapesBaselines))
            {
                return dictionaryOfShapesBaselines.TryGetShape(shapeId);
            }
            return null;
        }
        /// <summary>
        /// Call this only after all lookups are finished, because the dictionary tree and the
        /// wrappers still reference the entities it disposes.
        /// </summary>
        internal void DisposeShapes()
        {
            foreach (var shape in mShapes)
            {
                shape.Dispose();
            }
        }
    }

    /// <summary>
    /// Follows the corridor level's add and lookup pattern, keyed by BaselineName.
    /// </summary>
    class DictionaryOfShapesBaselines<T> : DictionaryOfShapes<DictionaryOfShapesRegions<T>> where T : Entity
    {
        internal DictionaryOfShapesBaselines(string name) : base(name, "BaselineName")
        {
        }
        internal bool TryAdd(T shape, List<PropertySetWrapper> shapePropertySets)
        {
            string name = "";
            DictionaryOfShapesRegions<T> dictionaryOfShapesRegions = GetDictionary(shapePropertySets, out name);
            if (!string.IsNullOrEmpty(name))
            {
                if (dictionaryOfShapesRegions == null)
                {
                    dictionaryOfShapesRegions = this[name] = new DictionaryOfShapesRegions<T>(name);
                }
                return dictionaryOfShapesRegions.TryAdd(shape, shapePropertySets);
            }
            return false;
        }
        internal ShapePropertySetWrapper<T> TryGetShape(CorridorShapeIdentification shapeId)
        {
            if (this.TryGetValue(shapeId.mBaselineName, out DictionaryOfShapesRegions<T> dictionaryOfShapesRegions))
            {
                return dictionaryOfShapesRegions.TryGetShape(shapeId);
            }
            return null;
        }

    }
    /// <summary>
    /// Follows the same pattern, keyed by RegionName.
    /// </summary>
    class DictionaryOfShapesRegions<T> : DictionaryOfShapes<DictionaryOfShapesCodes<T>> where T : Entity
    {
        internal DictionaryOfShapesRegions(string name) : base(name, "RegionName")
        {
        }
        internal bool TryAdd(T shape, List<PropertySetWrapper> shapePropertySets)
        {
            string name = "";
            DictionaryOfShapesCodes<T> dictionaryOfShapesCodes = GetDictionary(shapePropertySets, out name);
            if (!string.IsNullOrEmpty(name))
            {
                if (dictionaryOfShapesCodes == null)
                {
                    dictionaryOfShapesCodes = this[name] = new DictionaryOfShapesCodes<T>(name);
                }
                return dictionaryOfShapesCodes.TryAdd(shape, shapePropertySets);
            }
            return false;
        }
        internal ShapePropertySetWrapper<T> TryGetShape(CorridorShapeIdentification shapeId)
        {
            if (this.TryGetValue(shapeId.mRegionName, out DictionaryOfShapesCodes<T> dictionaryOfShapesCodes))
            {
                return dictionaryOfShapesCodes.TryGetShape(shapeId);
            }
            return null;
        }
    }
    /// <summary>
    /// Follows the same pattern, keyed by CodeName.
    /// </summary>
    class DictionaryOfShapesCodes<T> : DictionaryOfShapes<DictionaryOfShapesSides<T>> where T : Entity
    {
        internal DictionaryOfShapesCodes(string name) : base(name, "CodeName")
        {
        }
        internal bool TryAdd(T shape, List<PropertySetWrapper> shapePropertySets)
        {
            string name = "";
            DictionaryOfShapesSides<T> dictionaryOfShapesSides = GetDictionary(shapePropertySets, out name);
            if (!string.IsNullOrEmpty(name))
            {
                if (dictionaryOfShapesSides == null)
                {
                    dictionaryOfShapesSides = this[name] = new DictionaryOfShapesSides<T>(name);
                }
                return dictionaryOfShapesSides.TryAdd(shape, shapePropertySets);
            }
            return false;
        }
        internal ShapePropertySetWrapper<T> TryGetShape(CorridorShapeIdentification shapeId)
        {
            if (this.TryGetValue(shapeId.mCodeName, out DictionaryOfShapesSides<T> dictionaryOfShapesSides))
            {
                return dictionaryOfShapesSides.TryGetShape(shapeId);
            }
            return null;
        }
    }
    /// <summary>
    /// Leaf level, keyed by Side. Each key holds a list because several shapes can share all five
    /// names.
    /// </summary>
    class DictionaryOfShapesSides<T> : DictionaryOfShapes<List<ShapePropertySetWrapper<T>>> where T : Entity
    {
        internal DictionaryOfShapesSides(string name) : base(name, "Side")
        {
        }
        internal bool TryAdd(T shape, List<PropertySetWrapper> shapePropertySets)
        {
            string name = "";
            List<ShapePropertySetWrapper<T>> listOfShapePropertySets = GetDictionary(shapePropertySets, out name);
            if (!string.IsNullOrEmpty(name))
            {
                if (listOfShapePropertySets == null)
                {
                    listOfShapePropertySets = this[name] = new List<ShapePropertySetWrapper<T>>();
                }
                // The wrapper keeps a reference to the same property-set list, so the shape's
                // properties remain reachable after a lookup.
                listOfShapePropertySets.Add(new ShapePropertySetWrapper<T>(shape, shapePropertySets));
                return true;
            }
            return false;
        }
        internal ShapePropertySetWrapper<T> TryGetShape(CorridorShapeIdentification shapeId)
        {
            if (this.TryGetValue(shapeId.mSide, out List<ShapePropertySetWrapper<T>> listOfShapePropertySets))
            {
                // A single candidate is returned without checking node locations, so no mesh is
                // built for it.
                if (listOfShapePropertySets.Count == 1)
                {
                    return listOfShapePropertySets.First();
                }
                // With several candidates, the first one whose mesh contains every test location
                // is returned, and an empty test list matches the first candidate. For example,
                // with wrappers A and B and points p1 and p2, if A lacks p2 the loop breaks and B
                // is tested; if B has both, B is returned. Null results when nothing matches or
                // the side key is absent.
                foreach (ShapePropertySetWrapper<T> shapePropertySetWrapper in listOfShapePropertySets)
                {
                    bool match = true;
                    foreach(Point3d nodelocation in shapeId.mTestNodeLocations)
                    {
                        if (!shapePropertySetWrapper.HasNodePoint(nodelocation))
                        {
                            match = false;
                            break;
                        }
                    }
                    if (match)
                    {
                        return shapePropertySetWrapper;
                    }
                }
            }
                return null;
        }
    }
    /// <summary>
    /// Pairs a shape with its property sets and builds, on demand, a PointDictionary of the node
    /// points of the shape's 2D mesh, used for matching.
    /// </summary>
    class ShapePropertySetWrapper<T> where T : Entity
    {
        internal T mShape;
        internal List<PropertySetWrapper> mPropertySets;
        PointDictionary mPointDictionary;
        /// <summary>
        /// The point dictionary is built on the first call and reused for every later call on this
        /// wrapper.
        /// </summary>
        internal bool HasNodePoint(Point3d point3d)
        {
            if (mPointDictionary == null)
            {
                CreatePointDictionary();
            }
            if (mPointDictionary.Find(point3d))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Meshes the entity's boundary representation and passes each element's node points to
        /// CreateOrFind. If any exception occurs, the build stops and the dictionary keeps only the
        /// points added so far. Because the dictionary is already non-null, it is never rebuilt, so
        /// later calls test against that partial set.
        /// </summary>
        private void CreatePointDictionary()
        {
            mPointDictionary = new PointDictionary();
            try
            {
                using (var brep = new Brep(mShape))
                {
                    using (var meshControl = new Mesh2dControl())
                    {
                        // Sets the mesher's distance tolerance before insertion; the tolerance
                        // affects which node points the mesh produces and so which locations can
                        // match.
                        meshControl.DistanceTolerance = .002;

                        using (var mesher = new Mesh2dFilter())
                        {
                            // The control must be configured before Insert, and the mesh is
                            // created from the filter only after the insertion.
                            mesher.Insert(brep, meshControl);

                            using (var mesh = new Mesh2d(mesher))
                            {
                                foreach (var el in mesh.Element2ds)
                                {
                                    // Each element is disposed as soon as its nodes are read
                                    // instead of waiting for the whole mesh, and so is each node.
                                    using (el)
                                    foreach (var node in el.Nodes)
                                    {
                                        bool created = false;
                                        // The created flag is never read; only membership matters
                                        // to HasNodePoint.
                                        mPointDictionary.CreateOrFind(node.Point, out created);
                                        node.Dispose();
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {

            }
        }
        internal ShapePropertySetWrapper(T shape, List<PropertySetWrapper> propertySets)
        {
            mShape = shape;
            mPropertySets = propertySets;
        }
    }
    /// <summary>
    /// Holds the keys for one lookup, in the same order as the dictionary levels, plus node
    /// locations that are used only when a side holds several shapes.
    /// </summary>
    struct CorridorShapeIdentification
    {
        internal string mCorridorName;
        internal string mBaselineName;
        internal string mRegionName;
        internal string mCodeName;
        internal string mSide;
        internal List<Point3d> mTestNodeLocations;
        internal CorridorShapeIdentification(string corridorName,
                                            string baselineName,
                                            string regionName,
                                            string codeName,
                                            string side, IEnumerable<Autodesk.AutoCAD.Geometry.Point3d> nodeLocations)
        {
            mCorridorName = corridorName;
            mBaselineName = baselineName;
            mRegionName = regionName;
            mCodeName = codeName;
            mSide = side;
            // The locations are copied into a new list, so later changes to the source sequence do
            // not alter this identification.
            mTestNodeLocations = new List<Point3d>();
            mTestNodeLocations.AddRange(nodeLocations);
        }
        public override string ToString()
        {
            // Lists the five keys only; the node locations are left out.
            return "Corridor : " + mCorridorName + " Baseline : " + mBaselineName + " RegionName : " + mRegionName + " CodeName : " + mCodeName + " Side : " + mSide; 
        }
    }
}
