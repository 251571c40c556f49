// Stand-in for the CAD host's API: civil enums (alignments, profiles, cant, speeds) and the settings value holder Property<T>.
namespace Autodesk.Civil
{
    public enum CantPivotMethodType { CenterLine = 0, LowRail = 1, HighRail = 2 }
    public enum FeatureLinePointType { PIPoint = 0, ElevationPoint = 1 }
    public enum SpeedUnitType { KilometerPerHour = 0, MilePerHour = 1, MeterPerSecond = 2, Knot = 3 }
    // Numeric values of the defined spirals are the codes the plug-in compares against.
    public enum SpiralType
    {
        Undefined = 0, Clothoid = 256, AlbertaArchmedes = 257, Bloss = 259, CubicParabola = 260, Sinusoidal = 261,
        Biquadratic = 262, TfnswCubicParabola = 264
    }
    public enum SuperelevationAttainmentRegionType { OnTangent = 0, OnCurve = 1 }
    public enum SuperelevationCriticalStationType { Manual = 0, CanalBeginsOrEndsAttainment = 1 }
    public enum SurfaceBreaklineType { Standard = 0, Proximity = 1, WallBreakline = 2, NonDestructive = 3 }

    public class Property<T>
    {
        public Property(T value) { Value = value; }
        public T Value { get; set; }
    }
}

namespace Autodesk.Civil.DatabaseServices
{
    public enum AlignmentType { Undefined = 0, Centerline = 1, Offset = 2, CurbReturn = 3, Utility = 4, Rail = 5, Transition = 6 }
    public enum LabelType
    {
        MajorStationLabel = 0, MinorStationLabel = 1, GeometryPointLabel = 2, ProfilePointLabel = 3,
        StationLinearStyleLabel = 4, CantCriticalSuperelevationLabel = 5
    }
    public enum ProfileType { EG = 0, FG = 1, FixedLevel = 2, Grade = 3 }
    public enum VerticalCurveType { Crest = 0, Sag = 1 }
    public enum CurveParamType { Radius = 0, Length = 1 }
    public enum CurveType { Arc = 0 }
    public enum SpiralParamType { Length = 0, AValue = 1 }
    public enum SpiralCurveType { TypeIIIIncreasing = 0, TypeIIIDecreasing = 1 }
    public enum SpiralDirectionType { Left = 0, Right = 1 }
    public enum StationEquationType { Increasing = 0, Decreasing = 1 }
    [System.Flags]
    public enum StationTypes
    {
        GeometryPoint = 1, Major = 2, Minor = 4, StationEquation = 8, SuperTransition = 16, Hidden = 32,
        All = GeometryPoint | Major | Minor | StationEquation | SuperTransition | Hidden
    }
}
