namespace Civil3D_IFC.Common {
  using System.Linq;
  using Autodesk.Aec.PropertyData.DatabaseServices;
  using Autodesk.AutoCAD.DatabaseServices;
  using Civil3D_IFC.Common.Log;
  using Civil3D_IFC.Exporter;
  using GeometryGym.Ifc;
  using System.Collections.Generic;
  using System;

  /// <summary>
  /// Class with Extended Properties for IfcObjects.
  /// Child of <see cref="ExtendedPropertiesIFC" />
  ///
  /// </summary>
  internal class ExtendedPropertiesIfcObject : ExtendedPropertiesIFC {
    #region Constant strings for property names
    internal const string mName_PropertySet = "IfcObject Properties";
    internal const string mName_GlobalId = "IFC::GlobalId";
    const string mName_ExportAs = "IFC::IfcExportAs";
    #endregion

    private bool mSaveGlobalId = true;
    private bool mSaveIfcExportAs = true;

    /// <summary>
    /// Construtor for Extended Properties for IfcObjects.
    /// </summary>
    /// <param name="ifcClassName">The name of the  IFC class. </param>
    /// <param name="definitions">The dictionary under the NOD where the property set definitions should be added.</param>
    internal ExtendedPropertiesIfcObject(string ifcClassName, Database database, 
      DictionaryPropertySetDefinitions definitions, Transaction transaction, 
      bool saveGlobalId, bool saveExportAs)
      : base(mName_PropertySet, mName_PropertySet, database) {
      Initialize(definitions, transaction);
      mSaveGlobalId = saveGlobalId;
      mSaveIfcExportAs = saveExportAs;
    }

    /// <summary>
    /// Method to define properties to be added to the Extended Properties dictionary.
    /// </summary>
    /// <returns></returns>
    protected override void CreateProperties(PropertySetDefinition pset) {
      CreatePropertyDefinition(mName_GlobalId, Autodesk.Aec.PropertyData.DataType.Text, "", pset);
      CreatePropertyDefinition(mName_ExportAs, Autodesk.Aec.PropertyData.DataType.Text, "", pset);
    }

    /// <summary>
    /// Save the current property definition values on to the Extended Properties in AutoCAD.
    /// </summary>
    internal override void SetProperties(IfcObject obj, PropertySet pset, BaseFactory factory) {
      if (mSaveGlobalId) {
        SetPropertyString(pset, mName_GlobalId, obj.GlobalId);
      }

      if (mSaveIfcExportAs) {
        string exportClass = getExportAsString(obj);
        SetPropertyString(pset, mName_ExportAs, exportClass);
      }
    }

    internal static bool UpdateObject(ObjectProperties obj, PropertySet pset, ObjectLogExport log) {
      obj.GlobalId = TryGetGlobalId(pset, mName_GlobalId);
      // The source is only marked as an existing property when a non-empty global id was read back
      // from the property set.
      if (log != null && !string.IsNullOrEmpty(obj.GlobalId)) { // This might be confusing if it is updated by the IFC property test
        log.SourceIfcGlobalId = GlobalIdSource.ExistingProperty;
      }
      string exportEntity = TryGetString(pset, mName_ExportAs);
      if (log != null && !String.IsNullOrEmpty(exportEntity)) {
        exportEntity = exportEntity.Trim();
        // Only values that start with "ifc", in any case, count as a class mapping. Any other
        // value is recorded as an exception message and leaves the class map source unchanged.
        if (exportEntity.ToLower().StartsWith("ifc")) {
          log.ExportAs = exportEntity;
          log.SourceClassMap = ClassMapSource.Property;
        } else {
          log.ExceptionMessage = "Unrecognied IfcExportAs " + exportEntity;
        }
      }

      return true;
    }

