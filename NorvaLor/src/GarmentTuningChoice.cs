namespace NorvaLor
{
    /// <summary>Which cloth numbers FabricTuning started from: the measured ones or lively.json.</summary>
    public enum GarmentTuningChoice { Measured, Lively }
}
