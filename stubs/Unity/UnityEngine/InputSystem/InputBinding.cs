// Stand-in for UnityEngine.InputSystem.InputBinding: a binding of an action to control paths.
namespace UnityEngine.InputSystem
{
    public struct InputBinding
    {
        public string name { get; set; }
        public string path { get; set; }
        public string processors { get; set; }
        public string action { get; set; }
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }
        public override string ToString() => path;
    }
}