    /// <summary>
    /// Builds "IfcClass.PredefinedType", or just the class name when no usable type is found. For
    /// example an IfcBeam with type USERDEFINED and ObjectType "Girder" gives "IfcBeam.Girder", and
    /// one with NOTDEFINED gives "IfcBeam".
    /// </summary>
    private string getExportAsString(IfcObject obj) {
      string predefined = obj.GetPredefinedType(true); // Auto option will return class or type
      // With USERDEFINED the real type name is held in ObjectType, or failing that in the
      // ElementType of the relating type. The comparison ignores case.
      if (string.Compare(predefined, "USERDEFINED", true) == 0) {
        predefined = obj.ObjectType;
        if (string.IsNullOrEmpty(predefined)) {
          var elementType = obj.RelatingType() as IfcElementType;
          if (elementType == null)
            predefined = "";
          else
            predefined = elementType.ElementType;
        }
      } else if (string.Compare(predefined, "NOTDEFINED", true) == 0)
        predefined = "";
      return obj.StepClassName + (string.IsNullOrEmpty(predefined) ? "" : "." + predefined);
    }
  }
}
namespace Civil3D_IFC.Common {
  using System.Linq;
  using Autodesk.Aec.PropertyData.DatabaseServices;
  using Autodesk.AutoCAD.DatabaseServices;
  using Civil3D_IFC.Common.Log;
  using Civil3D_IFC.Exporter;
  using GeometryGym.Ifc;
  using System.Collections.Generic;
  using System;

  /// <summary>
  /// Class with Extended Properties for IfcObjects.
  /// Child of <see cref="ExtendedPropertiesIFC" />
  ///
  /// </summary>
  internal class ExtendedPropertiesIfcAlignmentHorizontal : ExtendedPropertiesIFC {
    #region Constant strings for property names
    internal const string mName_PropertySetAlignmentHorizontal = "IfcAlignmentHorizontal Properties";
    internal const string mName_AlignmentHorizontalGlobalId = "IFC::AlignmentHorizontalGlobalId";
    internal const string mName_AlignmentHorizontalName = "IFC::AlignmentHorizontalName";
    #endregion

    /// <summary>
    /// Construtor for Extended Properties for IfcObjects.
    /// </summary>
    /// <param name="definitions">The dictionary under the NOD where the property set definitions should be added.</param>
    internal ExtendedPropertiesIfcAlignmentHorizontal(Database database,
      DictionaryPropertySetDefinitions definitions, Transaction transaction)
      : base(mName_PropertySetAlignmentHorizontal, mName_PropertySetAlignmentHorizontal, database) {
      Initialize(definitions, transaction);

    }

    /// <summary>
    /// Method to define properties to be added to the Extended Properties dictionary.
    /// </summary>
    /// <returns></returns>
    protected override void CreateProperties(PropertySetDefinition pset) {
      CreatePropertyDefinition(mName_AlignmentHorizontalGlobalId, Autodesk.Aec.PropertyData.DataType.Text, "", pset);
      CreatePropertyDefinition(mName_AlignmentHorizontalName, Autodesk.Aec.PropertyData.DataType.Text, "", pset);
    }

    /// <summary>
    /// Save the current property definition values on to the Extended Properties in AutoCAD.
    /// </summary>
    internal override void SetProperties(IfcObject obj, PropertySet pset, BaseFactory factory) {
      SetPropertyString(pset, mName_AlignmentHorizontalGlobalId, obj.GlobalId);
      SetPropertyString(pset, mName_AlignmentHorizontalName, obj.Name);
    }

    internal static bool UpdateObject(ObjectProperties obj, PropertySet pset) {
      obj.HorizontalAlignmentGlobalId = TryGetGlobalId(pset, mName_AlignmentHorizontalGlobalId);
      return true;
    }
  }
}
namespace Civil3D_IFC.Common {
  using System.Linq;
  using Autodesk.Aec.PropertyData.DatabaseServices;
  using Autodesk.AutoCAD.DatabaseServices;
  using Civil3D_IFC.Common.Log;
  using Civil3D_IFC.Exporter;
  using GeometryGym.Ifc;
  using System.Collections.Generic;
  using System;

