// Stand-in for UnityEngine.Rendering.VolumeParameter: a volume setting with an override flag, kept.
namespace UnityEngine.Rendering
{
    public class VolumeParameter<T>
    {
        public T value;
        public bool overrideState;

        public VolumeParameter(T value = default, bool overrideState = false)
        {
            this.value = value;
            this.overrideState = overrideState;
        }

        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }
    }
}
