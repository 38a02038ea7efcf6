using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using NorvaLor.Online;

namespace NorvaLor.Look
{
    /// <summary>
    /// A named fixed camera: eye and aim point on the street, each with a height above
    /// the ground under it, and a field of view. OnRider drops the view onto the rider:
    /// its eye and aim points become offsets added to the rider's horizontal position
    /// (height stays above the ground, re-grounded on the street).
    /// </summary>
    public readonly struct LookView
    {
        public readonly string Name;
        /// <summary>
        /// EyeH and AtH are heights above the ground at that point, not world y.
        /// </summary>
        public readonly float EyeX, EyeZ, EyeH, AtX, AtZ, AtH, Fov;
        public readonly bool OnRider;
        public readonly string What;

        public LookView(string name, float eyeX, float eyeZ, float eyeH, float atX, float atZ, float atH,
            float fov, string what, bool onRider = false)
        {
            Name = name; EyeX = eyeX; EyeZ = eyeZ; EyeH = eyeH; AtX = atX; AtZ = atZ; AtH = atH; Fov = fov;
            What = what; OnRider = onRider;
        }
    }

    /// <summary>
    /// The look-trial views: the catalog a capture run photographs (via -look_view and
    /// -look_size), named the same in captures and the on-screen listing, plus the
    /// poses of the moving, track, board and trick shot cameras.
    /// </summary>
    public static class LookViews
    {
        /// <summary>The moving view's name, and how many frames it takes.</summary>
        public const string MotionName = "ruts_motion";
        /// <summary>
        /// Each frame moves MotionSpeed × MotionStep = 10/60 ≈ 0.167 m, so frame 8 is about 1.33 m
        /// along on flat ground.
        /// </summary>
        public const int MotionFrames = 8;

        /// <summary>Speed of the moving view, m/s, and the time between its frames.</summary>
        public const float MotionSpeed = 10f;
        public const float MotionStep = 1f / 60f;

        /// <summary>Track view: two metres behind the board, half a metre above the
        /// street, looking down at the ground TrackLookAhead metres ahead of the eye.</summary>
        public const float TrackBack = 2f, TrackHeight = 0.5f, TrackLookAhead = 1.2f;
        public const float TrackFov = 60f;

        /// <summary>Board view: BoardViewDistance from the board toward the game camera,
        /// BoardViewHeight above it, looking at the board. KerbX is the kerb lane's x.</summary>
        public const float BoardViewDistance = 1.2f, BoardViewHeight = 0.8f;
        public const float BoardViewFov = 50f;
        public const float KerbX = 7.5f;

        /// <summary>Trick shots: the camera sits ShotDistance out from the rider's hips,
        /// a little above them, aiming at the hips.</summary>
        public const float ShotDistance = 3.2f, ShotFov = 40f, ShotHipHeight = 0.85f;

        private const float K = KerbX;

        /// <summary>The rider's standing spot.</summary>
        public static readonly Vector3 RiderSpot = new Vector3(4.7f, 0.05f, 3.2f);

        /// <summary>
        /// For "all" and for the default, views are listed in this order.
        /// </summary>
        public static readonly LookView[] All = new[]
        {
            new LookView("street_top",  0, -8,    5.0f,   0, 140,   0.0f,    60, "from the start, down the whole street"),
            new LookView("lamp_pool",  0.5f, 100.5f, 1.2f,   6.75f, 108, 2.2f, 60, "1.2 m above the snow across the pool of the lamp at z 108 (head at x 6.75) toward it"),
            new LookView("ruts_low",   0,      22,   0.4f,  0,   60,   0.0f,    60, "0.4 m above the street's centre at z 22, looking down the 9 deg approach"),
            new LookView("kerb",       1.5f, 23.5f, 1.7f,   8.5f, 13.5f, 0.8f,    60, "the right kerb and sidewalk at the car parked at z 14, with the house wall"),
            new LookView("kicker",     -3.85f, 157f, 1.7f,  -3.85f, 190f, 0.0f,   60, "the big kicker's lip (z 171) and landing from uphill at eye height, down its middle (x -3.85)"),
            new LookView("far",         0, 124, 2.2f, 3.0f, 250, 1.0f,   30, "from the end of the flat connector (z 124) down to the far lamps and the subway (z 251), narrow lens"),
            new LookView("rider_close", -1.9f, 2.4f,  1.45f,  0, 0, 1.0f,   50, "the standing rider from 3 m, in the first lamp's pool", onRider: true),
            new LookView("shade", -4.5f, 92, 1.7f, 2.5f, 101, 0.0f, 60, "the right side's house shadow beside open snow at z 95 to 105 (the nearest lamps at z 82 and 108)"),
        };