  /// <summary>
  /// Class with Extended Properties for IfcProduct Linear placement.
  /// Child of <see cref="ExtendedPropertiesIFC" />
  ///
  /// </summary>
  internal class ExtendedPropertiesIfcProductLinearPlacement : ExtendedPropertiesIFC {
    #region Constant strings for property names
    internal const string mName_PropertySet = "IfcProduct Linear Positioning";
    const string mName_PostioningGlobalIds = "IFC::PositioningElement GlobalIds"; 
    private List<string> mPostioningElementGlobalIds; // null: derived from the IFC relationships
    #endregion

    /// <summary>
    /// Construtor for Extended Properties for IfcObjects.
    /// </summary>
    /// <param name="definitions">The dictionary under the NOD where the property set definitions should be added.</param>
    internal ExtendedPropertiesIfcProductLinearPlacement(Database database,
      DictionaryPropertySetDefinitions definitions, Transaction transaction)
      : base(mName_PropertySet, "IfcProduct Linear Placement", database) {
      Initialize(definitions, transaction);

    }
    internal ExtendedPropertiesIfcProductLinearPlacement(Database database,
      DictionaryPropertySetDefinitions definitions, Transaction transaction,
      List<string> positioningElementGlobalIds)
      : this(database, definitions, transaction) {
      if (positioningElementGlobalIds!=null)
        mPostioningElementGlobalIds = new List<string>(positioningElementGlobalIds);
    }

    /// <summary>
    /// Method to define properties to be added to the Extended Properties dictionary.
    /// </summary>
    /// <returns></returns>
    protected override void CreateProperties(PropertySetDefinition pset) {
      CreatePropertyDefinition(mName_PostioningGlobalIds, Autodesk.Aec.PropertyData.DataType.Text, "", pset);
    }

    internal static bool UpdateObject(ObjectProperties obj, PropertySet pset) {
      // The ids are appended to the existing collection on obj, which is not cleared first.
      foreach (string value in TryGetGlobalIds(pset, mName_PostioningGlobalIds)) 
        obj.LinearPositioningElementGlobalIds.Add(value);
      return true;
    }

    /// <summary>
    /// Save the current property definition values on to the Extended Properties in AutoCAD.
    /// </summary>
    internal override void SetProperties(IfcObject obj, PropertySet pset, BaseFactory factory) {
      // Global ids passed to the constructor, even an empty list, take precedence, and the IFC
      // relationships are not inspected at all in that case.
      if (mPostioningElementGlobalIds != null) {
        SetPropertyDelimitedStrings(pset, mName_PostioningGlobalIds, mPostioningElementGlobalIds);
      } else {
        var globalIds = new List<string>();
        var addedGlobalIds = new HashSet<string>();

        if (obj is IfcProduct product) { 
          // product is expected to be either a predefined type label or a layout.
          // its direct postioning element nesting should always be alignment or alignmentVertical
          IfcProduct placementElement = DeterminePlacementElement(product);
          if (placementElement != null) {
            globalIds.Add(placementElement.GlobalId);
            addedGlobalIds.Add(placementElement.GlobalId);
            if (placementElement is IfcAlignmentVertical && placementElement.Nests != null) {
              IfcAlignment alignment = placementElement.Nests.RelatingObject as IfcAlignment;
              // Climbs the Decomposes chain to the outermost IfcAlignment. It stops at the first
              // parent that is not an alignment.
              while (alignment.Decomposes != null) {
                var nextAlignment = alignment.Decomposes.RelatingObject as IfcAlignment;
                if (nextAlignment == null)
                  break;
                alignment = nextAlignment;
              }
              // The top-level alignment above the vertical is marked as seen but not stored. This
              // stops it being added again when the PositionedRelativeTo loop below reaches the
              // same alignment.
              addedGlobalIds.Add(alignment.GlobalId); // ensures no duplication of the horizontal
            }
          }

          // product postioningelements is expected to be horizontal alignement or a referent, perhaps both
          foreach (IfcPositioningElement positioningElement in product.PositionedRelativeTo.Select(x => x.RelatingPositioningElement)) {
            IfcAlignment alignment = positioningElement as IfcAlignment;
            if (alignment==null)
              if (positioningElement is IfcReferent referent) {
                // A referent is resolved to its alignment through nesting first, then through the
                // first alignment it is positioned relative to.
                alignment = referent.Nests?.RelatingObject as IfcAlignment;
                alignment ??= referent.PositionedRelativeTo.Select(x => x.RelatingPositioningElement).OfType<IfcAlignment>().FirstOrDefault();               
              }
            if (alignment!=null) {
              while (alignment.Decomposes != null) {
                var nextAlignment = alignment.Decomposes.RelatingObject as IfcAlignment;
                if (nextAlignment == null)
                  break;
                alignment = nextAlignment;
              }
              // HashSet.Add returns false for ids that are already present, so each top-level
              // alignment is stored only once, in the order it is first met.
              if (addedGlobalIds.Add(alignment.GlobalId))
                globalIds.Add(alignment.GlobalId); // linear placement usage for centerline may result in duplicates
            }
          }
        }
        // If no element is found, the property keeps its empty default rather than being written
        // with an empty list.
        if (globalIds.Count > 0)
          SetPropertyDelimitedStrings(pset, mName_PostioningGlobalIds, globalIds);
      }
    }

