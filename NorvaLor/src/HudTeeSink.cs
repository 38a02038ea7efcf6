using System.Collections.Generic;

namespace NorvaLor
{
    /// <summary>
    /// Forwards every HUD call to two sinks. A handle handed out here is an
    /// index into the pair of handles the two sinks resolved for the name;
    /// a sink that could not resolve the name is skipped.
    /// </summary>
    public sealed class HudTeeSink : IMenuSink, IHudSink
    {
        readonly IHudSink a, b;

        readonly List<HudHandle> ha = new List<HudHandle>();
        readonly List<HudHandle> hb = new List<HudHandle>();

        public HudTeeSink(IHudSink a, IHudSink b) { this.a = a; this.b = b; }

        public HudHandle Resolve(string name, HudKind kind)
        {
            HudHandle x = a == null ? HudHandle.Missing : a.Resolve(name, kind);
            HudHandle y = b == null ? HudHandle.Missing : b.Resolve(name, kind);
            // If neither sink resolved the name nothing is stored, so the pair lists grow only for
            // names at least one sink knows.
            if (x.IsMissing && y.IsMissing) return HudHandle.Missing;
            ha.Add(x);
            hb.Add(y);
            // The id is the pair's position in ha and hb. Both lists always grow together, so one
            // id indexes both, and ids are never reused.
            return new HudHandle(ha.Count - 1);
        }

        public void SetString(HudHandle h, string v)
        {
            // Missing handles are dropped before they could be used as an index.
            if (h.IsMissing) return;
            // A null sink always stored Missing in its list, so it is never called here.
            if (!ha[h.Id].IsMissing) a.SetString(ha[h.Id], v);
            if (!hb[h.Id].IsMissing) b.SetString(hb[h.Id], v);
        }
        public void SetNumber(HudHandle h, float v)
        {
            if (h.IsMissing) return;
            if (!ha[h.Id].IsMissing) a.SetNumber(ha[h.Id], v);
            if (!hb[h.Id].IsMissing) b.SetNumber(hb[h.Id], v);
        }
        public void SetBoolean(HudHandle h, bool v)
        {
            if (h.IsMissing) return;
            if (!ha[h.Id].IsMissing) a.SetBoolean(ha[h.Id], v);
            if (!hb[h.Id].IsMissing) b.SetBoolean(hb[h.Id], v);
        }
        public void Fire(HudHandle h)
        {
            if (h.IsMissing) return;
            if (!ha[h.Id].IsMissing) a.Fire(ha[h.Id]);
            if (!hb[h.Id].IsMissing) b.Fire(hb[h.Id]);
        }

        // Colour is forwarded only to a sink that is also a menu sink.
        public void SetColor(HudHandle h, uint v)
        {
            if (h.IsMissing) return;
            // A sink that resolved the name but is not an IMenuSink gets no colour and no error.
            if (!ha[h.Id].IsMissing && a is IMenuSink sa) sa.SetColor(ha[h.Id], v);
            if (!hb[h.Id].IsMissing && b is IMenuSink sb) sb.SetColor(hb[h.Id], v);
        }
    }
}
