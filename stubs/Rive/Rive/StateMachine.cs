// Stand-in for Rive.StateMachine: a state machine of an artboard (advances nothing).
namespace Rive
{
    public class StateMachine
    {
    }
}
