using UnityEngine;

namespace NorvaLor.Feedback
{
    /// <summary>
    /// Pure CPU track-mesh model: a fixed-capacity ring of cross-sections that the board writes into and
    /// trims from. All coordinates are world space.
    ///
    /// Ring layout: <see cref="slots"/> = capacity + 1 cross-sections, two verts each. Capacity boundaries
    /// collapse to zero-area degenerate triangles (all six indices on one vertex), never a seam.
    /// <see cref="WriteSlot"/> is the only thing that makes slots connect.
    ///
    /// Hot-path code: no LINQ, no per-frame allocation; everything preallocated in the constructor.
    /// </summary>
    public sealed class SnowTrackModel
    {
        // ---------------------------------------------------------------- sample & interpolation

        /// <summary>Everything a cross-section stores about the board's situation at one sample point.</summary>
        private struct Sample
        {
            public Vector3 p;
            public Vector3 n;
            public Vector3 tan;
            public float width;
            public float depth;
            public float dark;
            public float slide;
            /// <summary>Signed edge lean, clamped to -1..1 when the lips are built.</summary>
            public float carve;
            /// <summary>Board/snow contact weight, 0..1.</summary>
            public float contact;
        }

        private readonly SnowFeedbackTuning t;
        private readonly int slots;    // ring size, capacity + 1

        /// <summary>The ring the mesh is built from: <see cref="Slots"/> cross-sections, two verts each.</summary>
        public readonly SnowTrackVertex[] Vertices;
        public readonly ushort[] Indices;

        /// <summary>What slot k was last written for.</summary>
        public readonly TrackKind[] Kinds;

        /// <summary>The sample width slot k was last written with.</summary>
        public readonly float[] Widths;

        private bool chainOpen;
        private bool tipValid;     // the running tip at head holds a written cross-section
        private int head;          // the next slot to write (the running tip while tipValid)

        private Sample lastCommitted;   // last sample handed to the ring
        private Sample lastFed;         // last sample fed through the thinning filter — the advance endpoint

        // thinning buffer: position-only pending samples, not yet committed
        private int pendingCount;
        private TrackKind chainKind;    // the kind the running chain is written with
        private readonly Sample[] pending = new Sample[48];
        private const int PendingCap = 48;

        // previous-frame track-frame state (for the teleport guard)
        private Vector3 prevPos;
        private bool havePrev;
        /// <summary>Butter state: the carve point is not moving forward relative to the snow. The ring stands
        /// still — the pending tip is narrowed and darkened once, and nothing else is written until riding
        /// resumes.</summary>
        private bool holding;

        // previous-frame contact point and weight, for the transfer jump
        private Vector3 prevContact;
        private float prevContactW;

        // per-block bounds: "pub" is what GetBounds reads; "cur" accumulates the block currently being written
        private const int BlockShift = 6;          // log2(BlockSize)
        private const int BlockSize = 64;          // slots per block (the tail block is short when slots isn't a multiple)
        private readonly Vector3[] pubMin, pubMax, curMin, curMax;
        private readonly bool[] blockUsed;

        // dirty range: contiguous ring slots changed since the last TakeDirty — kept as a (start, count) pair
        private int dirtyStart, dirtyCount;

        // ---------------------------------------------------------------- properties

        /// <summary>Ring capacity in cross-sections: maxSegments + 1.</summary>
        public int Slots => slots;
        /// <summary>Deepest chain (centreline segments) the ring holds before the oldest falls off.</summary>
        public int MaxSegments => slots - 1;
        /// <summary>Vertex count to allocate: two per cross-section (<see cref="Vertices"/>).</summary>
        public int VertexCount => slots * 2;
        /// <summary>Index count to allocate: six per cross-section; empty slots hold six copies of the
        /// slot's own first vertex index instead of a live quad.</summary>
        public int IndexCount => slots * 6;

        /// <summary>True when something changed since the last TakeDirty.</summary>
        public bool HasDirty => dirtyCount > 0;

        /// <summary>The most recently written slot: the running tip when it is valid, otherwise the slot
        /// behind head.</summary>
        public int LastSlot => !tipValid ? (head != 0 ? head - 1 : slots - 1) : head;

        /// <summary>How many cross-sections have been written since construction.</summary>
        public int PointsWritten { get; private set; }

        /// <summary>True while a chain is running.</summary>
        public bool ChainOpen => chainOpen;

        /// <summary>True when slot k currently holds a live quad, i.e. its index triple is not the six-copies
        /// sentinel a cleared slot gets.</summary>
        public bool SegmentDrawn(int k)
        {
            // A live quad's first two indices are 2·(k−1) and 2·k, which always differ. The
            // sentinel repeats one index six times, so one comparison tells them apart.
            return Indices[6 * k] != Indices[6 * k + 1];
        }

