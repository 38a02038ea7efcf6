// Stand-in for Rive.Alignment: where an artboard sits in its box.
namespace Rive
{
    public enum Alignment { TopLeft, TopCenter, TopRight, CenterLeft, Center, CenterRight, BottomLeft, BottomCenter, BottomRight }
}
