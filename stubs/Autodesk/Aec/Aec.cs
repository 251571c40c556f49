// Stand-in for the CAD host's API: the architectural layer's base types (built-in unit kinds, its entity, multi-view blocks, unit types).
using Autodesk.AutoCAD.DatabaseServices;
using Newtonsoft.Json;

namespace Autodesk.Aec
{
    public enum BuiltInType
    {
        Acceleration, Angle, AngularVelocity, Area, Currency, Density, Distance, Electrical, ElectricalCurrent, Energy, Force,
        ForcePerUnitLength, Illumination, LinearVelocity, Mass, Moments, Power, Pressure, PressurePerUnitLength, Temperature, Time, Volume, VolumeFlow,
    }
}

namespace Autodesk.Aec.DatabaseServices
{
    public class Entity : Autodesk.AutoCAD.DatabaseServices.Entity
    {
        public Entity() { }
    }

    public class MultiViewBlockReference : BlockReference
    {
        public MultiViewBlockReference() { }
        [JsonProperty] public ObjectId StyleId { get; set; }
    }

    /// <summary>The kind of unit a property's value is measured in.</summary>
    public class UnitType
    {
        public UnitType() { }
        public UnitType(BuiltInType type) { Type = type; }
        [JsonProperty] public BuiltInType Type { get; set; }
    }
}