        /// <summary>How many slots currently hold live quads. Mirrors <see cref="SegmentDrawn"/>; for tests
        /// and checks, not per-frame code.</summary>
        public int CountSegments()
        {
            int n = 0;
            for (int k = 0; k < slots; k++)
                if (SegmentDrawn(k))
                    n++;
            return n;
        }

        /// <summary>Contiguous dirty slot range whose vertex and index data changed. Clears the set.
        /// start == count == 0 when no range exists.</summary>
        public bool TakeDirty(out int start, out int count)
        {
            start = dirtyStart;
            count = dirtyCount;
            dirtyStart = 0;
            dirtyCount = 0;
            return count > 0;
        }

        /// <summary>World-space AABB of everything drawn; valid even with no points (zero size).</summary>
        public void GetBounds(out Vector3 min, out Vector3 max)
        {
            min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            bool any = false;
            for (int b = 0; b < blockUsed.Length; b++)
            {
                if (!blockUsed[b]) continue;
                any = true;
                min = Vector3.Min(min, pubMin[b]);
                max = Vector3.Max(max, pubMax[b]);
            }
            // With nothing drawn the bounds are a zero box at the origin, with no pad.
            if (!any) { min = max = Vector3.zero; return; }

            // A 5 cm pad around the tracked vertex bounds.
            Vector3 pad = Vector3.one * 0.05f;
            min -= pad;
            max += pad;
        }

        // ---------------------------------------------------------------- construction & clear

        /// <summary>Builds the ring from tuning: <c>slots = clamp(trackMaxSegments, 16, 4096) + 1</c>,
        /// with every slot preallocated and cleared (zero quads) before any Step.</summary>
        public SnowTrackModel(SnowFeedbackTuning tuning)
        {
            // A null tuning falls back to defaults.
            t = tuning ?? new SnowFeedbackTuning();
            // The 4096 cap keeps the largest vertex index, 2·4096 + 1 = 8193, inside the ushort
            // index buffer. trackMaxSegments 256 gives 257 slots.
            slots = Mathf.Clamp(t.trackMaxSegments, 16, 4096) + 1;
            Vertices = new SnowTrackVertex[slots * 2];
            Indices = new ushort[slots * 6];
            Kinds = new TrackKind[slots];
            Widths = new float[slots];
            // Round-up division by 64: 257 slots give 5 blocks, and the last one holds only slot
            // 256.
            int blockCount = (slots + BlockSize - 1) >> BlockShift;
            pubMin = new Vector3[blockCount];
            pubMax = new Vector3[blockCount];
            curMin = new Vector3[blockCount];
            curMax = new Vector3[blockCount];
            blockUsed = new bool[blockCount];
            Clear();
        }

        /// <summary>Empties the ring: every slot becomes a zero-area quad, bounds and head reset. Also the
        /// hard-reset handler — one rule (every slot degenerate), no stale one-sided slot state survives.</summary>
        public void Clear()
        {
            for (int k = 0; k < slots; k++)
                SetEmpty(k);
            System.Array.Clear(blockUsed, 0, blockUsed.Length);
            head = 0;
            chainOpen = tipValid = false;
            pendingCount = 0;
            havePrev = false;
            holding = false;
            prevContactW = 0f;
            dirtyStart = 0;
            // Marking every slot dirty makes the next TakeDirty upload the whole cleared ring.
            dirtyCount = slots;
        }

        // ---------------------------------------------------------------- the per-frame step

        /// <summary>Advance the model by one rig-synced physics step.</summary>
        public void Step(in RideFeedbackInput inp)
        {
            RideFeedbackEvents ev = inp.events;

            // Reset always wins: clear, and skip every other event this frame.
            if ((ev & RideFeedbackEvents.Reset) != 0)
            {
                Clear();
                ev = RideFeedbackEvents.None;
            }

            SnowFrame fr = SnowFrame.From(in inp, t.useGapAnchor != 0, t.gapSpreadMax);

            // Eligibility by contact: only Air is airborne. Riding or buttering on snow, not hovering,
            // counts as riding here.
            bool airborne = inp.signals.contactState == RideContactState.Air;
            // Hovering above the snow is not riding, even in a riding state.
            bool ride = (inp.state == RideState.Riding || inp.state == RideState.Buttering)
                        && !airborne && !fr.Hovering(t.hoverGap, t.gapSpreadMax);
            // A bailed board still on the snow is not a riding sample but keeps drawing a drag line.
            bool drag = inp.state == RideState.Bailed && !airborne;

            // Teleport guard: a per-frame displacement that no speed justifies breaks the chain.
            if (havePrev)
            {
                float dx = (fr.ground - prevPos).magnitude;
                // The allowed distance grows with speed: teleportDistance 1, speed 10 and dt 0.02
                // give 1 + 2·(0.2 + 0.1) = 1.6 m before the chain breaks.
                if (dx > t.teleportDistance + 2f * (fr.speed * inp.dt + 0.1f))
                    BreakChain();
            }

            // A bail breaks the chain before anything else is written.
            if ((ev & RideFeedbackEvents.Bailed) != 0)
                BreakChain();

            // Landing stamp before continuity, regardless of eligibility.
            if ((ev & RideFeedbackEvents.Landed) != 0)
                StampLanding(inp, fr);
            // Push scuff, only while riding.
            if (ride && (ev & RideFeedbackEvents.Pushed) != 0)
                StampScuff(inp, fr);

            if (!ride && !drag)
                BreakChain();
            else if (fr.speed >= t.trackMinSpeed)
            {
                // Drag wins over Path.
                chainKind = drag ? TrackKind.Drag : TrackKind.Path;
                Sample s = MakeSample(in inp, in fr, drag);
                if (!chainOpen)
                    Begin(in s);
                else if (!drag && (s.contact > 0f || holding || lastFed.contact > 0f))
                    ButterAdvance(in inp, in fr, in s);    // in-snow advance: transfer-aware
                else
                    Advance(in s);                          // plain continuous advance
            }

            // Updated every frame, riding or not, so the teleport check always compares
            // consecutive frames.
            prevPos = fr.ground;
            havePrev = true;
            float curW = ContactWeight(in inp);
            // Outside riding the stored weight is zero, so a transfer jump needs two consecutive
            // riding frames, each with weight at least 0.5.
            prevContactW = ride ? curW : 0f;
            prevContact = inp.contactPoint;
        }

