using Autodesk.AutoCAD.Runtime;

namespace Civil3D_IFC.Forms
{
    /// <summary>
    /// The export's progress display: the host's progress meter (SetLimit, Start, MeterProgress, Stop).
    /// </summary>
    internal class ProgressForm : ProgressMeter
    {
    }
}