        /// <summary>Close views of the houses, cars and sidewalks, selected by name only.</summary>
        public static readonly LookView[] Close = new[]
        {
            new LookView("house_close_a", 8.8f, 33, 2.5f, 10.4f, 39, 3.4f, 65, "right side at z 33 to 45, from over the sidewalk at the chase camera's height and lens"),
            new LookView("house_close_b", -8.8f, 44, 2.5f, -10.4f, 50, 3.4f, 65, "left side at z 44 to 56, from over the sidewalk at the chase camera's height and lens"),
            new LookView("house_close_c", 8.8f, 143, 2.5f, 10.4f, 149, 3.4f, 65, "right side at z 143 to 155, from over the sidewalk at the chase camera's height and lens"),
            new LookView("eave_close", 5, 26, 7.0f, 11, 44, 9.0f, 55, "along the right side's eaves and bay tops at z 33 to 50, from 7 m up over the parking lane"),
            new LookView("car_close", 2.9f, 19.6f, 1.6f, 6.35f, 14, 0.8f, 60, "the car parked at z 14 on the right, from a standing rider's eye height in the street"),
            new LookView("house_close_d", 8.8f, 49, 2.5f, 10.4f, 55, 3.4f, 65, "right side at z 49 to 61 (the house behind the jump car), from over the sidewalk at the chase camera's height and lens"),
            new LookView("sedan_close", 2.9f, 63.1f, 1.6f, 6.35f, 57.5f, 0.8f, 60, "the jump car parked at z 57.5 on the right, from a standing rider's eye height in the street"),
            new LookView("walk_right", 9.6f, 143, 1.5f, 8.7f, 172, 0.7f, 60, "along the right sidewalk at z 145 to 175 from a rider's height: furniture, trees, ledges, the kerb lane"),
            new LookView("walk_left", -9.6f, 128, 1.5f, -8.7f, 160, 0.7f, 60, "along the left sidewalk at z 130 to 165 from a rider's height: furniture, trees, ledges, the kerb lane"),
        };

        /// <summary>Street positions along z for the track views.</summary>
        public static readonly float[] TrackZ = { 64f, 200f };

        /// <summary>The view of that name from either catalog, or null.</summary>
        public static LookView? Find(string name)
        {
            // All is searched first, so a name in both catalogs resolves to its All entry.
            foreach (LookView v in All)
                if (v.Name == name) return v;
            foreach (LookView v in Close)
                if (v.Name == name) return v;
            return null;
        }

        /// <summary>Names from -look_view, comma-separated or "all" (also the bare default,
        /// which adds MotionName too). The close views and MotionName are selected by
        /// name. Unknown ones go into the out list.</summary>
        public static List<string> Parse(string arg, List<string> unknown = null)
        {
            var outcome = new List<string>();
            // A value starting with "-" is treated as missing, so the default set applies.
            if (string.IsNullOrWhiteSpace(arg) || arg.StartsWith("-", StringComparison.Ordinal) || arg.Trim() == "all")
            {
                foreach (LookView v in All) outcome.Add(v.Name);
                // Only the default adds the moving view, while "all" inside a list adds only All.
                outcome.Add(MotionName);
                return outcome;
            }
            foreach (string piece in arg.Split(','))
            {
                string name = piece.Trim();
                if (name.Length == 0) continue;
                // Names keep their first-seen order and repeats are skipped, so "kerb,all" gives
                // kerb and then the rest of All.
                if (name == "all")
                    foreach (LookView v in All) { if (!outcome.Contains(v.Name)) outcome.Add(v.Name); }
                else if (name == MotionName || Find(name) != null) { if (!outcome.Contains(name)) outcome.Add(name); }
                else unknown?.Add(name);
            }
            return outcome;
        }

        /// <summary>-look_size's value, WIDTHxHEIGHT: both from 16 to 8192, the fallback
        /// for anything else: a width alone would reshape the aspect ratio wrongly, so
        /// refuse it rather than guess.</summary>
        public static Vector2Int ParseSize(string arg, Vector2Int fallback)
        {
            if (string.IsNullOrEmpty(arg)) return fallback;
            // Lower-casing lets "1920X1080" parse, while "1920x1080x1" splits into three parts and
            // falls back.
            string[] halves = arg.ToLowerInvariant().Split('x');
            if (halves.Length != 2) return fallback;
            if (!int.TryParse(halves[0], out int w) || !int.TryParse(halves[1], out int h)) return fallback;
            // Both limits are inclusive, so 16x16 and 8192x8192 are accepted.
            if (w < 16 || h < 16 || w > 8192 || h > 8192) return fallback;
            return new Vector2Int(w, h);
        }

        /// <summary>The pose a static view sits at: eye and aim at their heights above
        /// the ground under them, offset by the rider's position for OnRider views.</summary>
        public static Pose Place(LookView v, Func<float, float, float> ground, Vector3 rider = default)
        {
            // Only OnRider views take the rider's x and z. Its y is unused because both points are
            // re-grounded.
            float ex = v.OnRider ? rider.x : 0f, ez = v.OnRider ? rider.z : 0f;
            var eye = new Vector3(v.EyeX + ex, 0, v.EyeZ + ez);
            var at = new Vector3(v.AtX + ex, 0, v.AtZ + ez);
            eye.y = ground(eye.x, eye.z) + v.EyeH;   // ride height above the surface under them
            at.y = ground(at.x, at.z) + v.AtH;
            return new Pose(eye, Quaternion.LookRotation(at - eye, Vector3.up));
        }

