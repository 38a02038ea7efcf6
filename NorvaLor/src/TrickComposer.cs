using System;
using UnityEngine;

namespace NorvaLor
{
    public static class TrickMath
    {
        /// <summary>Half turns in a rotation: within tolerance of a whole one it counts, else floored.</summary>
        public static int SpinSteps(float netYaw, float tolerance = 20f)
        {
            // Example: 170° lies 10° off 180°, within 20°, so it is 1. 150° lies 30° off, so it
            // floors to 0. 350° gives 2.
            float abs = Mathf.Abs(netYaw);
            float nearest = Mathf.Round(abs / 180f) * 180f;
            if (Mathf.Abs(abs - nearest) <= tolerance) return Mathf.RoundToInt(nearest / 180f);
            return Mathf.FloorToInt(abs / 180f);
        }

        /// <summary>The angle between two lines regardless of direction, 0 to 90.</summary>
        public static float LineAngleError(Vector3 a, Vector3 b)
        {
            float angle = Vector3.Angle(a, b);
            // Example: 170° between the vectors reads as 10°.
            return Mathf.Min(angle, 180f - angle);
        }
    }

    /// <summary>
    /// Pure rules for the rider's tricks: grab and slide reads, spin counts, names and points.
    /// </summary>
    public static class TrickRules
    {
        /// <summary>The grab read from the stick's direction; under the threshold the grab is Indy.</summary>
        public static GrabKind GrabFromStick(Vector2 stick, float threshold)
        {
            if (stick.magnitude < threshold) return GrabKind.Indy;
            // With Atan2(x, y), 0° is the stick forward and positive angles turn toward +x. Each
            // grab covers a 90° or 45° sector.
            float deg = Mathf.Atan2(stick.x, stick.y) * Mathf.Rad2Deg;
            if (deg >= -22.5f && deg < 67.5f) return GrabKind.Nose;
            if (deg >= 67.5f && deg < 112.5f) return GrabKind.Mute;
            if (deg >= 112.5f || deg < -157.5f) return GrabKind.Tail;
            // Angles below -157.5 were already taken as Tail above, so this only catches -157.5 to
            // -112.5.
            if (deg < -112.5f) return GrabKind.Stalefish;
            if (deg < -67.5f) return GrabKind.Melon;
            return GrabKind.Method;
        }

        /// <summary>
        /// +1 when the stick is held forward, -1 when held back, 0 otherwise.
        /// </summary>
        public static int StickEnd(Vector2 stick, float threshold)
        {
            // The forward or back axis must be at least as large as the sideways one; an exact
            // diagonal still counts.
            if (stick.y >= threshold && stick.y >= Mathf.Abs(stick.x)) return 1;
            if (stick.y <= -threshold && -stick.y >= Mathf.Abs(stick.x)) return -1;
            return 0;
        }

        /// <summary>Signed angle wrapped into [-180, 180].</summary>
        public static float Wrap180(float a)
        {
            // C# % keeps the sign. For example, -270 stays -270 and then becomes 90. Both 180 and
            // -180 end as 180.
            a %= 360f;
            if (a > 180f) a -= 360f;
            else if (a <= -180f) a += 360f;
            return a;
        }

        /// <summary>The nearest multiple of 90, with -180 read as 180.</summary>
        public static float SnapSlideYaw(float boardYaw)
        {
            // Mathf.Round sends halves to the even number. So 45° snaps to 0, while 135° gives
            // 1.5, which rounds to 2 and so snaps to 180.
            float q = Mathf.Round(Wrap180(boardYaw) / 90f) * 90f;
            return q <= -180f ? 180f : q;
        }

        /// <summary>A riding yaw snapped to 0 or 180.</summary>
        public static float SnapRidingYaw(float yaw) => Mathf.Abs(Mathf.Round(Wrap180(yaw) / 180f) * 180f) >= 180f ? 180f : 0f;

