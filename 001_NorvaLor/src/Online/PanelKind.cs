namespace NorvaLor.Online
{
    /// <summary>What a panel item draws.</summary>
    public enum PanelKind
    {
        Panel,
        Outline,
        Label,
        Block,
        Icon,
        Arrow,
        /// <summary>The local proofs' name for a text item.</summary>
        Text = Label,
    }
}