        private float ContactWeight(in RideFeedbackInput inp) => t.butterTrack != 0 && inp.contactWeight > 0f
            ? Mathf.Clamp01(inp.contactWeight) : 0f;

        private static Vector3 BoardAxis(in RideFeedbackInput inp, in SnowFrame fr)
        {
            Vector3 b = inp.contactAlong - Vector3.Dot(inp.contactAlong, fr.n) * fr.n;
            float m = b.magnitude;
            return m > 1e-4f ? b / m : fr.f;
        }

        /// <summary>In-snow advance. A weighted contact point that jumps along the board axis by more than
        /// the transfer threshold stamps a transfer patch and re-anchors the chain at the new carve point.
        /// No forward progress since the last fed sample → the carve point is holding (butter / grind): the
        /// pending tip is narrowed and darkened once and nothing else is written. When riding resumes the
        /// chord bridges.</summary>
        private void ButterAdvance(in RideFeedbackInput inp, in SnowFrame fr, in Sample cur)
        {
            if (ContactWeight(in inp) >= 0.5f && prevContactW >= 0.5f && t.butterTransferJump > 0f)
            {
                Vector3 along = BoardAxis(in inp, in fr);   // the board's axis in the contact plane
                Vector3 delta = inp.contactPoint - prevContact;
                // Subtracting the expected travel leaves only the contact point's shift relative
                // to the board, so fast straight riding alone never trips the jump test.
                Vector3 aheadOnly = delta - fr.t * (fr.speed * Mathf.Max(0f, inp.dt)); // remove the frame's travel
                if (Mathf.Abs(Vector3.Dot(aheadOnly, along)) > t.butterTransferJump)
                {
                    Vector3 a = lastFed.p, b = cur.p;
                    Vector3 z = b - a;
                    float m = z.magnitude;
                    Vector3 dir = m > 1e-3f ? z / m : along;
                    Stamp(0.5f * (a + b), dir, fr.n, m + t.butterPatchLength, t.boardWidth, cur.depth, cur.dark, TrackKind.Transfer);
                    holding = false;
                    chainKind = TrackKind.Path;   // the new chain is riding again
                    // Stamp has already broken the chain and moved head past the patch, so Begin
                    // starts a fresh unconnected chain after it.
                    Begin(in cur);                // re-anchor the footprint at the new carve point
                    return;
                }
            }
            // Zero or backward progress along the sample's tangent counts as holding. The test
            // runs every held frame, but the tip is eased only on the first one.
            if (Vector3.Dot(cur.p - lastFed.p, cur.tan) <= 0f)
            {
                if (!holding && tipValid && pendingCount > 0)
                {
                    Sample hold = pending[pendingCount - 1]; // the running tip, eased to rest
                    hold.width *= 0.35f; hold.dark *= 0.45f; hold.depth *= 0.5f;
                    // Rewrites the tip slot at head in place. head, pendingCount and lastFed stay
                    // put, so the resumed Advance bridges from the pre-hold sample.
                    WriteSlot(head, in hold, true, chainKind);
                }
                holding = true;
                return;                // HOLD: no further writes
            }
            holding = false;
            Advance(in cur);           // riding resumed: bridge the full chord
        }

