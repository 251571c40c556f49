// Stand-in for the CAD host's API: namespaces the plug-in imports without using anything in them (placeholders), and alias targets.
namespace Autodesk.AutoCAD.Internal { internal static class NamespacePlaceholder { } }
namespace Autodesk.AutoCAD.Internal.DatabaseServices { internal static class NamespacePlaceholder { } }
namespace Autodesk.AutoCAD.DatabaseServices.Filters { internal static class NamespacePlaceholder { } }
namespace Autodesk.AutoCAD.Ribbon { internal static class NamespacePlaceholder { } }
namespace Autodesk.Aec.Runtime { internal static class NamespacePlaceholder { } }
namespace Autodesk.AutoCAD.Filters { internal static class NamespacePlaceholder { } }
namespace Autodesk.AutoCAD.DatabaseServices.Geometry { internal static class NamespacePlaceholder { } }
namespace Autodesk.Civil.Land.Cogo { internal static class NamespacePlaceholder { } }
namespace Autodesk.Civil.Settings.UI { internal static class NamespacePlaceholder { } }
