/*
 * Generic holders that pair an IFC product with its import inputs and the log for that object,
 * plus closed subclasses for alignments and for general products.
 */
using Civil3D_IFC.Common.Log;

using GeometryGym.Ifc;

namespace Civil3D_IFC.Importer
{
    /// <summary>
    /// T is limited to IfcProduct types, and the fields are internal so importer code in the same
    /// assembly reads them directly.
    /// </summary>
    public class ProductWrapper<T> where T : IfcProduct
    {
        internal T mProduct;
        internal ProductInputs mImportInputs;
        internal ObjectLog mLog;

        public ProductWrapper(T product, ProductInputs inputs, ObjectLog log) 
        { 
            mProduct = product;
            mImportInputs = inputs;
            mLog = log;
        }
    }

    public class IfcAlignmentWrapper : ProductWrapper<IfcAlignment>
    {
        public IfcAlignmentWrapper(IfcAlignment alignment, ProductInputs inputs, ObjectLog log)
        : base(alignment, inputs, log)
        {
        }
    }
    
    public class IfcProductWrapper : ProductWrapper<IfcProduct>
    {
        public IfcProductWrapper(IfcProduct product, ProductInputs inputs, ObjectLog log)
        : base(product, inputs, log)
        {
        }
    }
}
