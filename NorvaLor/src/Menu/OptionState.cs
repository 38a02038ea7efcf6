namespace NorvaLor.Menu
{
    /// <summary>One gear option as the list shows it, sent to the view by number.</summary>
    public enum OptionState { NotYet, Worn, Trying, Owned }
}