        /// <summary>True when the boarded line runs across the heading (within 45° of ±90).</summary>
        public static bool IsAcross(float slideYaw) => Mathf.Abs(Mathf.Abs(Wrap180(slideYaw)) - 90f) < 45f;

        /// <summary>
        /// The slide read by direction and held stick — across lines: boardslide / noseslide /
        /// tailslide; along lines: 50-50 / nose press / tail press.
        /// </summary>
        public static SlideKind Slide(float slideYaw, int stickEnd)
        {
            if (IsAcross(slideYaw))
                return stickEnd > 0 ? SlideKind.Noseslide : stickEnd < 0 ? SlideKind.Tailslide : SlideKind.Boardslide;
            return stickEnd > 0 ? SlideKind.NosePress : stickEnd < 0 ? SlideKind.TailPress : SlideKind.FiftyFifty;
        }

        public static bool IsAcross(SlideKind k) => k == SlideKind.Boardslide || k == SlideKind.Noseslide || k == SlideKind.Tailslide;

        /// <summary>Quarter turns in a rotation, rounded.</summary>
        public static int Quarters(float rotation) => Mathf.RoundToInt(Mathf.Abs(rotation) / 90f);

        /// <summary>Rail rule: the spin counts from three quarters on across lines, two along them.</summary>
        public static int RailSpinDegrees(float rotation, bool across)
        {
            int q = Quarters(rotation);
            // Across lines need 270°; along lines need 180°. Below that the spin scores 0.
            int reach = across ? 3 : 2;
            return q >= reach ? q * 90 : 0;
        }

        /// <summary>Air rule: half turns, a rotation within 20 degrees of the next one counting it.</summary>
        public static int AirSpinDegrees(float rotation) => TrickMath.SpinSteps(rotation) * 180;

        /// <summary>
        /// Butter rule: the board settles through the window around the next halfturn; otherwise
        /// the count is floored.
        /// </summary>
        public static int ButterSpinSteps(float rotation, float settleWindow)
            => TrickMath.SpinSteps(rotation, settleWindow);

        public static string GrabName(GrabKind g) => g switch
        {
            GrabKind.Method => "Method",
            GrabKind.Mute => "Mute",
            GrabKind.Melon => "Melon",
            GrabKind.Stalefish => "Stalefish",
            GrabKind.Tail => "Tail Grab",
            GrabKind.Nose => "Nose Grab",
            _ => "Indy",
        };

        public static string SlideName(SlideKind k) => k switch
        {
            SlideKind.NosePress => "Nose Press",
            SlideKind.TailPress => "Tail Press",
            SlideKind.Boardslide => "Boardslide",
            SlideKind.Noseslide => "Noseslide",
            SlideKind.Tailslide => "Tailslide",
            _ => "50-50",
        };

        /// <summary>Air trick words: the spin number, the grab name, or both; null when neither.</summary>
        public static string AirName(int spinDegrees, bool grabbed, GrabKind grab)
        {
            // Example: 540 with a grab reads "540 Indy".
            if (spinDegrees > 0 && grabbed) return spinDegrees + " " + GrabName(grab);
            if (spinDegrees > 0) return spinDegrees.ToString();
            return grabbed ? GrabName(grab) : null;
        }

        /// <summary>
        /// Rail/box words: the On spin before the named slide, the Out spin after it, "to " when an
        /// air trick introduced it.
        /// </summary>
        public static string SlideName(SlideKind k, int spinOnDegrees, int spinOutDegrees, bool viaHop)
        {
            string n = SlideName(k);
            if (spinOnDegrees > 0) n = spinOnDegrees + " On " + n;
            if (spinOutDegrees > 0) n = n + " " + spinOutDegrees + " Out";
            // Example: "to 270 On Boardslide 90 Out".
            return viaHop ? "to " + n : n;
        }

        /// <summary>Held-butter words: direction named, spin counted, "to " for a transfer butter.</summary>
        public static string ButterName(bool nose, int spinSteps, bool transfer)
        {
            string n = (nose ? "Nose" : "Tail") + " Butter";
            if (spinSteps > 0) n = n + " " + (spinSteps * 180);
            return transfer ? "to " + n : n;
        }

