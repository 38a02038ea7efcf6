namespace NorvaLor.Online.Match
{
    /// <summary>The first part of a compatibility record two sides do not share (CompatRecord.FirstDifference); CatalogueHash is the codec's bound.</summary>
    public enum CompatPart : byte
    {
        None,
        Protocol,
        Build,
        Course,
        Rules,
        RigSchema,
        Catalogue,
        CatalogueHash = Catalogue
    }
}
