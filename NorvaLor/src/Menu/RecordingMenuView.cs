using NorvaLor.Look;
using NorvaLor.Online;
using UnityEngine;

namespace NorvaLor.Menu
{
    /// <summary>
    /// A menu view that records everything written to its sink and, when a drawn view is
    /// given, passes it on to that view as well. With no drawn view underneath it still
    /// records, for a headless run.
    /// </summary>
    public sealed class RecordingMenuView : IMenuView
    {
        private readonly IMenuView drawn;
        public readonly HudRecordingSink Recording = new HudRecordingSink(null);
        private readonly IMenuSink sink;

        public RecordingMenuView(IMenuView drawn = null)
        {
            this.drawn = drawn;
            // With a drawn view every write goes through the tee to both the drawn sink and the
            // recording; without one only the recording receives it.
            sink = drawn == null ? (IMenuSink)Recording : new HudTeeSink(drawn.Sink, Recording);
        }

        public IMenuView Drawn => drawn;
        public IMenuSink Sink => sink;
        public void Advance(float dt) => drawn?.Advance(dt);
        public void Close() => drawn?.Close();
        /// <summary>
        /// A headless view reports zero units.
        /// </summary>
        public Vector2 Units => drawn == null ? Vector2.zero : drawn.Units;
    }
}
