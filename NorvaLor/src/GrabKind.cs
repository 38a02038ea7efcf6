namespace NorvaLor
{
    /// <summary>The grabs, by the ids RiderController keeps (0-6): Indy with the stick at rest,
    /// the others round the stick from the nose.</summary>
    public enum GrabKind { Indy, Nose, Mute, Tail, Stalefish, Melon, Method }
}
