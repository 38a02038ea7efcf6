// Stand-in for UnityEngine.SceneManagement.Scene: a handle to a scene of live objects (the first scene, built
// in code; scenes made with CreateScene; the DontDestroyOnLoad scene).
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine.SceneManagement
{
    public struct Scene : IEquatable<Scene>
    {
        internal int m_Handle;

        public int handle => m_Handle;
        public string name => SceneManager.NameOf(m_Handle);
        /// <summary>
        /// Any nonzero handle counts as loaded here; in Unity a valid scene can still be loading or
        /// unloaded.
        /// </summary>
        public bool isLoaded => IsValid();
        public bool IsValid() => m_Handle != 0;

        public GameObject[] GetRootGameObjects()
        {
            var roots = new List<GameObject>();
            foreach (GameObject go in World.GameObjects())
                if (!go.m_Destroyed && go.transform.parent == null && go.m_Scene.m_Handle == m_Handle) roots.Add(go);
            return roots.ToArray();
        }
        public PhysicsScene GetPhysicsScene() => new PhysicsScene { m_Handle = Physics.SceneOf(m_Handle) };

        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object other) => other is Scene s && s.m_Handle == m_Handle;
        public override int GetHashCode() => m_Handle;
    }
}
