namespace NorvaLor.Contracts
{
    /// <summary>A clip's audio codec; its names are Lists.AudioCodecs.</summary>
    public enum AudioCodec { Aac }
}
