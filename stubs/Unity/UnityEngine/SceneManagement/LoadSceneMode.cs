// Stand-in for UnityEngine.SceneManagement.LoadSceneMode: single or additive scene loading.
namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }
}
