// Stand-in for UnityEngine.SceneManagement.CreateSceneParameters: how CreateScene makes a scene.
namespace UnityEngine.SceneManagement
{
    public struct CreateSceneParameters
    {
        public LocalPhysicsMode localPhysicsMode;
        public CreateSceneParameters(LocalPhysicsMode physicsMode) { localPhysicsMode = physicsMode; }
    }
}
