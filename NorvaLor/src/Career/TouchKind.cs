namespace NorvaLor.Career
{
    /// <summary>What a touch was: a slide on a rail or ledge, a bonk or a take-off. Rail is the
    /// name some readers give a slide.</summary>
    public enum TouchKind { Slide, Bonk, Takeoff, Rail = Slide }
}
