// Stand-in for Rive.StateMachine: a state machine of an artboard with its bound view-model instance (advances no animation; time is counted).
namespace Rive
{
    public sealed class StateMachine
    {
        public string Name { get; }
        public uint InputCount() => 0;
        public ViewModelInstance ViewModelInstance { get; internal set; }
        public float Time { get; private set; }

        internal StateMachine(Artboard artboard, string name)
        {
            Name = name;
            ViewModelInstance = new ViewModelInstance(artboard.m_File, artboard.m_Data);
        }

        public bool Advance(float seconds) { Time += seconds; return true; }
    }
}
