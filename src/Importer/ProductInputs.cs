/*
 * Holds import settings for each product; the copy constructor lets a caller change one setting
 * without altering the source instance.
 */
using Autodesk.Civil.DatabaseServices;
using GeometryGym.Ifc;

namespace Civil3D_IFC.Importer;

public class ProductInputs
{
    public IfcSite Site { get; set; }
    public AlignmentType TypeAlignment { get; set; } = AlignmentType.Centerline;

    public ProductInputs() { }

    public ProductInputs(ProductInputs inputs)
    {
        Site = inputs.Site;
        TypeAlignment = inputs.TypeAlignment;
    }
}
