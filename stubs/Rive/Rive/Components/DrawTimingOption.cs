// Stand-in for Rive.Components.DrawTimingOption: when a render target is drawn.
namespace Rive.Components
{
    public enum DrawTimingOption { DrawInLateUpdate, DrawImmediate }
}
