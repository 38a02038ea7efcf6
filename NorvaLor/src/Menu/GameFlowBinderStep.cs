using UnityEngine;

namespace NorvaLor.Menu
{
    /// <summary>
    /// LateUpdate(960): steps the GameFlow binder late in the frame.
    /// </summary>
    [DefaultExecutionOrder(960)]
    public sealed class GameFlowBinderStep : MonoBehaviour
    {
        internal GameFlow Flow;
        /// <summary>
        /// Does nothing until Flow is assigned.
        /// </summary>
        void LateUpdate() { if (Flow != null) Flow.BinderStep(); }
    }
}
