/*
 * Writes one RideFeedbackInput as a comma-separated row ending in a newline: the frame number,
 * then the input's fields and its signals in a fixed order. N writes floats with invariant
 * formatting and up to five decimals, V writes a vector as three N columns, booleans become 1 or 0
 * and enums their names. The caller owns the StringBuilder and must keep any header in the same
 * order.
 */
using System.Globalization;
using System.Text;

namespace NorvaLor.Feedback
{
    /// <summary>One CSV row of a RideFeedbackInput, in the column order of RideAudioRecorder's header.</summary>
    public static class RideFeedbackLog
    {
        /// <summary>
        /// The invariant culture keeps '.' as the decimal mark, so commas stay column separators
        /// whatever the machine's locale.
        /// </summary>
        static readonly CultureInfo Ci = CultureInfo.InvariantCulture;

        public static void Append(StringBuilder sb, int frame, in RideFeedbackInput i)
        {
            var s = i.signals;
            sb.Append(frame).Append(',');
            N(sb, i.dt); sb.Append(i.state).Append(',').Append(i.paused ? 1 : 0).Append(',');
            V(sb, i.position); V(sb, i.velocity); V(sb, i.heading); V(sb, i.surfaceNormal);
            N(sb, i.forwardSpeed); N(sb, i.brake); sb.Append(i.grabHeld ? 1 : 0).Append(',');
            // A flags enum's ToString joins names with ", ", which would split the column, so they
            // are joined with '|' instead; no events leaves the field empty.
            sb.Append(i.events == RideFeedbackEvents.None ? "" : i.events.ToString().Replace(", ", "|")).Append(',');
            N(sb, i.popStrength); N(sb, i.landingSpeed); sb.Append(i.landingQuality).Append(',').Append(i.bailReason).Append(',');
            N(sb, i.railSpeed); sb.Append(i.points).Append(','); N(sb, i.bailSpeed);
            N(sb, s.edgeAngle); N(sb, s.inclination); N(sb, s.angulation); N(sb, s.slipAngle); N(sb, s.sideSlipSpeed);
            sb.Append(s.skidState).Append(','); N(sb, s.normalForce); N(sb, s.loadFactor); N(sb, s.turnCurvature);
            N(sb, s.boardFlexNose); N(sb, s.boardFlexTail); N(sb, s.bootDrag); N(sb, s.bailTumbleRate); V(sb, s.bailAxis);
            sb.Append(s.contactNose ? 1 : 0).Append(',').Append(s.contactTail ? 1 : 0).Append(',');
            N(sb, s.gapNose); N(sb, s.gapTail); sb.Append(s.contactState).Append(',');
            N(sb, s.landingVPerp); N(sb, s.landingEFH); N(sb, s.landingAlignError); N(sb, s.spinRate); N(sb, s.tuck01);
            V(sb, s.relativeWind); N(sb, s.dynamicPressure); N(sb, s.vParallel); N(sb, s.lateralAccel); N(sb, s.normalGravity);
            // The last column ends the row with '\n' instead of a comma.
            V(sb, i.gapOrigin); sb.Append(i.gapOriginValid ? 1 : 0).Append('\n');
        }

        /// <summary>
        /// "0.#####" drops trailing zeros: 1.5f prints as "1.5" and 2f as "2".
        /// </summary>
        static void N(StringBuilder sb, float x) => sb.Append(x.ToString("0.#####", Ci)).Append(',');

        static void V(StringBuilder sb, UnityEngine.Vector3 v) { N(sb, v.x); N(sb, v.y); N(sb, v.z); }
    }
}
