// Stand-in for UnityEngine.SceneManagement.SceneManager: the active scene (the first scene, built in code),
// scenes created at run time, and moving root objects between them.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        static readonly List<string> names = new List<string> { null, "Main", "DontDestroyOnLoad" };
        static Scene active = new Scene { m_Handle = 1 };
        internal static Scene dontDestroyOnLoadScene => new Scene { m_Handle = 2 };

        internal static string NameOf(int handle) => handle > 0 && handle < names.Count ? names[handle] : null;

        public static Scene GetActiveScene() => active;

        public static event Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;
        // The first scene, built by the start, counts as loaded once it is built.
        internal static void RaiseLoaded() => sceneLoaded?.Invoke(active, LoadSceneMode.Single);

        public static Scene CreateScene(string sceneName) => CreateScene(sceneName, new CreateSceneParameters());
        public static Scene CreateScene(string sceneName, CreateSceneParameters parameters)
        {
            if (names.Contains(sceneName)) throw new ArgumentException("A scene named '" + sceneName + "' already exists.");
            names.Add(sceneName);
            var scene = new Scene { m_Handle = names.Count - 1 };
            if ((parameters.localPhysicsMode & LocalPhysicsMode.Physics3D) != 0) localPhysics.Add(scene.m_Handle);
            return scene;
        }

        // Scenes created with physics of their own (the physics stand-in keeps them apart).
        internal static readonly HashSet<int> localPhysics = new HashSet<int>();

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go.transform.parent != null) throw new ArgumentException("Gameobject is not a root in a scene");
            go.m_Scene = scene;
        }
    }
}
