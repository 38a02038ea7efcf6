// Stand-in for Rive.Artboard: an artboard read from a Rive file: its size and state machines.
namespace Rive
{
    public class Artboard
    {
    }
}
