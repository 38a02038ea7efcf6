namespace NorvaLor.Online
{
    /// <summary>What a panel item draws.</summary>
    public enum PanelKind
    {
        Panel,
        Outline,
        Label,
        Icon,
        Arrow,
        /// <summary>The local proofs' name for a text item.</summary>
        Text = Label,
        /// <summary>A filled box: the menus' and markers' name for a panel chip.</summary>
        Block = Panel,
    }
}
