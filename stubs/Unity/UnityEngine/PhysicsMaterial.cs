// Stand-in for UnityEngine.PhysicsMaterial: friction and bounce of a collider (used by the contact response).
namespace UnityEngine
{
    public class PhysicsMaterial : Object
    {
        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public float bounciness { get; set; }
        public PhysicsMaterialCombine frictionCombine { get; set; } = PhysicsMaterialCombine.Average;
        public PhysicsMaterialCombine bounceCombine { get; set; } = PhysicsMaterialCombine.Average;

        public PhysicsMaterial() { }
        public PhysicsMaterial(string name) { m_Name = name; }
    }
}
