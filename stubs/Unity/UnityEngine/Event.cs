// Stand-in for UnityEngine.Event: the IMGUI event being handled (a repaint: no input reaches IMGUI here).
namespace UnityEngine
{
    public sealed class Event
    {
        public static Event current { get; set; } = new Event { type = EventType.Repaint };
        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public Vector2 mousePosition { get; set; }
        public char character { get; set; }
        public void Use() => type = EventType.Used;
    }
}
