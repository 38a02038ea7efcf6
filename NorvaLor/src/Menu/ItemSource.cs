namespace NorvaLor.Menu
{
    /// <summary>Where a piece of gear came from: the starter kit, made by the game (for one
    /// rider), worn from the start, or a brand's own line.</summary>
    public enum ItemSource { StarterKit, Generated, GeneratedFor, CameWith, FromBrand }
}
