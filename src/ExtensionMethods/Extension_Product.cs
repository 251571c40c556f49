/*
 * Extension methods on IFC products that the importer uses to read placement and to pick geometry.
 * ImproveRepresentationCompliance can first merge shape models that share an identifier.
 * DetectPrimaryShapeModel then ranks the remaining models, and SingleRepresentationItem turns the
 * chosen model into one representation item plus a presentation layer. ProductPlacement supplies
 * the transform, and BodyFallBackRepresentationItem reads the fallback body on its own.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Civil3D_IFC.Importer;
using GeometryGym.Ifc;
using GeometryGym.STEP;
using System.Linq;

namespace Civil3D_IFC.ExtensionMethods
{
    public static class Extension_Product
    {
        public static Matrix3d ProductPlacement(this IfcProduct product, ImportFactory importFactory)
        {
            // Products without an ObjectPlacement sit at the origin, so the identity matrix leaves
            // their geometry untransformed.
            if (product.ObjectPlacement != null)
            {
                return product.ObjectPlacement.Matrix(importFactory);
            }
            else
            {
                return Matrix3d.Identity;
            }
        }

        ///<summary>If an IfcProductDefinitionShape has multiple of IfcShapeModel with the same IfcShapeModel.RepresentationIdentifier,
        /// then combines them into a single IfcShapeModel.
        ///</summary>
        internal static void ImproveRepresentationCompliance(this IfcProduct product)
        {
            IfcProductDefinitionShape productDefinitionShape = product.Representation;
            // Zero or one representation means nothing can be merged; with zero the loop below
            // would do nothing anyway.
            if(productDefinitionShape == null || productDefinitionShape.Representations.Count == 1)
                return;
            System.Collections.Generic.Dictionary<string, IfcShapeModel> shapeModels = new System.Collections.Generic.Dictionary<string, IfcShapeModel>();
            // Iterates over a copy because merged models are removed from Representations inside
            // the loop. The first model per identifier survives and takes the later ones' items in
            // order, e.g. Body, Axis, Body becomes Body (holding both item sets), Axis.
            foreach (IfcShapeModel shapeModel in productDefinitionShape.Representations.ToList())
            {
                string key = shapeModel.RepresentationIdentifier;
                if(shapeModels.TryGetValue(key, out IfcShapeModel alreadyMerged))
                {
                    alreadyMerged.Items.AddRange(shapeModel.Items);
                    productDefinitionShape.Representations.Remove(shapeModel);
                }
                else
                {
                    shapeModels[key] = shapeModel;
                }
            }
        }

        /// <summary>Single representation item. To be precise just the first available. Checks in order: contained in IfcShapeModel
        /// with RepresentationIdentifier = "Body", then "Surface", then "Reference"/"Axis" if exactly one encountered,
        /// Fallback/default attempt is with RepresentationIdentifier = "Body-FallBack" with exactly one encountered.
        /// </summary>
        internal static IfcRepresentationItem SingleRepresentationItem(this IfcProduct product, out IfcPresentationLayerAssignment layer)
        {
            // The fallback item is computed by the overload below and discarded here.
            IfcRepresentationItem singleFallbackRepresentation = null;
            return product.SingleRepresentationItem(out singleFallbackRepresentation, out layer);
        }

        internal static IfcShapeModel DetectPrimaryShapeModel(this IfcProduct product, out IfcShapeModel fallBackShapeModel)
        {
            IfcProductDefinitionShape definitionShape = product.Representation;
            if(definitionShape == null)
            {
                fallBackShapeModel = null;
                return null;
            }
            LIST<IfcShapeModel> shapeModels = definitionShape.Representations;

            // if there is only one representation, then take it.
            if (shapeModels.Count == 1)
            {
                fallBackShapeModel = null;
                return shapeModels.First();
            }

            // Identifiers are compared ignoring case and ranked Body, Surface, Reference, Axis;
            // the first model with the highest-ranked identifier present wins. A lone
            // representation was already returned above whatever its identifier.
            IfcShapeModel primaryShapeModel = shapeModels.Where(x => string.Compare(x.RepresentationIdentifier, "Body", true) == 0).FirstOrDefault();
            if (primaryShapeModel == null)
            {
                primaryShapeModel = shapeModels.Where(x => string.Compare(x.RepresentationIdentifier, "Surface", true) == 0).FirstOrDefault();
                if (primaryShapeModel == null)
                {
                    primaryShapeModel = shapeModels.Where(x => string.Compare(x.RepresentationIdentifier, "Reference", true) == 0).FirstOrDefault();
                    if (primaryShapeModel == null)
                    {
                        primaryShapeModel = shapeModels.Where(x => string.Compare(x.RepresentationIdentifier, "Axis", true) == 0).FirstOrDefault();
                    }
                }
            }
            // The fallback is looked up independently of the primary, so it can be set while the
            // primary is null; e.g. Axis plus Body-Fallback gives Axis as primary and
            // Body-Fallback as fallback.
            fallBackShapeModel = shapeModels.Where(x => string.Compare(x.RepresentationIdentifier, "Body-Fallback", true) == 0).FirstOrDefault();
            return primaryShapeModel;
        }

        internal static IfcRepresentationItem SingleRepresentationItem(this IfcProduct product, out IfcRepresentationItem singleFallbackRepresentation, out IfcPresentationLayerAssignment layer)
        {
            singleFallbackRepresentation = null;
            IfcShapeModel fallBackShapeModel = null;
            IfcShapeModel primaryShapeModel = product.DetectPrimaryShapeModel(out fallBackShapeModel);

            if (primaryShapeModel != null)
            {
                // Layer precedence is primary model, then fallback model, then the fallback's
                // single item, then the primary's single item; each later source is consulted only
                // while layer is still null.
                layer = primaryShapeModel.LayerAssignment;
                if (fallBackShapeModel != null)
                {
                    if (layer == null)
                    {
                        layer = fallBackShapeModel.LayerAssignment;
                    }
                    if (fallBackShapeModel.Items.Count == 1)
                    {
                        singleFallbackRepresentation = fallBackShapeModel.Items.First();
                        if (layer == null)
                        {
                            layer = singleFallbackRepresentation.LayerAssignment;
                        }
                    }
                }
                // Only a primary model with exactly one item yields a result; with none or several
                // items the code falls through to return null.
                if (primaryShapeModel.Items.Count == 1)
                {
                    IfcRepresentationItem itm = primaryShapeModel.Items.First();
                    if(layer == null)
                    {
                        layer = itm.LayerAssignment;
                    }
                    return itm;
                }
            }

            // Any layer found above is dropped when no single item is returned, but
            // singleFallbackRepresentation keeps whatever was assigned to it.
            layer = null;

            return null;
        }

        internal static IfcRepresentationItem BodyFallBackRepresentationItem(this IfcProduct product)
        {
            IfcProductDefinitionShape definitionShape = product.Representation;
            if (definitionShape == null)
            {
                return null;
            }
            // Unlike DetectPrimaryShapeModel, a lone representation gets no special treatment: the
            // identifier must match, ignoring case, and the model must hold exactly one item,
            // otherwise null is returned.
            IfcShapeModel shapeModel = definitionShape.Representations.Where(x => string.Compare(x.RepresentationIdentifier, "Body-FallBack", true) == 0).FirstOrDefault();
            if (shapeModel != null)
            {
                if (shapeModel.Items.Count == 1)
                {
                    return shapeModel.Items.First();
                }
            }
            return null;
        }
    }
}