        /// <summary>The current eligible sample: position, width, depth, darkness, slide and edge lean from
        /// the frame, load, edge angle, slip, brake and contact weight.</summary>
        private Sample MakeSample(in RideFeedbackInput inp, in SnowFrame fr, bool dragging)
        {
            Sample s = new Sample();
            s.p = fr.ground;
            s.n = fr.n;
            s.tan = fr.t;

            // Load is clamped at 0 so a negative load never darkens; edge magnitude kept.
            float load = Mathf.Max(0f, inp.signals.loadFactor);
            float edgeDeg = Mathf.Abs(inp.signals.edgeAngle);
            // Slip is the angle of travel off the frame's forward axis: 0° riding straight, 90°
            // fully sideways.
            float slip = Mathf.Atan2(Mathf.Abs(fr.vr), Mathf.Abs(fr.vf)) * Mathf.Rad2Deg;

            float L = Mathf.Clamp01(load / t.loadFull);
            float E = Mathf.Clamp01(edgeDeg / t.edgeMaxDeg);
            float S = Mathf.Clamp01(slip / t.slipNormDeg);

            if (dragging)
            {
                // Bail drag: fixed width, darkness, depth and slide.
                s.width = t.bailWidth;
                s.dark = 0.8f;
                s.depth = t.depthMax;
                s.slide = 0.6f;
                return s;
            }

            float hover = ContactWeight(in inp);
            // Eased board-width line: full board width when flat, narrowing to the line width by edgeLine,
            // widening toward lineWidthMax at deep lean.
            float ease = Smooth(t.edgeFlatDeg, t.edgeLineDeg, edgeDeg);
            float lineW = Mathf.Lerp(t.lineWidth, t.lineWidthMax, Mathf.Clamp01((edgeDeg - t.edgeLineDeg) / Mathf.Max(1f, t.edgeMaxDeg - t.edgeLineDeg)));
            float carveW = Mathf.Lerp(t.boardWidth, lineW, ease);
            // Slip width: board length and width weighted by the velocity direction fractions.
            float fwdFrac = fr.speed > 0.1f ? Mathf.Abs(fr.vr) / fr.speed : 0f;
            float rightFrac = fr.speed > 0.1f ? Mathf.Abs(fr.vf) / fr.speed : 1f;
            float boardW = t.boardLength * fwdFrac + t.boardWidth * rightFrac;
            float slipGate = Smooth(t.slipDeadDeg, t.slipFullDeg, slip);
            float w = Mathf.Lerp(carveW, boardW, slipGate);
            float brakeAmt = Mathf.Clamp01(inp.brake);
            if (brakeAmt > 0.05f)
            {
                // Braking keeps at least the brake's own width floor.
                w = Mathf.Max(w, Mathf.Lerp(t.boardWidth, t.brakeMinWidth, brakeAmt));
            }

            s.width = Mathf.Min(w * t.trackWidthScale, t.trackMaxWidth);
            s.dark = Mathf.Clamp01(t.darkBase + t.darkLoad * L + t.darkEdge * E + t.darkSlip * S + t.lineDarkBoost * ease * (1f - slipGate));

            // Depth deliberately omits any landing boost; the landing stamp carries that.
            s.depth = Mathf.Lerp(t.depthMin, t.depthMax, Mathf.Clamp01(0.5f * L + 0.3f * E + 0.2f * S));
            s.slide = Mathf.Max(slipGate, brakeAmt > 0.05f ? brakeAmt : 0f);   // slip OR brake
            // Per-edge trench lean: the side from the across axis relative to the frame's right, the sign from
            // the edge angle, faded out by slip.
            float rightSign = Vector3.Dot(Vector3.Cross(s.n, s.tan), fr.r) >= 0f ? 1f : -1f;
            float edgeSign = inp.signals.edgeAngle >= 0f ? 1f : -1f;
            // The magnitude is ease·(1 − slipGate), so a sliding board leaves symmetric lips.
            s.carve = -edgeSign * rightSign * ease * (1f - slipGate);

            // In-contact ease: blend the sample toward the contact point and the butter patch shape by the
            // contact weight.
            if (hover > 0f)
            {
                float by = Mathf.Abs(Vector3.Dot(BoardAxis(in inp, in fr), fr.t)); // cos between board axis and travel
                float byS = Mathf.Sqrt(Mathf.Max(0f, 1f - by * by));
                // by is the |cos| of the board-to-travel angle and byS its sine, so slipFacing
                // runs from 0° when aligned to 90° when across.
                float slipFacing = Mathf.Atan2(byS, by) * Mathf.Rad2Deg;
                // Patch width: length when the board is across the travel, width when aligned with it.
                float spanW = t.butterPatchLength * byS + t.butterPatchWidth * by;
                float slipE = Smooth(t.slipDeadDeg, t.slipFullDeg, slipFacing);
                Vector3 rowEnd = inp.contactPoint;
                s.p = Vector3.Lerp(fr.ground, rowEnd, hover);
                s.width = Mathf.Lerp(s.width, Mathf.Min(spanW * t.trackWidthScale, t.trackMaxWidth), hover);
                // The nested Lerp moves depth toward depthMax by butterDepthLean·hover overall.
                s.depth = Mathf.Lerp(s.depth, Mathf.Lerp(s.depth, t.depthMax, Mathf.Clamp01(t.butterDepthLean)), hover);
                s.dark = Mathf.Lerp(s.dark, Mathf.Clamp01(s.dark + t.butterDarkAdd + t.darkSlip * Mathf.Clamp01(slipFacing / t.slipNormDeg)), hover);
                s.slide = Mathf.Lerp(s.slide, Mathf.Max(slipE, brakeAmt > 0.05f ? brakeAmt : 0f), hover);
                s.carve = Mathf.Lerp(s.carve, 0f, hover);
                s.contact = hover;
            }

            return s;
        }

