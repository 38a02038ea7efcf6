// Stand-in for UnityEngine.Rendering.ReflectionProbeTimeSlicingMode: how a reflection probe spreads its rendering.
namespace UnityEngine.Rendering
{
    public enum ReflectionProbeTimeSlicingMode { AllFacesAtOnce = 0, IndividualFaces = 1, NoTimeSlicing = 2 }
}
