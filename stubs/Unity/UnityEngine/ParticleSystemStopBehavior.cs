// Stand-in for UnityEngine.ParticleSystemStopBehavior: what Stop does to live particles.
namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
}