        // Spot naming — a tag per obstacle kind from GrindLine.KindName, so a trick names where it was done.
        public const string SpotJoin = " · ";
        /// <summary>The tag for a tagged surface; "" for untagged or plain rail.</summary>
        public static string SpotTag(string kind) => string.IsNullOrEmpty(kind) || kind == "rail" ? "" : GrindLine.KindName(kind);

        /// <summary>A trick's name with its spot tag.</summary>
        public static string WithSpot(string name, string tag) => string.IsNullOrEmpty(tag) ? name : name + SpotJoin + tag;

        /// <summary>The banner's bonk line — tagged when the obstacle has a kind.</summary>
        public static string BonkName(string kind)
            => (string.IsNullOrEmpty(kind) ? "" : GrindLine.KindName(kind) + " ") + "Bonk";

        /// <summary>Whether a kind is a distinct spot at all — plain rail isn't.</summary>
        public static bool CountsAsSpot(string kind) => !string.IsNullOrEmpty(kind) && kind != "rail";

        // Points, from the tuning's numbers; spin is the shared term.

        /// <summary>Spin term: spinPer180 per 180 degrees.</summary>
        public static int SpinPoints(TrickTuning t, int spinDegrees)
            => Mathf.RoundToInt(t.spinPer180 * spinDegrees / 180f);

        /// <summary>Air score: the spin term; a grab adds a flat part and a part per second held (to
        /// the cap), and a grab held through enough of a spinning flight adds a share of the spin term
        /// on top.</summary>
        public static int AirPoints(TrickTuning t, int spinDegrees, bool grabbed, float grabTime, float grabSpinTime, float flightTime)
        {
            int spin = SpinPoints(t, spinDegrees);
            if (!grabbed) return spin;
            float grabPoints = t.grab + t.grabPerSecond * Mathf.Clamp(grabTime, 0f, t.grabMaxHold);
            // The spin share is added only when the grab was held while spinning for at least
            // grabSpinShare of the flight. A zero flight time never qualifies.
            bool spun = spinDegrees > 0 && flightTime > 0f && grabSpinTime >= t.grabSpinShare * flightTime;
            return spin + Mathf.RoundToInt(grabPoints + (spun ? spin * t.grabSpinBonus : 0f));
        }

        /// <summary>The bonus for the slide kind.</summary>
        public static int SlideKindBonus(TrickTuning t, SlideKind k)
            => k switch
            {
                SlideKind.Boardslide => t.slideAcross,
                SlideKind.NosePress or SlideKind.TailPress => t.slidePress,
                SlideKind.Noseslide or SlideKind.Tailslide => t.slideNoseTail,
                _ => 0, // 50-50
            };

        /// <summary>Rail/box score: base + per second to the cap + kind + per quarter of On and Out spin.</summary>
        public static int SlidePoints(TrickTuning t, SlideKind k, float duration, int spinOnDegrees, int spinOutDegrees)
        {
            float d = Mathf.Clamp(duration, 0f, t.railMaxDuration);
            return t.railBase
                + Mathf.RoundToInt(t.railPerSecond * d)
                + SlideKindBonus(t, k)
                + t.railSpinPer90 * ((spinOnDegrees + spinOutDegrees) / 90);
        }

        /// <summary>Held-butter score: per second to the cap, nose scale, + spin term per halfturn.</summary>
        public static int ButterPoints(TrickTuning t, bool nose, float duration, int spinSteps)
        {
            float d = Mathf.Clamp(duration, 0f, t.butterMaxDuration);
            // The nose scale applies to the timed part only; the spin part is added unscaled.
            return Mathf.RoundToInt(t.butterPerSecond * d * (nose ? t.butterNoseScale : 1f))
                + t.butterSpinPer180 * spinSteps;
        }
    }
}
