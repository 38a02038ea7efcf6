// Stand-in for Rive.Components.LayoutScalingMode: how a layout artboard scales.
namespace Rive.Components
{
    public enum LayoutScalingMode { ReferenceArtboardSize, ConstantPixelSize, ConstantPhysicalSize }
}