    /// <summary>
    /// heuristic to select a singular linear placement location that is most unremarkable for a product 
    /// expected to be either a predefined type label or a layout.
    /// </summary>
    /// <param name="product"></param>
    /// <returns></returns>
    private IfcProduct DeterminePlacementElement(IfcProduct product) {
      // product is expected to be either a predefined type label or a layout.
      // its direct postioning element nesting should always be alignment or alignmentVertical

      if (product.ObjectPlacement is IfcLinearPlacement linearPlacement) {
        IfcPointByDistanceExpression point = linearPlacement.RelativePlacement.Location;
        if (point != null) {
          var curve = point.BasisCurve;
          if (curve != null) {
            List<IfcProduct> products = curve.Represents.SelectMany(x => x.OfProductRepresentation).SelectMany(x => x.ShapeOfProduct).ToList();
            IfcGradientCurve gradientCurve = curve as IfcGradientCurve;
            // A segmented reference curve counts as vertical-aware when its base curve is a
            // gradient curve.
            if (gradientCurve == null && curve is IfcSegmentedReferenceCurve segmentedRefCurve)
              gradientCurve = segmentedRefCurve.BaseCurve as IfcGradientCurve;
            // A gradient curve carries vertical geometry, so the vertical alignment that
            // represents it is preferred over the horizontal one.
            if (gradientCurve != null) {
              IfcAlignmentVertical verticalAlignment = products.OfType<IfcAlignmentVertical>().FirstOrDefault();
              if (verticalAlignment != null)
                return verticalAlignment;
            }
            IfcAlignment alignment = products.OfType<IfcAlignment>().FirstOrDefault();
            if (alignment == null) {
              // When the curve represents a linear element rather than an alignment, the alignment
              // it is nested in is used instead.
              var linearElement = products.OfType<IfcLinearElement>().FirstOrDefault();
              if (linearElement!=null && linearElement.Nests != null)
                alignment = linearElement.Nests.RelatingObject as IfcAlignment;
            }
            // we have no vertical to favour, now reduce
            if (alignment!=null) {
              while (alignment.Decomposes != null) {
                var nextAlignment = alignment.Decomposes.RelatingObject as IfcAlignment;
                if (nextAlignment == null)
                  break;
                alignment = nextAlignment;
              }
            }
            // This can be null when no alignment could be derived from the curve's represented
            // products.
            return alignment;
          }
        }
      }

      return null;
    }

