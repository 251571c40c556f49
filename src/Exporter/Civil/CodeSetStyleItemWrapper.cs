/*
 * Wraps one code set style item and caches what it resolves to: a link or shape style wrapper and
 * an IFC material. InitializeIfc does this work once per instance. It picks the style dictionary
 * of the corridor aggregate by the item's style type, initializes the style found there, and turns
 * the item's render material into an IFC material. IdentifyLayer and SetProduct only read these
 * cached results, so they have no effect until InitializeIfc has run. SetProduct then styles a
 * product's unstyled geometric items, adds items with no layer to the style's layer assignment,
 * and attaches the material if the product has none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Civil3D_IFC.Common;

using GeometryGym.Ifc;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using Autodesk.AutoCAD.Geometry;

namespace Civil3D_IFC.Exporter.Civil
{
    /// <summary>
    /// Object to retain information about the on-disk data to minimize future lookups to this information
    /// </summary>
    class CodeSetStyleItemWrapper
    {
        internal CodeSetStyleItem mCodeSetStyleItem;
        internal IfcMaterial mMaterial = null;
        /// <summary>
        /// Stays null when the style type is neither Link nor Shape, or when the aggregate has no
        /// style under CodeStyleId.
        /// </summary>
        internal StyleWrapper mStyleWrapper = null;


        /// <summary>
        /// The flag is set before any lookup, so a later call returns at once even if the first
        /// call threw partway.
        /// </summary>
        private bool mInitialized = false;

        internal CodeSetStyleItemWrapper(CodeSetStyleItem item)
        {
            mCodeSetStyleItem = item;
        }


        internal void InitializeIfc(ExportFactory exportFactory, DatabaseIfc db, CorridorAggregate corridorAggregate)
        {
            if (mInitialized)
                return;

            mInitialized = true;

            // The style type decides which aggregate dictionary is searched, mLinkStyles or
            // mShapeStyles. Both are keyed by the item's CodeStyleId.
            if (mCodeSetStyleItem.StyleType == SubassemblySubentityStyleType.Link)
            {
                LinkStyleWrapper linkStyle;
                if (corridorAggregate.mLinkStyles.TryGetValue(mCodeSetStyleItem.CodeStyleId, out linkStyle))
                {
                    mStyleWrapper = linkStyle;
                }
            }
            else if (mCodeSetStyleItem.StyleType == SubassemblySubentityStyleType.Shape)
            {
                ShapeStyleWrapper shapeStyle;
                if (corridorAggregate.mShapeStyles.TryGetValue(mCodeSetStyleItem.CodeStyleId, out shapeStyle))
                {
                    mStyleWrapper = shapeStyle;
                }
            }

            if (mStyleWrapper != null)
            {
                mStyleWrapper.InitializeIfc(db, exportFactory);
            }

            try
            {
                if (!mCodeSetStyleItem.RenderMaterialStyleId.IsNull)
                {
                    // The material is read through the export factory's transaction. Any failure
                    // here leaves mMaterial null, and InitializeIfc still returns normally.
                    Material codeSetMaterial = exportFactory.Transaction.GetObject(mCodeSetStyleItem.RenderMaterialStyleId, OpenMode.ForRead) as Material;
                    if (codeSetMaterial != null)
                    {
                        mMaterial = exportFactory.CreateOrFindMaterial(db, codeSetMaterial);
                    }
                }
            }
            catch
            {
                // Do not want a failed material lookup to propagate upwards
            }
        }


        /// <summary>
        /// Returns the layer of the style's display style. It returns "" when there is no style
        /// wrapper or no display style.
        /// </summary>
        internal string IdentifyLayer()
        {
            if (mStyleWrapper != null)
            {
                DisplayStyle displayStyle = mStyleWrapper.getDisplayStyle();
                if (displayStyle != null)
                    return displayStyle.Layer;
            }
            return "";
        }

        internal void SetProduct(IfcProduct product)
        {
            // A product without a representation gets neither style nor material, because the
            // method returns before both steps.
            if (product.Representation == null)
                return;

            // Flattens the items of every representation, keeping only geometric items.
            List<IfcGeometricRepresentationItem> existingRepresentations = product.Representation.Representations.SelectMany(x => x.Items).OfType<IfcGeometricRepresentationItem>().ToList();

            StyleWrapper styleWrapper = this.mStyleWrapper;
            if (styleWrapper != null)
            {
                foreach (IfcGeometricRepresentationItem item in existingRepresentations)
                {
                    // Items that already have a style keep it. The new styled item is not stored
                    // and takes the style's name.
                    if (item.StyledByItem == null && styleWrapper.mSurfaceStyle != null)
                    {
                        new IfcStyledItem(item, styleWrapper.mSurfaceStyle) { Name = styleWrapper.mStyle.Name };
                    }

                    // Items already on a layer are not moved to this style's layer.
                    if (item.LayerAssignment == null && styleWrapper.mPresentationLayerAssignment != null)
                    {
                        styleWrapper.mPresentationLayerAssignment.AssignedItems.Add(item);
                    }
                }
            }

            if (this.mMaterial != null)
            {
                // A material goes on only when the product has no material association yet, so the
                // first wrapper to reach a product decides its material.
                if (product.HasAssociations.OfType<IfcRelAssociatesMaterial>().Count() == 0)
                {
                    this.mMaterial.Associate(product);
                }
            }
        }

    }
}
