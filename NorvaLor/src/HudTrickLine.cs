namespace NorvaLor
{
    /// <summary>What the trick line shows: nothing, the trick, the trick fading, or the one under way.</summary>
    public enum HudTrickLine { None, Trick, Fading, UnderWay }
}