    /// <summary>
    /// This is true for either a linear object placement or at least one PositionedRelativeTo
    /// relationship. A null product gives false.
    /// </summary>
    internal static bool HasLinearPositioning(IfcProduct product) {
      if ((product !=null) &&(product.ObjectPlacement as IfcLinearPlacement!=null || product.PositionedRelativeTo.Count>0))
        return true;
      return false;
    }
  }
}
namespace Civil3D_IFC.Common {
  using System.Linq;
  using Autodesk.Aec.PropertyData.DatabaseServices;
  using Autodesk.AutoCAD.DatabaseServices;
  using Civil3D_IFC.Common.Log;
  using Civil3D_IFC.Exporter;
  using GeometryGym.Ifc;
  using System;
  using System.Collections.Generic;

  /// <summary>
  /// Class with Extended Properties for IfcObjects.
  /// Child of <see cref="ExtendedPropertiesIFC" />
  ///
  /// </summary>
  internal class ExtendedPropertiesIfcObjectSpatial : ExtendedPropertiesIFC {
    #region Constant strings for property names
    const string mName_CorridorName = "IFC::CorridorName";
    const string mName_BaselineName = "IFC::BaselineName";
    const string mName_BaselineRegionName = "IFC::BaselineRegionName";
    #endregion

    /// <summary>
    /// Construtor for Extended Properties for IfcObjects.
    /// </summary>
    /// <param name="definitions">The dictionary under the NOD where the property set definitions should be added.</param>
    internal ExtendedPropertiesIfcObjectSpatial(Database database,
      DictionaryPropertySetDefinitions definitions, Transaction transaction)
      : base("IfcObject Hiearchy", "Spatial Hierarchy", database) {
      Initialize(definitions, transaction);
    }

    /// <summary>
    /// Method to define properties to be added to the Extended Properties dictionary.
    /// </summary>
    /// <returns></returns>
    protected override void CreateProperties(PropertySetDefinition pset) {
      CreatePropertyDefinition(mName_CorridorName, Autodesk.Aec.PropertyData.DataType.Text, "", pset);
      CreatePropertyDefinition(mName_BaselineName, Autodesk.Aec.PropertyData.DataType.Text, "", pset);
      CreatePropertyDefinition(mName_BaselineRegionName, Autodesk.Aec.PropertyData.DataType.Text, "", pset);
    }

    /// <summary>
    /// Save the current property definition values on to the Extended Properties in AutoCAD.
    /// </summary>
    internal override void SetProperties(IfcObject obj, PropertySet pset, BaseFactory factory) {
      IfcObject corridor = null, baseline = null, baselineRegion = null;
      DetectHierarchy(obj, ref corridor, ref baseline, ref baselineRegion);
      // Names that are empty are skipped, so those properties keep their empty defaults.
      if (corridor != null && !string.IsNullOrEmpty(corridor.Name))
        SetPropertyString(pset, mName_CorridorName, corridor.Name);
      if (baseline != null && !string.IsNullOrEmpty(baseline.Name))
        SetPropertyString(pset, mName_BaselineName, baseline.Name);
      if (baselineRegion != null && !string.IsNullOrEmpty(baselineRegion.Name))
        SetPropertyString(pset, mName_BaselineRegionName, baselineRegion.Name);
    }