        /// <summary>The static pose with the camera moved at MotionSpeed down its own
        /// horizontal aim for k frames: the distance is taken along the ground's slope,
        /// so the horizontal step shrinks where the street rises.</summary>
        public static Pose PlaceMoving(LookView v, int k, Func<float, float, float> ground)
        {
            // Only the horizontal aim counts. Eye and aim shift by the same amount, so the view
            // direction is kept apart from changes in the ground.
            var dir = new Vector2(v.AtX - v.EyeX, v.AtZ - v.EyeZ).normalized;
            float dist = MotionSpeed * k * MotionStep;
            // The slope is sampled once, one metre ahead of the starting eye, so rise is in metres
            // per metre.
            float rise = ground(v.EyeX + dir.x, v.EyeZ + dir.y) - ground(v.EyeX, v.EyeZ);
            // This is the horizontal share of dist along that slope: k of 6 gives a dist of 1.0 m,
            // and a rise of 0.75 turns it into 1 / 1.25 = 0.8 m.
            float f = dist / Mathf.Sqrt(1f + rise * rise);
            // The moved copy is built without onRider, so Place adds no rider offset.
            var midCam = new LookView(v.Name, v.EyeX + dir.x * f, v.EyeZ + dir.y * f, v.EyeH,
                v.AtX + dir.x * f, v.AtZ + dir.y * f, v.AtH, v.Fov, v.What);
            return Place(midCam, ground);
        }

        /// <summary>The track pose: TrackBack behind the board's travel direction at
        /// TrackHeight above the ground, looking down at the ground TrackLookAhead ahead
        /// of the eye.</summary>
        public static Pose PlaceTrack(Vector3 board, Vector3 velocity, Func<float, float, float> ground)
        {
            Vector2 s = new Vector2(velocity.x, velocity.z);
            // Under 0.01 m/s of horizontal speed, the travel direction falls back to +z.
            s = s.sqrMagnitude > 1e-4f ? s.normalized : Vector2.up;
            var eye = new Vector3(board.x - s.x * TrackBack, 0, board.z - s.y * TrackBack);
            eye.y = ground(eye.x, eye.z) + TrackHeight;
            // ahead = 2 − 1.2 = 0.8 m behind the board, which is 1.2 m in front of the eye. The
            // aim sits on the ground with no added height.
            float ahead = TrackBack - TrackLookAhead;
            var at = new Vector3(board.x - s.x * ahead, 0, board.z - s.y * ahead);
            at.y = ground(at.x, at.z);
            return new Pose(eye, Quaternion.LookRotation(at - eye, Vector3.up));
        }

        /// <summary>The board view pose: BoardViewDistance from the board toward the game
        /// camera (behind it when the camera is on top of the board), BoardViewHeight
        /// up, looking at the board.</summary>
        public static Pose PlaceBoard(Vector3 board, Vector3 gameCamera)
        {
            var dir = new Vector3(gameCamera.x - board.x, 0f, gameCamera.z - board.z);
            // Within a millimetre of the board horizontally, the eye goes to the -z side of it.
            dir = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.back;
            // The board's own y is used here, not the ground under the eye.
            var eye = board + dir * BoardViewDistance + Vector3.up * BoardViewHeight;
            return new Pose(eye, Quaternion.LookRotation(board - eye, Vector3.up));
        }

        /// <summary>Trick shot pose: ShotDistance out from the rider's hips at an angle
        /// from its travel direction (side 90, front 35, back 145, heel -90 degrees),
        /// 0.35 m above them, looking at the hips. The heading is used when the rider
        /// barely moves. null for unknown names.</summary>
        public static Pose? PlaceTrickShot(string view, Vector3 rider, Vector3 velocity, Vector3 heading)
        {
            var fwd = new Vector3(velocity.x, 0, velocity.z);
            // Under 1 m/s, the rider's heading takes over from the velocity.
            if (fwd.sqrMagnitude < 1f) fwd = new Vector3(heading.x, 0, heading.z);
            fwd = fwd.sqrMagnitude > 1e-6f ? fwd.normalized : Vector3.forward;
            // Crossing up into forward turns forward to the right, so a forward of +z gives a side
            // of +x.
            var side = Vector3.Cross(Vector3.up, fwd);
            float deg;
            switch (view)
            {
                case "side": deg = 90f; break;
                case "front": deg = 35f; break;
                case "back": deg = 145f; break;
                case "heel": deg = -90f; break;
                default: return null;
            }
            // Angles run from forward toward side: 90 is straight out to the side, 35 is forward
            // of it, 145 is behind, and -90 is the other side. The result is horizontal and unit
            // length.
            var from = Mathf.Cos(deg * Mathf.Deg2Rad) * fwd + Mathf.Sin(deg * Mathf.Deg2Rad) * side;
            var hips = rider + Vector3.up * ShotHipHeight;
            // The horizontal distance stays ShotDistance, and the 0.35 m lift makes the camera
            // look slightly down at the hips.
            var eye = hips + from * ShotDistance + Vector3.up * 0.35f;
            return new Pose(eye, Quaternion.LookRotation(hips - eye, Vector3.up));
        }
    }
}
