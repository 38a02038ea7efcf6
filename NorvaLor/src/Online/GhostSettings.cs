using System;

namespace NorvaLor.Online
{
    /// <summary>
    /// The ghost settings: whether ghosts are shown, their opacity and their
    /// edge.
    /// </summary>
    [Serializable]
    public sealed class GhostSettings
    {
        public bool ghost;
        /// <summary>
        /// Defaults come from GhostLook, so fresh settings match the look's own defaults.
        /// </summary>
        public float opacity = GhostLook.DefaultOpacity;
        public float edge = GhostLook.DefaultEdge;
    }
}
