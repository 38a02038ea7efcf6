// Stand-in for UnityEngine.Rendering.VolumeParameter<T>: a volume setting: its value and whether it overrides.
namespace UnityEngine.Rendering
{
    public class VolumeParameter<T>
    {
        public T value { get; set; }
        public bool overrideState { get; set; }
        public VolumeParameter() { }
        public VolumeParameter(T value, bool overrideState = false) { this.value = value; this.overrideState = overrideState; }
        public void Override(T x) { overrideState = true; value = x; }
    }
}
