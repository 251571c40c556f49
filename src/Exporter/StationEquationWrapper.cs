/*
 * Records one station equation: the raw station where it applies, the station value ahead of it,
 * and whether stations increase after it. Every field is set by the constructor.
 */
using Autodesk.Civil.DatabaseServices;
using Civil3D_IFC.Common;
using GeometryGym.Ifc;
using System.ComponentModel.Design;
using System.Security.Policy;

namespace Civil3D_IFC.Exporter
{
    class StationEquationWrapper
    {

        internal double RawStation { get;  set; }
        internal double StationAhead { get; set; }
        internal bool IncreasingStation { get; set; } = true;


        internal StationEquationWrapper(double rawStation, double outgoingStation, bool increasingStation)
        {
            RawStation = rawStation;
            StationAhead = outgoingStation;
            IncreasingStation = increasingStation;

        }


    }

}
