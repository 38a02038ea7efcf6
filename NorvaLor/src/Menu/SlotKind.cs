/*
 * Numbers the rider's six gear slots in order, Goggles 0 through Gloves 5.
 */
namespace NorvaLor.Menu
{
    /// <summary>The rider's gear slots.</summary>
    public enum SlotKind
    {
        Goggles = 0,
        Jacket = 1,
        Board = 2,
        Headphones,
        Beanie,
        Gloves,
    }
}