        /// <summary>Classic smoothstep between a and b: 0 at or below a, 1 at or above b, C1 shoulders.</summary>
        private static float Smooth(float a, float b, float x)
        {
            float u = Mathf.Clamp01((x - a) / Mathf.Max(0.0001f, b - a));
            return u * u * (3f - 2f * u);
        }

        // ---------------------------------------------------------------- chain plumbing

        /// <summary>First slot of a new chain: write it unconnected, advance, reset the thinning tracking.</summary>
        private void Begin(in Sample s)
        {
            // The first slot is unconnected, so it never joins the previous chain.
            WriteSlot(head, in s, false, chainKind);
            head = Next(head);
            PointsWritten++;
            lastCommitted = s;
            lastFed = s;
            pendingCount = 0;
            chainOpen = true;
            tipValid = false;
        }

        /// <summary>End the running chain, dropping any pending thinning data: advance past the running tip
        /// ONLY if that tip is a valid filled slot.</summary>
        private void BreakChain()
        {
            holding = false;
            if (!chainOpen)
                return;
            // Only a written tip is kept by stepping past it. Otherwise head already points at a
            // free slot, and advancing would waste that empty slot.
            if (tipValid)
            {
                head = Next(head);
                PointsWritten++;
            }
            tipValid = false;
            chainOpen = false;
            pendingCount = 0;
        }

        /// <summary>Continuous advance from the last fed sample <c>a</c> to the new sample <c>b</c>: a
        /// spacing-scaled number of Hermite-interpolated subsegments (tangents scaled by the chord, normals
        /// linearly interpolated and renormalised), each fed through the thinning filter.</summary>
        private void Advance(in Sample b)
        {
            Sample a = lastFed;
            float chord = (b.p - a.p).magnitude;
            if (chord < 0.0001f)
                return;

            // Four subdivisions per spacing, capped at 64. A 1 m chord with trackSpacing 0.2 gives
            // ceil(1 / 0.05) = 20 intervals; the 2.5 mm floor keeps a tiny spacing from blowing up
            // the count.
            int intervals = Mathf.Clamp(
                Mathf.CeilToInt(chord / Mathf.Max(0.0025f, 0.25f * t.trackSpacing)), 1, BlockSize);

            // Scaling the unit tangents by the chord keeps the Hermite handles proportional to the
            // span between the two samples.
            Vector3 ta = a.tan * chord;       // chord is at least 0.1 mm here
            Vector3 tb = b.tan * chord;

            for (int i = 1; i <= intervals; i++)
            {
                float u = (float)i / intervals;
                Sample s;
                if (i == intervals)
                {
                    s = b;                    // exact endpoint, no interpolation error accumulates
                }
                else
                {
                    // Hermite position (cubic over the unit interval; u² / u³ powers reused).
                    float u2 = u * u, u3 = u2 * u;
                    Vector3 pos = (2f * u3 - 3f * u2 + 1f) * a.p + (u3 - 2f * u2 + u) * ta
                                + (-2f * u3 + 3f * u2) * b.p + (u3 - u2) * tb;
                    // Tangent is the derivative direction (6u²−6u)p0 + (3u²−4u+1)T0 + … — not the position blend.
                    Vector3 derivative = (6f * u2 - 6f * u) * a.p + (3f * u2 - 4f * u + 1f) * ta
                                       + (-6f * u2 + 6f * u) * b.p + (3f * u2 - 2f * u) * tb;
                    float dn = derivative.magnitude;
                    s.p = pos;
                    // A vanishing derivative falls back to the endpoint tangent rather than
                    // dividing by near zero.
                    s.tan = dn > 1e-6f ? derivative / dn : b.tan;

                    Vector3 nz = Vector3.Lerp(a.n, b.n, u);
                    float nzm = nz.magnitude;
                    s.n = nzm > 1e-6f ? nz / nzm : b.n;

                    s.width = Mathf.Lerp(a.width, b.width, u);
                    s.depth = Mathf.Lerp(a.depth, b.depth, u);
                    s.dark = Mathf.Lerp(a.dark, b.dark, u);
                    s.slide = Mathf.Lerp(a.slide, b.slide, u);
                    s.carve = Mathf.Lerp(a.carve, b.carve, u);
                    s.contact = Mathf.Lerp(a.contact, b.contact, u);
                }
                Feed(in s);
            }

            // Keep the running tip at head in step with the newest pending sample.
            if (pendingCount > 0)
                WriteSlot(head, in pending[pendingCount - 1], true, chainKind);
            // tipValid tells BreakChain whether head holds a real tip to step past. With nothing
            // pending, head already points past the last commit.
            tipValid = pendingCount > 0;
        }

