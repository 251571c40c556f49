/*
 * Loads the ribbon's bitmaps from PNG files embedded in the assembly, each looked up by the name
 * of the property that asks for it; every property read decodes a new Bitmap, with nothing cached.
 */
using System.Drawing;

namespace Civil3D_IFC.Properties
{
    /// <summary>
    /// The ribbon's bitmaps, embedded in the assembly (blank placeholders for the missing art).
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// The resource name is the namespace prefix, the given name and ".png", so "cogo" reads
        /// "Civil3D_IFC.Properties.cogo.png".
        /// </summary>
        static Bitmap Load(string name) =>
            new Bitmap(typeof(Resources).Assembly.GetManifestResourceStream("Civil3D_IFC.Properties." + name + ".png"));

        /// <summary>
        /// nameof keeps each resource name equal to its property name, so renaming a property also
        /// changes which embedded PNG it loads.
        /// </summary>
        internal static Bitmap cogo => Load(nameof(cogo));
        internal static Bitmap cogo_light => Load(nameof(cogo_light));
        internal static Bitmap config => Load(nameof(config));
        internal static Bitmap config_light => Load(nameof(config_light));
        internal static Bitmap help => Load(nameof(help));
        internal static Bitmap help_light => Load(nameof(help_light));
        internal static Bitmap export => Load(nameof(export));
        internal static Bitmap import => Load(nameof(import));
    }
}
