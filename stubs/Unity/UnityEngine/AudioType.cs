// Stand-in for UnityEngine.AudioType: audio file types.
namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, MPEG = 13, OGGVORBIS = 14, WAV = 20 }
}