    /// <summary>
    /// Ancestors are visited first, through spatial containment and then through decomposition or
    /// nesting, and obj is classified last. When several ancestors share the same ObjectType, the
    /// one nearest to obj wins.
    /// </summary>
    private void DetectHierarchy(IfcObject obj, ref IfcObject corridor, ref IfcObject baseline, ref IfcObject baselineRegion) {
      if (obj == null)
        return;
      {
        var element = obj as IfcElement;
        if (element != null) {
          var cont = element.ContainedInStructure;
          if (cont != null)
            DetectHierarchy(cont.RelatingStructure, ref corridor, ref baseline, ref baselineRegion);
        }
      }
      {
        // Nesting is only followed when there is no Decomposes relationship.
        var rel = obj.Decomposes;
        if (rel != null)
          DetectHierarchy(rel.RelatingObject as IfcObject, ref corridor, ref baseline, ref baselineRegion);
        else {
          var relNests = obj.Nests;
          if (relNests != null)
            DetectHierarchy(relNests.RelatingObject as IfcObject, ref corridor, ref baseline, ref baselineRegion);
        }
      }
      // Matching is on ObjectType, not the IFC class, and ignores case.
      if (string.Compare(obj.ObjectType, "Corridor", true) == 0) {
        corridor = obj;
      } else if (string.Compare(obj.ObjectType, "Baseline", true) == 0) {
        baseline = obj;
      } else if (string.Compare(obj.ObjectType, "BaselineRegion", true) == 0) {
        baselineRegion = obj;
      }
    }
  }
}
namespace Civil3D_IFC.Common {
  using System.Linq;
  using Autodesk.Aec.PropertyData.DatabaseServices;
  using Autodesk.AutoCAD.DatabaseServices;
  using Civil3D_IFC.Common.Log;
  using GeometryGym.Ifc;
  using System;
  using System.Collections.Generic;

  /// <summary>
  /// Class with Extended Properties for IfcPropertySets.
  /// Child of <see cref="ExtendedPropertiesIFC" />
  ///
  /// </summary>
  internal class ExtendedPropertiesIfcPropertySet : ExtendedPropertiesIFC {
    IfcPropertySet mPropertySet;
    private PropertySetTemplateCivilWrapper mCivilTemplate;

    /// <summary>
    /// Construtor for Extended Properties for IFCProperySets.
    /// </summary>
    /// <param name="template">template utils wrapper instance of civil 3d standardised psettemplate</param>
    /// <param name="definitions">The dictionary under the NOD where the property set definitions should be added.</param>
    internal ExtendedPropertiesIfcPropertySet(IfcPropertySet propertySet, PropertySetTemplateCivilWrapper template, Database database,
      DictionaryPropertySetDefinitions definitions, Transaction transaction)
      : base(propertySet.Name, propertySet.Description, database) {
      mPropertySet = propertySet;
      mCivilTemplate = template;
      Initialize(definitions, transaction);

    }

    /// <summary>
    /// Method to define properties to be added to the Extended Properties dictionary.
    /// </summary>
    /// <returns></returns>
    protected override void CreateProperties(PropertySetDefinition pset) {
      // The definition types come from the template. Values written later in SetProperties have to
      // match these types.
      foreach (PropertySingleValueWrapper template in mCivilTemplate.mPropertySingleValues.Values) {
        object defaultValue = null;
        if (template.mPropertyType == Autodesk.Aec.PropertyData.DataType.Text) {
          defaultValue = "";
        } else if(template.mPropertyType == Autodesk.Aec.PropertyData.DataType.Real) {
          defaultValue = 0.0;
        } else if (template.mPropertyType == Autodesk.Aec.PropertyData.DataType.Integer) {
          defaultValue = 0;
        } else if (template.mPropertyType == Autodesk.Aec.PropertyData.DataType.TrueFalse) {
          defaultValue = false;
        }
        CreatePropertyDefinition(template.mName, template.mPropertyType, defaultValue, pset);
      }
    }