        /// <summary>Feed one interpolated sample through the thinning filter: position-only spacing and
        /// chord-error checks against the last committed sample, with a pending buffer bounded by
        /// <see cref="PendingCap"/>.</summary>
        private void Feed(in Sample s)
        {
            lastFed = s;

            if (pendingCount > 0)
            {
                Vector3 anchor = lastCommitted.p;

                // Eager chord flush: the new sample alone spans more than the spacing.
                bool flush = (s.p - anchor).magnitude > t.trackSpacing;

                if (!flush)
                {
                    // Every pending sample's position-only deviation from segment lastCommitted→s
                    // must stay inside the chord tolerance band.
                    Vector3 d = s.p - anchor;
                    float len2 = Mathf.Max(1e-8f, d.sqrMagnitude);
                    float tol2 = t.trackChordTol * t.trackChordTol;
                    for (int i = 0; i < pendingCount; i++)
                    {
                        Vector3 pv = pending[i].p - anchor;
                        float u = Mathf.Clamp01(Vector3.Dot(pv, d) / len2);
                        if ((pv - d * u).sqrMagnitude > tol2)
                        {
                            flush = true;
                            break;
                        }
                    }
                }

                if (flush)
                {
                    // The flush commits the last pending sample, not s, so the committed point is
                    // one that stayed within tolerance. s then starts the new pending run below.
                    Commit(pending[pendingCount - 1]);
                    pendingCount = 0;
                }
            }

            // A full buffer commits s directly, so a long straight run still leaves a
            // cross-section at least every 48 fed samples.
            if (pendingCount >= PendingCap)
            {
                Commit(s);                    // back-pressure: bounded pending
                pendingCount = 0;
                return;
            }
            pending[pendingCount++] = s;
        }

        /// <summary>Write one connected cross-section at head and advance head by one slot.</summary>
        private void Commit(in Sample s)
        {
            WriteSlot(head, in s, true, chainKind);
            head = Next(head);
            PointsWritten++;
            lastCommitted = s;
        }

        // ---------------------------------------------------------------- stamps (discrete events)

        /// <summary>Landing stamp: a closed stamp at the touchdown point along the board's forward axis,
        /// with depth and darkness scaled by the landing speed.</summary>
        private void StampLanding(in RideFeedbackInput inp, in SnowFrame fr)
        {
            float speed = inp.landingSpeed;
            if (speed < t.stampMinSpeed)
                return;   // hop floor — landings need real speed

            float depth = Mathf.Clamp(t.stampDepthPerSpeed * speed, t.depthMin, t.depthMax * 1.5f);
            float dark = Mathf.Clamp01(t.stampDarkBase + t.stampDarkPerSpeed * speed);
            Stamp(fr.ground, fr.f, fr.n, t.boardLength, t.boardWidth * t.stampWidthScale, depth, dark, TrackKind.Landing);
        }

        /// <summary>Push scuff: a short closed stamp offset sideways and backwards from the board.</summary>
        private void StampScuff(in RideFeedbackInput inp, in SnowFrame fr)
        {
            Vector3 centre = fr.ground + fr.r * t.pushSide + fr.back * t.pushBack;
            Stamp(centre, fr.f, fr.n, t.scuffLength, t.scuffWidth, t.depthMin * 1.5f, t.scuffDark, TrackKind.Scuff);
        }

        /// <summary>A closed chain along `dir` from centre − dir·length/2 to centre + dir·length/2: BreakChain
        /// first, then an unconnected first slot and connected following slots. With a taper, the tips are
        /// narrowed and lightened.</summary>
        private void Stamp(Vector3 centre, Vector3 dir, Vector3 n, float length, float width, float depth, float dark, TrackKind kind)
        {
            // Stamps are separate chains, so the running chain is ended first and the stamp never
            // connects to it.
            BreakChain();
            Sample a = new Sample();
            a.n = n;
            a.tan = dir;
            a.width = width;
            a.depth = depth;
            a.dark = dark;
            Sample b = a;
            a.p = centre - dir * (0.5f * length);
            b.p = centre + dir * (0.5f * length);
            // Taper is capped at 0.45 so the two inner points, each taper·length from an end,
            // never cross. Length 1.6 and taper 0.2 place them 0.32 m from each end.
            float taper = Mathf.Clamp(t.stampTaper, 0f, 0.45f);
            if (taper <= 0f)
            {
                // Without taper the stamp is one quad: an unconnected start slot followed by a
                // connected end slot.
                WriteSlot(head, in a, false, kind);
                head = Next(head);
                WriteSlot(head, in b, true, kind);
                head = Next(head);
                PointsWritten += 2;
                return;
            }
            // Down to 35%/45% width/dark at both tips, full over the middle: three segments, four slots.
            Sample skinny = a, skinnyEnd = b;
            Sample tipA = a, tipB = a;
            skinny.width = skinnyEnd.width = 0.35f * width;
            skinny.dark = skinnyEnd.dark = 0.45f * dark;
            tipA.p = a.p + dir * (taper * length);
            tipB.p = b.p - dir * (taper * length);
            WriteSlot(head, in skinny, false, kind);
            head = Next(head);
            WriteSlot(head, in tipA, true, kind);
            head = Next(head);
            WriteSlot(head, in tipB, true, kind);
            head = Next(head);
            WriteSlot(head, in skinnyEnd, true, kind);
            head = Next(head);
            PointsWritten += 4;
        }

