using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace NorvaLor.Tapes
{
    // What the film cuts around: one trick, read off the run's trick events.
    // family is the first word of the event's detail ("Kickflip", "Bertslide").
    public sealed class FilmMoment
    {
        public int tick;
        public int points;
        public string name = "";
        public string family = "";
        public ShotKind kind;
        public int from;
        public int landing;
        public int lockOn = -1;

        public override string ToString() =>
            $"{kind} \"{name}\" {points} ticks {from}..{landing}" + (lockOn >= 0 ? $" lock {lockOn}" : "");
    }

    // One shot: a beat span, the ride time shown on each of its frames, and the frames the
    // planner marked in it (landing, grind lock-on, hold, card).
    public sealed class FilmShot
    {
        public ShotKind kind;
        public bool cold;
        public bool replay;
        public int beatFrom, beatTo;
        public int frameFrom, frameTo;
        public FilmMoment moment;
        /// <summary>
        /// One ride time per frame; RideAt needs it non-empty and clamps frames outside the shot to
        /// its ends.
        /// </summary>
        public float[] ride = Array.Empty<float>();

        /// <summary>
        /// Marks are absolute frames; -1 means none.
        /// </summary>
        public int landFrame = -1;
        public int lockFrame = -1;
        public int holdFrom = -1, holdTo = -1;
        public int cardFrom = -1;

        public float speedMin = 1f;
        public float railSpeed = 1f;
        public string camera = "";

        public int Frames => frameTo - frameFrom;
        public float RideAt(int frame) => ride[Mathf.Clamp(frame - frameFrom, 0, ride.Length - 1)];
    }

    public static class FilmPlan
    {
        public const int MinBeats = 23;
        public const int MaxBeats = 45;
        public const int EndBeats = 4;
        public const int TitleBeats = 2;
        public const int ColdBeats = 2;
        public const int HoldFrames = 6;
        public const float LipClear = 0.12f;
        public const int HookLate = 7;

        // The run's trick events as film moments: tricks on the same tick are merged, and each
        // is traced back through the ride states to its start, landing and kind.
        // tick * tickSeconds is a ride time.
        public static List<FilmMoment> Moments(IList<TapeEvent> story, RideState[] states)
        {
            var ms = new List<FilmMoment>();
            int n = states.Length;
            foreach (var e in story)
            {
                if (e.kind != "TRICK") continue;
                // Only the moment added last is compared, so same-tick tricks merge unless another
                // trick sits between them.
                var last = ms.Count > 0 && ms[ms.Count - 1].tick == e.tick ? ms[ms.Count - 1] : null;
                string raw = (e.detail ?? "").Split(' ')[0];
                if (last != null) { last.points += e.points; last.name += " " + e.text; }
                else
                {
                    last = new FilmMoment { tick = e.tick, points = e.points, name = e.text ?? "", family = raw };
                    ms.Add(last);
                    // Without ride states the film still has the tick clock alone.
                    if (n == 0) { last.from = Math.Max(0, e.tick - 25); last.landing = e.tick; last.kind = ShotKind.Ground; continue; }
                    // Walk back at most 60 ticks over plain riding to the nearest tick where the
                    // rider was doing something else.
                    int i = Mathf.Clamp(e.tick, 0, n - 1);
                    for (int g = 0; i > 0 && states[i] == RideState.Riding && g < 60; i--, g++) ;
                    if (states[i] == RideState.Riding)
                    {
                        // a trick with nothing but plain riding under it: a ground look at
                        // the ticks before it
                        last.from = Math.Max(0, e.tick - 25); last.landing = e.tick; last.kind = ShotKind.Ground; continue;
                    }
                    // landing is that tick; from walks back to the start of the same stretch, and
                    // the landing recorded is the next tick.
                    int landing = i;
                    while (i > 0 && states[i - 1] != RideState.Riding) i--;
                    last.from = i;
                    last.landing = Math.Min(n - 1, landing + 1);
                    int air = 0; bool butter = false;
                    for (int k = last.from; k <= landing; k++)
                    {
                        if (states[k] == RideState.Grinding && last.lockOn < 0) last.lockOn = k;
                        if (states[k] == RideState.Airborne) air++;
                        if (states[k] == RideState.Buttering) butter = true;
                    }
                    // Grinding wins; 15 or more airborne ticks make an air even over a butter; a
                    // butter with less air is a ground trick.
                    last.kind = last.lockOn >= 0 ? ShotKind.Grind : air >= 15 ? ShotKind.Air : butter ? ShotKind.Ground : air > 0 ? ShotKind.Air : ShotKind.Ground;
                    if (last.kind == ShotKind.Ground && last.landing < e.tick) last.landing = e.tick;
                }
            }
            return ms;
        }

        /// <summary>
        /// 1.26 s at 30 fps is frame 38.
        /// </summary>
        private static int Frame(BeatGrid g, int beat, int fps) => Mathf.RoundToInt(g.Beat(beat) * fps);

        /// <summary>
        /// Always ends: past the recorded beats every odd index is a snare.
        /// </summary>
        private static int SnareAtOrAfter(BeatGrid g, int beat)
        {
            while (!g.IsSnare(beat)) beat++;
            return beat;
        }

        // The plan, fit under MaxBeats: the best trick's replay goes first, then the
        // connecting shots, then the lowest-scoring other tricks. note reports anything dropped.
        // approachBeats > 0 shows the first trick from further back, given those many extra
        // beats of riding.
        public static List<FilmShot> Plan(List<FilmMoment> moments, float rideSeconds, float tickSeconds, BeatGrid grid, int fps, out string note)
        {
            int hero = -1;
            // The earliest of the top scores; -1 with no moments.
            for (int i = 0; i < moments.Count; i++) if (hero < 0 || moments[i].points > moments[hero].points) hero = i;
            var keep = new List<FilmMoment>(moments);
            bool connectors = true, replay = true;
            int approach = 0;   // if the edit must lengthen, the open shows off from further back
            List<FilmShot> shots = null;
            note = "";
            for (int attempt = 0; attempt < 64; attempt++)
            {
                shots = Build(keep, hero >= 0 ? moments[hero] : null, rideSeconds, tickSeconds, grid, fps, connectors, replay, approach);
                // The end shot is last, so its beatTo is the film's length in beats.
                int beats = shots[shots.Count - 1].beatTo;
                if (beats > MaxBeats)
                {
                    if (replay) { replay = false; note += "the best trick's second angle dropped; "; continue; }
                    if (connectors) { connectors = false; note += "the connecting views dropped; "; continue; }
                    int drop = -1;
                    for (int i = 0; i < keep.Count; i++)
                        if (keep[i] != (hero >= 0 ? moments[hero] : null) && (drop < 0 || keep[i].points < keep[drop].points)) drop = i;
                    if (drop < 0) break;
                    note += "\"" + keep[drop].name + "\" left out (length); ";
                    keep.RemoveAt(drop);
                    continue;
                }
                if (beats >= MinBeats) break;
                // Film too short to hold: never by padding (truth over length), so the edit
                // opens on the trick from further back, showing that much more of the rider,
                // and failing that the short note says what short costs.
                if (approach < 16) { approach += 2; continue; }
                // approach grows 2 beats a pass up to 16 before the film is accepted short.
                note += $"short: {beats} beats (the run has too little riding); ";
                break;
            }
            return shots;
        }

        private static List<FilmShot> Build(List<FilmMoment> keep, FilmMoment best, float rideEnd, float tickS,
            BeatGrid g, int fps, bool connectors, bool replay, int approachBeats)
        {
            var shots = new List<FilmShot>();
            int beat = 0;
            float spb = g.secondsPerBeat;

            if (best != null)
            {
                // open on the best trick itself
                var cold = TrickShot(best, beat, cold: true, replay: false, g, fps, rideEnd, tickS);
                shots.Add(cold);
                beat = cold.beatTo;
            }
            // the film's title
            var title = Plain(ShotKind.Title, beat, TitleBeats, Mathf.Min(0.4f, rideEnd), g, fps, rideEnd);
            shots.Add(title);
            beat = title.beatTo;

            // The last ride time on screen; connecting shots continue from it.
            float railEnd = shots[shots.Count - 1].ride[shots[shots.Count - 1].ride.Length - 1];
            for (int k = 0; k < keep.Count; k++)
            {
                var m = keep[k];
                // Built only for its first ride sample: the real shot is rebuilt below at the beat
                // left after any inserted shot, which can move its snares.
                float lockR = TrickShot(m, beat, cold: false, replay: false, g, fps, rideEnd, tickS).ride[0];
                if (k == 0 && approachBeats > 0)
                {
                    // open on the trick from further back: the line into it
                    float from = Mathf.Max(railEnd, lockR - approachBeats * spb);
                    // The 0.001 keeps exact multiples whole: lockR 10, from 8, 0.5 s beats give 4.
                    int beats = Mathf.FloorToInt((lockR - from) / spb + 0.001f);
                    // The fill ends on the trick's first ride time; under 2 beats none is added.
                    if (beats >= 2) { var fill = Plain(ShotKind.Follow, beat, beats, lockR - beats * spb, g, fps, rideEnd); shots.Add(fill); beat = fill.beatTo; }
                }
                else if (connectors && lockR - railEnd > 2 * spb + 0.3f)
                {
                    // Only for gaps over two beats plus 0.3 s, and never before the first trick
                    // when approachBeats > 0.
                    var pass = Plain(ShotKind.Follow, beat, 2, lockR - 2 * spb, g, fps, rideEnd);
                    shots.Add(pass); beat = pass.beatTo;
                }
                var main = TrickShot(m, beat, cold: false, replay: false, g, fps, rideEnd, tickS);
                shots.Add(main); beat = main.beatTo;
                railEnd = main.ride[main.ride.Length - 1];

                if (replay && m == best)
                {
                    var again = TrickShot(m, beat, cold: false, replay: true, g, fps, rideEnd, tickS);
                    shots.Add(again); beat = again.beatTo;
                }
            }

            // Nothing landed at all: plain following shots of four beats each, spread over
            // the run, up to beat 24.
            if (keep.Count == 0)
            {
                float r = 1f;
                while (beat + 4 < 24 && r + 4 * spb < rideEnd)
                {
                    var cruise = Plain(ShotKind.Follow, beat, 4, r, g, fps, rideEnd);
                    shots.Add(cruise); beat = cruise.beatTo;
                    // At least four beats apart, or a sixth of the ride after its first second: a
                    // 31 s ride at 0.5 s beats steps 5 s.
                    r += Mathf.Max(4 * spb, (rideEnd - 1f) / 6f);
                }
                railEnd = r;
            }

            // carry to the end's start, then the end's own bars
            int downbeat = beat;
            while (!g.IsDownbeat(downbeat)) downbeat++;
            // lengthen by whole bars while the film is short of MinBeats and the ride has room
            while (downbeat + EndBeats < MinBeats && railEnd + (downbeat - beat) * spb < rideEnd - 0.5f)
                downbeat += g.beatsPerBar;
            // The end starts on a downbeat, pushed by whole bars while the film would end under
            // MinBeats and the ride has room. A gap of up to 2 beats after a trick shot extends
            // that shot; otherwise a follow fill starts early enough not to pass the ride's end.
            if (downbeat > beat)
            {
                var tail = shots[shots.Count - 1];
                if (tail.kind == ShotKind.Title || tail.kind == ShotKind.Follow || downbeat - beat > 2) { var fill = Plain(ShotKind.Follow, beat, downbeat - beat, Mathf.Max(0f, Mathf.Min(railEnd, rideEnd - (downbeat - beat) * spb)), g, fps, rideEnd); shots.Add(fill); }
                else Extend(tail, downbeat, g, fps, rideEnd);   // the pass ends on the run: one shot
                beat = downbeat;
            }
            var end = Plain(ShotKind.End, beat, EndBeats, rideEnd, g, fps, rideEnd);
            shots.Add(end);
            return shots;
        }

        // Folding one of the run's shots into its neighbour: one shot, no cut. Changes its
        // length only, never its camera. A fold that would outrun the ride is refused.
        public static bool Merge(List<FilmShot> shots, int i, BeatGrid g, int fps, float rideEnd)
        {
            if (i < 1 || i >= shots.Count) return false;
            var a = shots[i - 1]; var b = shots[i];
            // The extension plays on from a's last sample; refused if it would come within 0.3 s
            // of the ride's end.
            if (a.ride[a.ride.Length - 1] + (b.frameTo - a.frameTo) / (float)fps > rideEnd - 0.3f) return false;
            Extend(a, b.beatTo, g, fps, rideEnd);
            shots.RemoveAt(i);
            return true;
        }

        // Splits a live air shot at the first beat after its take-off has cleared the lip:
        // the part before becomes a follow shot. False when no such beat lies before the
        // landing.
        public static bool SplitAtTakeOff(List<FilmShot> shots, int i, BeatGrid g, int fps, float tickSeconds)
        {
            if (i < 0 || i >= shots.Count) return false;
            var s = shots[i];
            if (s.kind != ShotKind.Air || s.cold || s.replay || s.moment == null) return false;
            float takeoff = s.moment.from * tickSeconds + LipClear;
            int cut = -1;
            for (int f = s.frameFrom; f < s.frameTo; f++) if (s.RideAt(f) >= takeoff) { cut = f; break; }
            if (cut < 0) return false;
            // Starting a beat in keeps the follow head at least one beat long.
            int k = s.beatFrom + 1;
            while (k < s.beatTo && Frame(g, k, fps) < cut) k++;
            if (k >= s.beatTo) return false;
            int bf = Frame(g, k, fps);
            if (s.landFrame >= 0 && bf >= s.landFrame) return false;   // the take-off beat must precede the landing
            int left = bf - s.frameFrom;
            // Frames are absolute, so the tail's landing and hold marks stay valid after the
            // split.
            var head = new FilmShot { kind = ShotKind.Follow, beatFrom = s.beatFrom, beatTo = k, frameFrom = s.frameFrom, frameTo = bf, ride = new float[left] };
            Array.Copy(s.ride, head.ride, left);
            var tail = new float[s.ride.Length - left];
            Array.Copy(s.ride, left, tail, 0, tail.Length);
            s.ride = tail; s.beatFrom = k; s.frameFrom = bf;
            shots.Insert(i, head);
            return true;
        }

        // Cold air shots only: the shot opens on the ride sample the given number of frames
        // in, and the approach is pressed forward onto the same landing.
        public static bool LateHook(FilmShot s, int frames, float landR)
        {
            if (s == null || !s.cold || s.kind != ShotKind.Air || s.landFrame < 0) return false;
            int n = s.landFrame - s.frameFrom;
            // Needs more than frames + 2 approach frames and a landing inside the samples.
            if (frames <= 0 || n <= frames + 2 || n > s.ride.Length) return false;
            return Press(s, s.ride[frames], landR);
        }

        // Replay only: the replay opens with the rider clear of the lip and presses forward
        // onto the same landing.
        public static bool ReplayFromLip(FilmShot s, float clearR, float landR)
        {
            if (s == null || !s.replay || s.kind != ShotKind.Air || s.landFrame < 0) return false;
            int n = s.landFrame - s.frameFrom;
            if (n < 2 || n > s.ride.Length || s.ride[0] >= clearR || clearR >= landR) return false;
            return Press(s, clearR, landR);
        }

        // Approach scaling: map the frames before the landing onto startR..landR, keeping
        // the shot's length.
        private static bool Press(FilmShot s, float startR, float landR)
        {
            // Only frames before landFrame change: ride[0] goes to startR, landR stays, and a
            // sample s becomes landR − (landR − s) × scale. Example: ride[0] 4, landR 6, startR 5
            // give scale 0.5, and 5 becomes 5.5.
            int n = s.landFrame - s.frameFrom;
            float span = landR - s.ride[0];
            if (span <= 0.0001f) return false;
            float scale = (landR - startR) / span;
            for (int f = 0; f < n; f++) s.ride[f] = landR - (landR - s.ride[f]) * scale;
            s.speedMin *= scale;
            return true;
        }

        private static void Extend(FilmShot s, int beatTo, BeatGrid g, int fps, float rideEnd)
        {
            // The new end must not come before the old one, or the old samples do not fit the new
            // array.
            int frames = Frame(g, beatTo, fps);
            var r = new float[frames - s.frameFrom];
            Array.Copy(s.ride, r, s.ride.Length);
            float last = s.ride[s.ride.Length - 1];
            for (int f = s.ride.Length; f < r.Length; f++) r[f] = Mathf.Min(rideEnd, last + (f - s.ride.Length + 1) / (float)fps);
            s.ride = r;
            s.beatTo = beatTo;
            s.frameTo = frames;
        }

        private static FilmShot Plain(ShotKind kind, int c, int beats, float r0, BeatGrid g, int fps, float rideEnd)
        {
            // Frames come from rounded beat times, so shots meeting on a beat share that frame
            // with no gap.
            var s = new FilmShot { kind = kind, beatFrom = c, beatTo = c + beats, frameFrom = Frame(g, c, fps), frameTo = Frame(g, c + beats, fps) };
            s.ride = new float[s.Frames];
            for (int f = 0; f < s.ride.Length; f++)
                s.ride[f] = kind == ShotKind.End ? rideEnd : Mathf.Clamp(r0 + f / (float)fps, 0f, rideEnd);
            return s;
        }

        // The ride's pace across an air: 1 at the take-off, held back mid-arc, and back to 1 on
        // the landing. Long airs are held back harder.
        public static float AirSpeed(float r, float takeoff, float landing)
        {
            float span = landing - takeoff;
            if (span <= 0.05f || r <= takeoff || r >= landing) return 1f;
            // A 1 s air at its midpoint runs at 1 − 0.62 = 0.38; a 0.4 s air at 0.6.
            float k = span > 0.6f ? 0.62f : 0.4f;
            float arc = Mathf.Sin(3.14159265f * (r - takeoff) / span);
            return 1f - k * arc;
        }

        // A called trick, its landing placed on a snare. Cold shots land on the first snare;
        // live and replay shots take the snare that suits the trick's length.
        private static FilmShot TrickShot(FilmMoment m, int c, bool cold, bool replay, BeatGrid g, int fps,
            float rideEnd, float tickS)
        {
            float dt = 1f / fps, spb = g.secondsPerBeat;
            var s = new FilmShot
            {
                kind = m.kind, cold = cold, replay = replay, moment = m,
                beatFrom = c, frameFrom = Frame(g, c, fps)
            };
            float land = m.landing * tickS, leave = m.from * tickS;
            int hold = cold ? 0 : HoldFrames;
            var r = new List<float>();

            if (m.kind == ShotKind.Grind)
            {
                float lock0 = m.lockOn * tickS;
                float rideDist = Mathf.Max(0.1f, land - lock0);
                int lockBeat = SnareAtOrAfter(g, c + 1);
                int landBeat;
                // The landing snare whose rail speed sits nearest 0.8, between 0.5 and 1.35.
                float bestGap = float.MaxValue;
                int bestBeat = -1;
                for (int b = lockBeat + 1; b < lockBeat + 24; b++)
                {
                    if (!g.IsSnare(b)) continue;
                    // Ride seconds per film second on the rail; it only falls as b grows. Example:
                    // 1.2 s of rail, 0.5 s beats: a snare 2 beats on gives 1.2, 4 beats on 0.6,
                    // and 0.6 wins.
                    float gap = rideDist / (g.Beat(b) - g.Beat(lockBeat));
                    if (gap < 0.5f) break;
                    if (gap > 1.35f) continue;
                    float d0 = Mathf.Abs(gap - 0.8f);
                    if (d0 < bestGap) { bestGap = d0; bestBeat = b; }
                }
                if (bestBeat < 0) bestBeat = SnareAtOrAfter(g, lockBeat + 1);
                if (cold)
                {
                    // Cold: the approach at a steady 0.7 pace, landing on the first snare.
                    landBeat = SnareAtOrAfter(g, c + 1);
                    int landF = Frame(g, landBeat, fps);
                    // Cold grinds get no lock-on mark and clamp on their own before returning.
                    for (int f = s.frameFrom; f < landF; f++) r.Add(land - (landF - f) * dt * 0.7f);
                    s.landFrame = landF;
                    s.speedMin = 0.7f;
                    s.railSpeed = 0.7f;
                    End(s, r, land, landBeat, hold, g, fps, dt);
                    for (int f = 0; f < s.ride.Length; f++) s.ride[f] = Mathf.Clamp(s.ride[f], 0f, rideEnd);
                    return s;
                }
                landBeat = bestBeat;
                int lockFrame = Frame(g, lockBeat, fps), landFrame = Frame(g, landBeat, fps);
                float speed = rideDist / ((landFrame - lockFrame) * dt);   // rider units / second
                s.railSpeed = speed;
                s.speedMin = Mathf.Min(1f, speed);
                for (int f = s.frameFrom; f < lockFrame; f++) r.Add(lock0 - (lockFrame - f) * dt);
                for (int f = lockFrame; f < landFrame; f++) r.Add(lock0 + (f - lockFrame) * dt * speed);
                s.lockFrame = lockFrame;
                s.landFrame = landFrame;
                End(s, r, land, landBeat, hold, g, fps, dt);
            }
            else if (m.kind == ShotKind.Air)
            {
                // The air's length at the held-back pace; a live air lands on the first snare
                // that leaves room for it.
                float w = land, airS = 0f;
                // The air's film length, walked back from land at its held-back pace; capped at 30
                // s.
                while (w > leave) { w -= AirSpeed(w, leave, land) * dt; airS += dt; if (airS > 30f) break; }
                // A live air needs the air plus 0.35 s between the shot's start and the landing.
                int landBeat = c + 1;
                while (!g.IsSnare(landBeat) || (!cold && g.Beat(landBeat) - g.Beat(c) < airS + 0.35f)) landBeat++;
                int landF = Frame(g, landBeat, fps);
                // the descent, walked back from the landing at the air's pace
                var arr = new List<float>();
                float y = land;
                // Built back from the frame before the landing, then reversed into play order.
                for (int f = landF - 1; f >= s.frameFrom; f--) { y -= AirSpeed(y, leave, land) * dt; arr.Add(y); }
                arr.Reverse();
                r.AddRange(arr);
                s.speedMin = 1f - (land - leave > 0.6f ? 0.62f : 0.4f);
                s.landFrame = landF;
                End(s, r, land, landBeat, hold, g, fps, dt);
            }
            else
            {
                // Ground trick: present the whole trick, landing on the first snare that leaves
                // room for it (the first snare at all when cold).
                float presentS = Mathf.Max(land, m.tick * tickS);
                // The trick's span plus 0.4 s, kept within 0.6 s and four beats: a 1 s trick at
                // 0.5 s beats needs 1.4 s.
                float deadline2 = Mathf.Clamp(presentS - leave + 0.4f, 0.6f, 4f * spb);
                int landBeat2 = c + 1;
                while (!g.IsSnare(landBeat2) || g.Beat(landBeat2) - g.Beat(c) < deadline2 - 0.001f) landBeat2++;
                if (cold) landBeat2 = SnareAtOrAfter(g, c + 1);
                int landF = Frame(g, landBeat2, fps);
                for (int f = s.frameFrom; f < landF; f++) r.Add(presentS - (landF - f) * dt);
                s.landFrame = landF;
                End(s, r, presentS, landBeat2, hold, g, fps, dt);
            }
            // Walked-back samples can fall below 0 near the ride's start.
            for (int f = 0; f < s.ride.Length; f++) s.ride[f] = Mathf.Clamp(s.ride[f], 0f, rideEnd);
            return s;
        }

        private static void End(FilmShot s, List<float> r, float keyR, int keyBeat, int hold, BeatGrid g, int fps, float dt)
        {
            int key = Frame(g, keyBeat, fps), next = keyBeat + 1, after = Frame(g, next, fps);
            // keyR holds for hold frames, then runs on at ride pace: 6 frames at 30 fps hold it
            // 0.2 s.
            if (hold > 0) { s.holdFrom = key; s.holdTo = key + hold; }
            s.cardFrom = s.cold ? -1 : key;
            for (int f = key; f < after; f++)
            {
                int i = f - key - hold;
                r.Add(i < 0 ? keyR : keyR + (i + 1) * dt);
            }
            s.beatTo = next;
            s.frameTo = after;
            s.ride = r.ToArray();
        }

        // The film's shot list as a text table: every shot's beat span and the planner's
        // landings / lock-ons, measured from the nearest snare.
        public static string CutList(List<FilmShot> shots, BeatGrid g, int fps)
        {
            var sb = new StringBuilder();
            sb.AppendLine("cut frame  time_s  beat  from_beat_ms  kind     camera              ride_s          speed  key (from the nearest snare)");
            for (int i = 0; i < shots.Count; i++)
            {
                var s = shots[i];
                float t = s.frameFrom / (float)fps;
                string key = "";
                if (s.lockFrame >= 0) key += "lock-on " + Ms(g.NearestSnareDistance(s.lockFrame / (float)fps)) + " ms; ";
                if (s.landFrame >= 0) key += (s.kind == ShotKind.Ground ? "trick " : "landing ") + Ms(g.NearestSnareDistance(s.landFrame / (float)fps)) + " ms";
                if (s.moment != null) key += $" \"{s.moment.name}\" +{s.moment.points}";
                // "*" marks a cold shot, "+" a replay; speed is railSpeed for grinds, speedMin
                // otherwise.
                sb.AppendLine(FormattableString.Invariant($"{i + 1,3} {s.frameFrom,5}  {t,6:0.000}  {s.beatFrom,4}  {Ms(g.NearestBeatDistance(t)),12}  {s.kind + (s.cold ? "*" : s.replay ? "+" : ""),-8} {s.camera,-19} {s.ride[0],6:0.00}-{s.ride[s.ride.Length - 1],-6:0.00}  {(s.kind == ShotKind.Grind ? s.railSpeed : s.speedMin),5:0.00}  {key}"));
            }
            var e = shots[shots.Count - 1];
            sb.AppendLine(FormattableString.Invariant($"end {e.frameTo,5}  {e.frameTo / (float)fps,6:0.000}  {e.beatTo,4}  {Ms(g.NearestBeatDistance(e.frameTo / (float)fps)),12}"));
            return sb.ToString();
        }

        /// <summary>
        /// 0.0123 s prints "+12.3"; zero prints "0.0".
        /// </summary>
        private static string Ms(float s) => (s * 1000f).ToString("+0.0;-0.0;0.0", CultureInfo.InvariantCulture);
    }
}
