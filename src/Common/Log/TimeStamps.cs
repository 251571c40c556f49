/*
 * STEP-formatted times for the stages of an export or import. Only Started is filled at
 * construction; the other fields stay null until set, for example from TimeStamp(), which formats
 * the current local time.
 */
using System;
using GeometryGym.Ifc;

namespace Civil3D_IFC.Common.Log
{
    public class TimeStamps
    {
        public string Started { get; set; } = IfcDateTime.FormatSTEP(DateTime.Now);
        public string StartFileWrite { get; set; }
        public string CompleteFileWrite { get; set; }
        public string CompleteExport { get; set; }
        public string CompleteTransactionCommit { get; set; }
        public string StartFileRead { get; set; }
        public string CompleteFileRead { get; set; }
        public string CompleteImport { get; set; }
        public static string TimeStamp()
        {
            return IfcDateTime.FormatSTEP(DateTime.Now);
        }
    }
}
