namespace NorvaLor
{
    /// <summary>What the street HUD's event log holds: a trick, a banked combo, a lost one.</summary>
    public enum HudEventKind { Trick, Banked, Lost }
}
