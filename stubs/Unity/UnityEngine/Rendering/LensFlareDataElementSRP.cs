// Stand-in for UnityEngine.Rendering.LensFlareDataElementSRP: one lens flare element, kept.
using System;

namespace UnityEngine.Rendering
{
    [Serializable]
    public class LensFlareDataElementSRP
    {
        public SRPLensFlareType flareType;
        public SRPLensFlareBlendMode blendMode;
        public LensFlareDataSRP lensFlareDataSRP;
        public Texture lensFlareTexture;
        public float localIntensity = 1f, position, uniformScale = 1f, edgeOffset = 0.1f, fallOff = 1f, sdfRoundness;
        public int sideCount = 6;
        public Vector2 sizeXY = Vector2.one;
        public Color tint = Color.white;
        public bool modulateByLightColor = true, preserveAspectRatio;
    }
}
