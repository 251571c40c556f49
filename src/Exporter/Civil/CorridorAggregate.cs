/*
 * Gathers, through one open transaction, the corridor-related styles and assemblies of a Civil 3D
 * document, then reads an optional CSV of user properties stored beside the file named by the IFC
 * database. The constructor wraps link, shape and feature line styles by ObjectId and code set
 * styles by name, caches assemblies and their subassemblies, and then sorts the CSV rows into
 * nested property stores keyed by corridor, baseline, point, link, shape or subassembly. The style
 * wrappers create their IFC surface style and layer assignment only on the first call to
 * InitializeIfc. Code set wrappers split each code set's items into marker, link and shape lookups
 * keyed by code.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using Autodesk.Civil.Settings;
using Autodesk.Aec.PropertyData.DatabaseServices;
using GeometryGym.Ifc;
using GeometryGym.STEP;
using System;
using System.Collections.Generic;
using System.IO;

using Civil3D_IFC.Common;
using Civil3D_IFC.Civil3D;


namespace Civil3D_IFC.Exporter.Civil
{
    /// <summary>
    /// All of the lookups below are filled by the constructor.
    /// </summary>
    internal class CorridorAggregate
    {
        internal HashSet<string> mActiveLinkCodes = new HashSet<string>();
        /// <summary>
        /// Assemblies keyed by their ObjectId, opened for read in the constructor's transaction.
        /// </summary>
        internal Dictionary<ObjectId, Assembly> mAssemblies = new Dictionary<ObjectId, Assembly>();
        /// <summary>
        /// Subassemblies from every group of every cached assembly; one reached through more than
        /// one group is stored once under its id.
        /// </summary>
        internal Dictionary<ObjectId, Subassembly> mSubAssemblies = new Dictionary<ObjectId, Subassembly>();
        internal Dictionary<ObjectId, FeatureLineStyleWrapper> mFeatureLineStyles = new Dictionary<ObjectId, FeatureLineStyleWrapper>();
        internal Dictionary<ObjectId, LinkStyleWrapper> mLinkStyles = new Dictionary<ObjectId, LinkStyleWrapper>();
        internal Dictionary<ObjectId, ShapeStyleWrapper> mShapeStyles = new Dictionary<ObjectId, ShapeStyleWrapper>();
        /// <summary>
        /// Keyed by code set style name rather than ObjectId, so if two code sets share a name,
        /// only the one enumerated last is kept.
        /// </summary>
        internal Dictionary<string, CodeSetStyleWrapper> mCodeSetStyles = new Dictionary<string, CodeSetStyleWrapper>();

        /// <summary>
        /// Holds what IdentifyUserProperties reads from the CSV: per-corridor stores,
        /// per-subassembly stores, and stores keyed only by point, link or shape code.
        /// </summary>
        internal AllCorridorUserProperties mAllCorridorUserProperties = new AllCorridorUserProperties();


        /// <summary>
        /// Steps run in this order: styles, code sets, assemblies with their subassemblies, then
        /// the CSV. Every object is opened read-only through the caller's transaction, so the
        /// cached objects come from that transaction.
        /// </summary>
        internal CorridorAggregate(CivilDocument doc, ExportFactory factory, DatabaseIfc db, Transaction transaction)
        {
            StylesRoot sr = doc.Styles;
            // The pattern match skips any id that does not open as a LinkStyle, so only matching
            // styles get a wrapper; the shape and feature line loops below filter the same way.
            foreach (ObjectId id in sr.LinkStyles)
            {
                if (transaction.GetObject(id, OpenMode.ForRead) is LinkStyle ls)
                {
                    LinkStyleWrapper lsw = new LinkStyleWrapper(ls);
                    mLinkStyles[id] = lsw;
                }
            }
            foreach (ObjectId id in sr.ShapeStyles)
            {
                if (transaction.GetObject(id, OpenMode.ForRead) is ShapeStyle ss)
                {
                    ShapeStyleWrapper ssw = new ShapeStyleWrapper(ss);
                    mShapeStyles[id] = ssw;
                }
            }
            foreach (ObjectId id in sr.FeatureLineStyles)
            {
                if (transaction.GetObject(id, OpenMode.ForRead) is FeatureLineStyle fls)
                {
                    FeatureLineStyleWrapper flsw = new FeatureLineStyleWrapper(fls);
                    mFeatureLineStyles[id] = flsw;
                }
            }
            foreach (ObjectId id in sr.CodeSetStyles)
            {
                CodeSetStyle css = transaction.GetObject(id, OpenMode.ForRead) as CodeSetStyle;
                mCodeSetStyles[css.Name] = new CodeSetStyleWrapper(css);
            }
            foreach (ObjectId id in doc.AssemblyCollection)
            {
                Assembly a = transaction.GetObject(id, OpenMode.ForRead) as Assembly;
                mAssemblies[id] = a;
                // A group's subassembly id list may contain ObjectId.Null entries; these are
                // skipped rather than opened.
                foreach (AssemblyGroup ag in a.Groups)
                {
                    foreach (ObjectId sub in ag.GetSubassemblyIds())
                    {
                        if (sub == ObjectId.Null)
                            continue;
                        mSubAssemblies[sub] = transaction.GetObject(sub, OpenMode.ForRead) as Subassembly;
                    }
                }
            }
            // Runs after all caching is done; errors while reading the CSV are caught inside it,
            // so they do not undo the cached styles and assemblies.
            IdentifyUserProperties(factory, db);
        }

        /// <summary>
        /// Reads a CSV whose first row is a header; each later row names a target and a value and
        /// is routed to one property store. Returns at once when the IFC database has no file name
        /// or the CSV does not exist.
        /// </summary>
        private void IdentifyUserProperties(ExportFactory factory, DatabaseIfc db)
        {
            string dwgName = db.FileName;
            if (string.IsNullOrEmpty(dwgName))
                return;

            string filepath = Path.GetDirectoryName(dwgName);

            // Use the same base filename as the output file, with "_Corridor_IFC_Properties.csv" appended
            string baseNameForPropertyFile = Path.GetFileNameWithoutExtension(dwgName) + "_Corridor_IFC_Properties.csv";
            // Example: a file name of out/Road.ifc gives out/Road_Corridor_IFC_Properties.csv.
            string fullPropertyFilePath = Path.Combine(filepath, baseNameForPropertyFile);

            if (!File.Exists(fullPropertyFilePath))
                return;
            try
            {
                using Microsoft.VisualBasic.FileIO.TextFieldParser tfp = new Microsoft.VisualBasic.FileIO.TextFieldParser(fullPropertyFilePath);
                tfp.TextFieldType = Microsoft.VisualBasic.FileIO.FieldType.Delimited;
                tfp.SetDelimiters(",");
                var allCorProps = mAllCorridorUserProperties.mCorridorUserProperties;
                // The header row is read first and handed to the index object, which then maps
                // each later row's fields onto a nomination in SetPropertyNomination.
                PropertySourceCorridorCSVIndices csvIndices = new PropertySourceCorridorCSVIndices(tfp.ReadFields());
                while (!tfp.EndOfData)
                {
                    string[] line = tfp.ReadFields();
                    // A failure in ReadFields stops the whole read and goes to the outer catch,
                    // while an exception while handling a row that has already been parsed skips
                    // only that row.
                    try
                    {
                        PropertyAttributeNominationCorridor pn = new PropertyAttributeNominationCorridor();
                        csvIndices.SetPropertyNomination(line, pn);
                        // A value and one of corridor name, point code, link code, shape code or subassembly are required
                        if ((string.IsNullOrEmpty(pn.CorridorName) && string.IsNullOrEmpty(pn.PointCode) && string.IsNullOrEmpty(pn.LinkCode) && string.IsNullOrEmpty(pn.ShapeCode) &&
                            string.IsNullOrEmpty(pn.SubassemblyName)) || string.IsNullOrEmpty(pn.Value))
                            continue;
                        // Either attribute name or both property name and property set name are required
                        if (string.IsNullOrEmpty(pn.AttributeName) && (string.IsNullOrEmpty(pn.PropertyName) || string.IsNullOrEmpty(pn.PropertySetName)))
                            continue;

                        // Routing precedence: a corridor name wins over a subassembly name, which
                        // wins over point, link and shape codes, checked in that order. prop stays
                        // null when no store applies, and the row is then dropped.
                        PropertyDictionary prop = null;
                        if (!string.IsNullOrEmpty(pn.CorridorName))
                        {
                            if (!allCorProps.TryGetValue(pn.CorridorName, out var corUserProps))
                            {
                                corUserProps = new CorridorUserProperties();
                                allCorProps[pn.CorridorName] = corUserProps;
                            }
                            // With a corridor name, a point code is stored per baseline and per
                            // point; if no baseline name is given, prop stays null and the row has
                            // no effect.
                            if (!string.IsNullOrEmpty(pn.PointCode))
                            {
                                if (!string.IsNullOrEmpty(pn.BaselineName) && !string.IsNullOrEmpty(pn.PointCode))
                                {
                                    if (!corUserProps.mBaselineProperties.TryGetValue(pn.BaselineName, out var blUserProps))
                                    {
                                        blUserProps = new BaselineUserProperties();
                                        corUserProps.mBaselineProperties[pn.BaselineName] = blUserProps;
                                    }

                                    if (!blUserProps.mPointProperties.TryGetValue(pn.PointCode, out var pointProps))
                                    {
                                        pointProps = new PointUserProperties();
                                        blUserProps.mPointProperties[pn.PointCode] = pointProps;
                                    }
                                    prop = pointProps.mProperties;
                                }
                            }
                            else
                            {
                                // Without a point code, the corridor's own stores pick the target
                                // from the baseline, region and subassembly names; a null result
                                // drops the row.
                                BaseUserProperties bup = corUserProps.IdentifyNominated(pn.BaselineName, pn.BaselineRegionName, pn.SubassemblyName);
                                if (bup != null)
                                    prop = bup.mProperties;
                            }
                        }
                        else if (!string.IsNullOrEmpty(pn.SubassemblyName))
                        {
                            if (!mAllCorridorUserProperties.mSubAssemblyProperties.TryGetValue(pn.SubassemblyName, out var saUserProps))
                            {
                                saUserProps = new SubassemblyUserProperties();
                                mAllCorridorUserProperties.mSubAssemblyProperties[pn.SubassemblyName] = saUserProps;
                            }
                            // A subassembly row targets its link by link code, else its shape by
                            // shape code, else the subassembly itself; a row with both a link code
                            // and a shape code goes to the link.
                            if (!string.IsNullOrEmpty(pn.LinkCode))
                            {
                                if (!saUserProps.mLinkProperties.TryGetValue(pn.LinkCode, out var linkProps))
                                {
                                    linkProps = new LinkUserProperties();
                                    saUserProps.mLinkProperties[pn.LinkCode] = linkProps;
                                }
                                prop = linkProps.mProperties;
                            }
                            else if (!string.IsNullOrEmpty(pn.ShapeCode))
                            {
                                if (!saUserProps.mShapeProperties.TryGetValue(pn.ShapeCode, out var shapeProps))
                                {
                                    shapeProps = new ShapeUserProperties();
                                    saUserProps.mShapeProperties[pn.ShapeCode] = shapeProps;
                                }
                                prop = shapeProps.mProperties;
                            }
                            else
                                prop = saUserProps.mProperties;
                        }
                        else if (!string.IsNullOrEmpty(pn.PointCode))
                        {
                            // Rows with codes but no corridor or subassembly name go to stores
                            // shared by all corridors; the point code is checked before the link
                            // and shape codes.
                            if (!mAllCorridorUserProperties.mPointProperties.TryGetValue(pn.PointCode, out prop))
                            {
                                prop = new PropertyDictionary();
                                mAllCorridorUserProperties.mPointProperties[pn.PointCode] = prop;
                            }
                        }
                        else if (!string.IsNullOrEmpty(pn.LinkCode))
                        {
                            if (!mAllCorridorUserProperties.mLinkProperties.TryGetValue(pn.LinkCode, out prop))
                            {
                                prop = new PropertyDictionary();
                                mAllCorridorUserProperties.mLinkProperties[pn.LinkCode] = prop;
                            }
                        }
                        else if (!string.IsNullOrEmpty(pn.ShapeCode))
                        {
                            if (!mAllCorridorUserProperties.mShapeProperties.TryGetValue(pn.ShapeCode, out prop))
                            {
                                prop = new PropertyDictionary();
                                mAllCorridorUserProperties.mShapeProperties[pn.ShapeCode] = prop;
                            }
                        }


                        // An attribute name takes precedence: when a row has both, only the
                        // attribute is set and the property name and set columns are ignored.
                        if (prop != null)
                        {
                            if (!string.IsNullOrEmpty(pn.AttributeName))
                                prop.SetAttribute(pn.AttributeName, pn.Value);
                            else if (!string.IsNullOrEmpty(pn.PropertyName))
                                prop.AddOrReplaceProperty(pn, db, factory);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is recorded against the CSV path; rows already processed before the
                // failure stay in the stores.
                Civil3DEvent.AddErrorEvent(fullPropertyFilePath, "Error reading Corridor User Properties File at " + fullPropertyFilePath + " " + ex.Message);
            }
        }

    }
    /// <summary>
    /// Base for the style wrappers: keeps the Civil 3D style and, after InitializeIfc, the IFC
    /// surface style and layer assignment derived from the style's display style.
    /// </summary>
    internal abstract class StyleWrapper
    {
        internal StyleBase mStyle;

        internal IfcSurfaceStyle mSurfaceStyle;
        internal IfcPresentationLayerAssignment mPresentationLayerAssignment;
        /// <summary>
        /// Makes InitializeIfc create its IFC entities at most once per wrapper, however many
        /// callers ask.
        /// </summary>
        private bool mInitialized = false;

        internal StyleWrapper(StyleBase style)
        {
            this.mStyle = style;
        }
        /// <summary>
        /// Returns a code's position in the priority list, or Count for an unlisted code, so
        /// unlisted codes sort after all listed ones. Example: with the priority codes ETW then
        /// Crown, Crown gives 1 and any other code gives 2.
        /// </summary>
        internal static int sortIndex(string code, List<string> priorityCodes)
        {
            int index = priorityCodes.IndexOf(code);
            if (index < 0)
                index = priorityCodes.Count;
            return index;
        }

        /// <summary>
        /// Returns the model display style for link styles and the cross display style for shape
        /// styles; any other style type, or any exception from the style API, gives null.
        /// </summary>
        internal Autodesk.Civil.DatabaseServices.Styles.DisplayStyle getDisplayStyle()
        {
            try
            {
                Autodesk.Civil.DatabaseServices.Styles.DisplayStyle displayStyle = null;
                if (mStyle is LinkStyle ls)
                {
                    displayStyle = ls.GetDisplayStyleModel();
                }
                else if (mStyle is ShapeStyle ss)
                {
                    displayStyle = ss.GetDisplayStyleModel(ShapeDisplayStyleType.Cross);
                }
                return displayStyle;
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// When no display style is found, as for a feature line style, mSurfaceStyle and
        /// mPresentationLayerAssignment stay null; the flag is still set, so a later call does not
        /// try again.
        /// </summary>
        internal void InitializeIfc(DatabaseIfc db, ExportFactory exportFactory)
        {
            if (mInitialized)
                return;
            mInitialized = true;

            Autodesk.Civil.DatabaseServices.Styles.DisplayStyle displayStyle = getDisplayStyle();

            if (mStyle is LinkStyle ls)
            {
                displayStyle = ls.GetDisplayStyleModel();
            }
            else if (mStyle is ShapeStyle ss)
            {
                displayStyle = ss.GetDisplayStyleModel(ShapeDisplayStyleType.Cross);
            }

            if (displayStyle != null)
            {
                // The display colour becomes a surface style with shading only.
                IfcColourRgb icr = new IfcColourRgb(db, displayStyle.Color.ColorValue);
                mSurfaceStyle = new IfcSurfaceStyle(new IfcSurfaceStyleShading(icr));
                // An empty layer name leaves the wrapper with no layer assignment.
                if (!string.IsNullOrEmpty(displayStyle.Layer))
                    mPresentationLayerAssignment = exportFactory.PresentationLayer(db, displayStyle.Layer);

            }
        }

    }
    internal class LinkStyleWrapper : StyleWrapper
    {
        internal LinkStyleWrapper(LinkStyle linkStyle) : base(linkStyle)
        {
        }
    }

    internal class ShapeStyleWrapper : StyleWrapper
    {
        internal ShapeStyleWrapper(ShapeStyle shapeStyle) : base(shapeStyle)
        {
        }
    }

    internal class FeatureLineStyleWrapper : StyleWrapper
    {
        internal FeatureLineStyleWrapper(FeatureLineStyle featureLineStyle) : base(featureLineStyle)
        {
        }
    }

    /// <summary>
    /// Splits one code set style's items into three lookups keyed by code, one each for markers,
    /// links and shapes, and keeps the style's description.
    /// </summary>
    internal class CodeSetStyleWrapper
    {
        internal CodeSetStyle mCodeSetStyle;
        internal string mDescription = "";

        internal Dictionary<string, CodeSetStyleItemWrapper> mMarkerStyles = new Dictionary<string, CodeSetStyleItemWrapper>();
        internal Dictionary<string, CodeSetStyleItemWrapper> mLinkStyles = new Dictionary<string, CodeSetStyleItemWrapper>();
        internal Dictionary<string, CodeSetStyleItemWrapper> mShapeStyles = new Dictionary<string, CodeSetStyleItemWrapper>();

        internal CodeSetStyleWrapper(CodeSetStyle codeSetStyle)
        {
            this.mCodeSetStyle = codeSetStyle;


            // Each loop runs after SubentityStyleType is set, so each dictionary is filled from
            // the items enumerated under that setting, and the style is left set to Shape at the
            // end. A code repeated within one kind keeps its last item.
            codeSetStyle.SubentityStyleType = SubassemblySubentityStyleType.Marker;
            foreach (CodeSetStyleItem sti in codeSetStyle)
                mMarkerStyles[sti.Code] = new CodeSetStyleItemWrapper(sti);

            codeSetStyle.SubentityStyleType = SubassemblySubentityStyleType.Link;
            foreach (CodeSetStyleItem sti in codeSetStyle)
                mLinkStyles[sti.Code] = new CodeSetStyleItemWrapper(sti);

            codeSetStyle.SubentityStyleType = SubassemblySubentityStyleType.Shape;
            foreach (CodeSetStyleItem sti in codeSetStyle)
                mShapeStyles[sti.Code] = new CodeSetStyleItemWrapper(sti);

            mDescription = codeSetStyle.Description;

        }
    }
}
