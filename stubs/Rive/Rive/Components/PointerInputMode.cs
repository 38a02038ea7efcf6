// Stand-in for Rive.Components.PointerInputMode: whether a Rive canvas takes pointer input.
namespace Rive.Components
{
    public enum PointerInputMode { EnablePointerInput, DisablePointerInput }
}
