namespace NorvaLor.Contracts
{
    /// <summary>Whether a track can be picked; its names are Lists.Availabilities.</summary>
    public enum TrackAvailability { Available, Reward, Disabled }
}