    /// <summary>
    /// Save the current property definition values on to the Extended Properties in AutoCAD.
    /// </summary>
    internal override void SetProperties(IfcObject obj, PropertySet pset, BaseFactory factory) {
      foreach(IfcPropertySingleValue ifcProperty in mPropertySet.HasProperties.Values.OfType<IfcPropertySingleValue>()) {
        var value = ifcProperty.NominalValue;
        if (value != null) {
          if (value is IfcBoolean) {
            SetPropertyBoolean(pset, ifcProperty.Name, ((IfcBoolean)value).Boolean);
          } else if(value is IfcInteger) {
            SetPropertyInteger(pset, ifcProperty.Name, (int)((IfcInteger)value).Magnitude);
          } else {
            Type valueType = value.ValueType;
            // Value types are identified by their CLR type name, compared without regard to case.
            // "String" and "Double" are what IFC text and real values resolve to.
            if(string.Compare(valueType.Name, "string", true) == 0){
              string text = value.ValueString;
              // Empty text is logged as unhandled and not written.
              if (string.IsNullOrEmpty(text)) {
                factory.LogUnhandledProperty(ifcProperty.Name);
                continue;
              }
              SetPropertyString(pset, ifcProperty.Name, text);
            }else if(string.Compare(valueType.Name, "double", true) == 0) {
              double doubleValue = 0.0d;
              // The double is read back from ValueString, and any value that will not parse is
              // logged instead of being written.
              if (!double.TryParse(value.ValueString, out doubleValue)) {
                factory.LogUnhandledProperty(ifcProperty.Name);
                continue;
              }
              SetPropertyDouble(pset, ifcProperty.Name, doubleValue);
            }else{
              // Any other value type is stored as text. A failure while writing it is logged as
              // unhandled and does not abort the remaining properties.
              try {
                SetPropertyString(pset, ifcProperty.Name, value.ValueString);
              } catch  {
                factory.LogUnhandledProperty(ifcProperty.Name);
              }
            }
          }
        }
      }     
    }
  }
}
namespace Civil3D_IFC.Common {
  using GeometryGym.Ifc;
  using System;
  using System.Collections.Generic;
  using Autodesk.Aec.PropertyData.DatabaseServices;

  /// <summary>
  /// Wrapper class for the IFC PropertySingleValue entity.
  /// </summary>
  internal class PropertySingleValueWrapper {
    internal string mName = "";
    internal Autodesk.Aec.PropertyData.DataType mPropertyType = Autodesk.Aec.PropertyData.DataType.Text;
    internal PropertySingleValueWrapper(IfcPropertySingleValue propertySingleValue) {
      mName = propertySingleValue.Name;
      IfcValue value = propertySingleValue.NominalValue; 
      // Every case that is not boolean, integer or real maps to Text. Date and date-time values
      // are stored as text as well.
      if (value is IfcLabel || value is IfcIdentifier || value is IfcText) {
        mPropertyType = Autodesk.Aec.PropertyData.DataType.Text;
      } else if (value is IfcBoolean) {
        mPropertyType = Autodesk.Aec.PropertyData.DataType.TrueFalse;
      } else if (value is IfcInteger) {
        mPropertyType = Autodesk.Aec.PropertyData.DataType.Integer;
      } else if (value is IfcDate || value is IfcDateTime) {
        mPropertyType = Autodesk.Aec.PropertyData.DataType.Text;
      } else {
        // The value is dereferenced here, so a property without a nominal value cannot reach this
        // branch safely.
        Type valueType = value.ValueType;
        if (string.Compare(valueType.Name, "string", true) == 0) {
          mPropertyType = Autodesk.Aec.PropertyData.DataType.Text;
        } else if(string.Compare(valueType.Name, "double", true) == 0) {
          mPropertyType = Autodesk.Aec.PropertyData.DataType.Real;
        } else {
          mPropertyType = Autodesk.Aec.PropertyData.DataType.Text;
        }
      }
    }
  }

  /// <summary>
  /// Wrapper class for a property set template.
  /// </summary>
  internal class PropertySetTemplateCivilWrapper {
    internal Dictionary<string, PropertySingleValueWrapper> mPropertySingleValues = new Dictionary<string, PropertySingleValueWrapper>();
    internal string mName = "";
    internal PropertySetTemplateCivilWrapper(string name) {
      mName = name;
    }
  }
}