        // ---------------------------------------------------------------- ring helpers

        /// <summary>Ring successor: forward neighbour mod <see cref="slots"/>.</summary>
        private int Next(int k) => k + 1 < slots ? k + 1 : 0;

        /// <summary>Write one cross-section: a left/right vert pair through the slot, vert colours carrying
        /// darkness, and either a connected quad toward the older neighbour or a zero-area sentinel quad.</summary>
        private void WriteSlot(int k, in Sample s, bool connected, TrackKind kind)
        {
            Vector3 across = Vector3.Cross(s.n, s.tan);
            float am = across.magnitude;
            if (am < 1e-6f)
                across = Vector3.Cross(s.n, Vector3.forward); // degenerate tangent: any horizontal across
            else
                across /= am;

            // Path slots keep a minimum trench width that fades out with contact weight.
            float halfW = 0.5f * (kind == TrackKind.Path ? Mathf.Max(s.width, t.trenchMinWidth * (1f - s.contact)) : s.width);
            Vector3 p = s.p + s.n * t.trackLift;
            Lips(halfW, s.depth, s.carve, out float wL, out float wR, out float hL, out float hR);
            // The vertices sit beyond the trench by 1.5 times the wider lip, so the quad also
            // covers the raised lips. A half width of 0.15 with 6.5 cm lips gives 0.2475 m.
            float offsetVal = halfW + 1.5f * Mathf.Max(wL, wR);
            Vector3 l = p - across * offsetVal;
            Vector3 r = p + across * offsetVal;

            // Darkness 0..1 maps to 0..255 with rounding, e.g. 0.5 becomes 128.
            byte darkByte = (byte)Mathf.RoundToInt(Mathf.Clamp01(s.dark) * 255f);
            // RGB are the tuned tint; A carries the darkness.
            Color32 color = new Color32((byte)t.tintR, (byte)t.tintG, (byte)t.tintB, darkByte);
            Vector4 tangent = new Vector4(s.tan.x, s.tan.y, s.tan.z, 1f);

            // Trench + lips payloads: x = signed offset (negative on the left), y = half width, z = depth,
            // w = this slot's slide amount.
            float speed = Mathf.Clamp01(s.slide);
            // Each vertex carries its own signed offset: −offsetVal on the left, +offsetVal on the
            // right.
            Vector4 trench = new Vector4(-offsetVal, halfW, s.depth, speed);
            Vector4 lips = new Vector4(wL, wR, hL, hR);

            int v = 2 * k;
            Vertices[v] = new SnowTrackVertex
            {
                position = l,
                normal = s.n,
                tangent = tangent,
                color = color,
                uv = new Vector2(0f, s.dark),
                trench = trench,
                lips = lips,
            };
            Vertices[v + 1] = new SnowTrackVertex
            {
                position = r,
                normal = s.n,
                tangent = tangent,
                color = color,
                uv = new Vector2(1f, s.dark),
                trench = new Vector4(offsetVal, halfW, s.depth, speed),
                lips = lips,
            };
            // What this slot was drawn for, and with what width.
            Kinds[k] = kind;
            Widths[k] = s.width;

            int o = 6 * k;
            if (connected)
            {
                int km = k == 0 ? slots - 1 : k - 1;  // older neighbour in the ring
                ushort tl = (ushort)(2 * km);
                ushort tr = (ushort)(2 * km + 1);
                ushort rl = (ushort)(2 * k);
                ushort rr = (ushort)(2 * k + 1);
                Indices[o]     = tl;
                Indices[o + 1] = rl;
                Indices[o + 2] = tr;
                Indices[o + 3] = tr;
                Indices[o + 4] = rl;
                Indices[o + 5] = rr;
            }
            else
            {
                // No connected quad — all six indices sit on one vertex, exactly like the empty-slot sentinel.
                SetEmpty(k);
            }

            // Clearing the successor cuts the quad that joined it to this slot's old contents.
            // Without this, once the ring wraps, the oldest remaining cross-section would be
            // stitched to the newest tip across the whole trail.
            SetEmpty(Next(k));                        // successor stays zero-area: a later append keeps the boundary clean

            Touch(k);
            Touch(Next(k));

            // Grow bounds by both of this slot's outer verts.
            GrowBounds(k, l, r);
        }

