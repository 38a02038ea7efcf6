namespace NorvaLor.Rig
{
    /// <summary>
    /// Which foot leads. Regular is value 0, so a default rig rides regular.
    /// </summary>
    public enum Stance
    {
        Regular,
        Goofy,
    }
}
