// Stand-in for Rive.Components.RiveCanvasRenderer: shows a panel's picture on a UI canvas (draws nothing).
using UnityEngine;

namespace Rive.Components
{
    public class RiveCanvasRenderer : MonoBehaviour
    {
        public PointerInputMode PointerInputMode { get; set; }
        public RivePanel RivePanel { get; set; }
    }
}
