namespace NorvaLor.Menu
{
    /// <summary>What earns a piece of gear (GearUnlocks.Met and Words read it).</summary>
    public enum Unlock { None, UnderPar, Bank10000, FourFamilies, Career, Inspect }
}
