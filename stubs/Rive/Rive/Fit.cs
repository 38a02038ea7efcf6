// Stand-in for Rive.Fit: how an artboard fits its box.
namespace Rive
{
    public enum Fit { Fill, Contain, Cover, FitWidth, FitHeight, None, ScaleDown, Layout }
}
