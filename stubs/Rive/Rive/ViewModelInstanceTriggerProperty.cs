// Stand-in for Rive.ViewModelInstanceTriggerProperty: a trigger of a view-model instance (fired triggers are counted).
namespace Rive
{
    public sealed class ViewModelInstanceTriggerProperty
    {
        public int TriggerCount { get; private set; }
        public event System.Action OnTriggered;
        public void Trigger() { TriggerCount++; OnTriggered?.Invoke(); }
    }
}