        // ---------------------------------------------------------------- trench shape — placeholder quadratics

        /// <summary>Edge-trench lip widths and heights from a slot's half width, depth and carve. The lip width
        /// is <c>0.02 + 0.3·half</c> clamped to 2–8 cm, the height <c>0.3·depth + 2 mm</c>; a positive carve
        /// raises and widens the right lip and trims the left, a negative carve the reverse. Carve is clamped
        /// to -1..1.</summary>
        public static void Lips(float half, float depth, float carve, out float wL, out float wR, out float hL, out float hR)
        {
            // Half 0.15, depth 0.05 and carve 1 give s 0.065, h 0.017, wR 0.1625, wL 0.039, hR
            // 0.051 and hL 0.0085.
            float s = Mathf.Clamp(0.02f + 0.3f * half, 0.02f, 0.08f);   // ~2 cm floor, 8 cm cap
            float h = 0.3f * depth + 0.002f;
            float c = Mathf.Clamp(carve, -1f, 1f);
            float pC = Mathf.Max(c, 0f), pN = Mathf.Max(-c, 0f);
            wR = s * (1f + 1.5f * pC - 0.4f * pN);
            wL = s * (1f + 1.5f * pN - 0.4f * pC);
            hR = h * (1f + 2f * pC - 0.5f * pN);
            hL = h * (1f + 2f * pN - 0.5f * pC);
        }

        // ---------------------------------------------------------------- ring-overlay internals

        /// <summary>Write slot k as a degenerate quad: all six indices on the slot's own first vertex.</summary>
        private void SetEmpty(int k)
        {
            ushort v = (ushort)(2 * k);
            int o = 6 * k;
            Indices[o] = Indices[o + 1] = Indices[o + 2] = Indices[o + 3] = Indices[o + 4] = Indices[o + 5] = v;
        }

        /// <summary>Extend the dirty range to include ring slot k. The set is contiguous around the ring; a
        /// touch inside it is absorbed, a touch right after its end extends it, and any other touch degenerates
        /// the set to a whole-ring upload (start 0, count slots).</summary>
        private void Touch(int k)
        {
            if (dirtyCount == 0)
            {
                dirtyStart = k;
                dirtyCount = 1;
                return;
            }
            if (dirtyCount >= slots)
                return;                          // already full

            // Ring distance from the range start. With 257 slots, start 250 and count 10 cover
            // 250..256 and 0..2; touching 3 gives offset 10 and extends the range.
            int offset = k - dirtyStart;
            if (offset < 0)
                offset += slots;
            if (offset < dirtyCount)
                return;                          // already inside
            if (offset == dirtyCount)
            {
                dirtyCount++;                    // extends the end
                return;
            }
            // A touch that is neither inside nor adjacent cannot be kept as one range, so the
            // whole ring is marked.
            dirtyStart = 0;
            dirtyCount = slots;
        }

        /// <summary>Add a slot's two-endpoint AABB into its block buffer; when the block closes, publish the
        /// block's own bounds. The tail block is short when the ring isn't block-aligned.</summary>
        private void GrowBounds(int k, Vector3 a, Vector3 b)
        {
            int block = k >> BlockShift;
            int idx = k & (BlockSize - 1);
            // A block restarts its running bounds on its first slot or its first-ever use. Until
            // it closes, the published bounds stay the union of the previous pass and this one,
            // because the block's older slots are still drawn.
            if (idx == 0 || !blockUsed[block])
            {
                curMin[block] = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                curMax[block] = new Vector3(float.MinValue, float.MinValue, float.MinValue);
                if (!blockUsed[block])
                {
                    pubMin[block] = curMin[block];
                    pubMax[block] = curMax[block];
                    blockUsed[block] = true;
                }
            }
            curMin[block] = Vector3.Min(curMin[block], Vector3.Min(a, b));
            curMax[block] = Vector3.Max(curMax[block], Vector3.Max(a, b));
            pubMin[block] = Vector3.Min(pubMin[block], curMin[block]);
            pubMax[block] = Vector3.Max(pubMax[block], curMax[block]);
            // For 257 slots, block 4 starts at 256 and its end index is min(64, 1) − 1 = 0, so it
            // publishes on every write.
            int blockEnd = Mathf.Min(BlockSize, slots - (block << BlockShift)) - 1; // short tail block when slots isn't a multiple of BlockSize
            if (idx == blockEnd)
            {
                // On the block's last slot every slot in it has been rewritten this pass, so the
                // published bounds shrink to this pass alone.
                pubMin[block] = curMin[block];
                pubMax[block] = curMax[block];
            }
        }
    }
}
