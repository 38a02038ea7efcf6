// Stand-in for UnityEngine.Rendering.LensFlareDataSRP: lens flare data, kept.
namespace UnityEngine.Rendering
{
    public class LensFlareDataSRP : ScriptableObject
    {
        public LensFlareDataElementSRP[] elements = new LensFlareDataElementSRP[0];
    }
}
