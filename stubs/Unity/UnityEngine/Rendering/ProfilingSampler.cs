// Stand-in for UnityEngine.Rendering.ProfilingSampler: a named profiling scope (measures nothing).
using System;

namespace UnityEngine.Rendering
{
    public class ProfilingSampler
    {
        public string name { get; }
        public ProfilingSampler(string name) { this.name = name; }
        public static ProfilingSampler Get<T>(T marker) where T : Enum => new ProfilingSampler(marker.ToString());
    }
}
