namespace NorvaLor.Contracts
{
    /// <summary>A clip's video codec; its names are Lists.VideoCodecs.</summary>
    public enum VideoCodec { H264 }
}
