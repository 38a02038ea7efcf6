// Stand-in for UnityEngine.AudioDataLoadState: whether a clip's samples are loaded.
namespace UnityEngine
{
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }
}
