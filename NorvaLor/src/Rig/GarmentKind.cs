namespace NorvaLor.Rig
{
    /// <summary>
    /// How a garment chain moves. Bell is value 0, the kind an unknown text reads as; Pole is the
    /// lab's name for a Lift chain, which moves by its offset alone.
    /// </summary>
    public enum GarmentKind
    {
        Bell,
        Lift,
        Panel,
        Hang,
        Hood,
        Pole = Lift,
    }
}
