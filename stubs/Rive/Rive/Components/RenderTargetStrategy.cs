// Stand-in for Rive.Components.RenderTargetStrategy: how a panel's picture is drawn (nothing is drawn here).
using UnityEngine;

namespace Rive.Components
{
    public class RenderTargetStrategy : MonoBehaviour
    {
        public DrawTimingOption DrawTiming { get; set; }
    }
}
