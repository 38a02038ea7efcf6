namespace NorvaLor.Contracts
{
    /// <summary>Where a clip's cut stands; its names are Lists.ClipStates.</summary>
    public enum ClipState { Waiting, Cutting, Ready, Failed, NoCutter, Cancelled }
}
