/*
 * Two internal enumerations: element attributes such as GlobalId and Tag, and the sources a
 * property value can come from.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace Civil3D_IFC.Common
{
    enum ElementAttribute
    {
        GlobalId,
        Name,
        Description,
        ObjectType,
        Tag
    }

    enum PropertySource
    {
        General,
        Design,
        PropertySet,
        UserDefined,
        PartData,
        DrawingProperties
    }
}
