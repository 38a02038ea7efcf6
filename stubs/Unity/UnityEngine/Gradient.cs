// Stand-in for UnityEngine.Gradient: color and alpha keys blended linearly.
namespace UnityEngine
{
    [System.Serializable]
    public class Gradient
    {
        /// <summary>
        /// The key properties and SetKeys keep the caller's arrays themselves, so editing such an
        /// array later changes this gradient, whereas Unity copies keys in and out.
        /// </summary>
        public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
        public Color Evaluate(float time)
        {
            Color c = Color.white;
            GradientColorKey[] ck = colorKeys;
            if (ck.Length > 0)
            {
                c = ck[0].color;
                if (time >= ck[ck.Length - 1].time) c = ck[ck.Length - 1].color;
                else for (int i = 0; i + 1 < ck.Length; i++)
                    if (time >= ck[i].time && time <= ck[i + 1].time) { c = Color.Lerp(ck[i].color, ck[i + 1].color, Mathf.InverseLerp(ck[i].time, ck[i + 1].time, time)); break; }
            }
            float a = 1f;
            GradientAlphaKey[] ak = alphaKeys;
            if (ak.Length > 0)
            {
                a = ak[0].alpha;
                if (time >= ak[ak.Length - 1].time) a = ak[ak.Length - 1].alpha;
                else for (int i = 0; i + 1 < ak.Length; i++)
                    if (time >= ak[i].time && time <= ak[i + 1].time) { a = Mathf.Lerp(ak[i].alpha, ak[i + 1].alpha, Mathf.InverseLerp(ak[i].time, ak[i + 1].time, time)); break; }
            }
            c.a = a;
            return c;
        }
    }
}
