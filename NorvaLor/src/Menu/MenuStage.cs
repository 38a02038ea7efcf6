/*
 * Holds the run's rider still for the main menu in one of three places (on the street at a spawn
 * point, at the shop's stand, or in the station), poses him, and drives the camera to framings
 * fitted around the menu's free screen regions. Init caches the run's rider, body, rig and
 * cameras, and must run before Hold or HoldInStation. Those methods disable the rider's controller
 * and physics, choose a hold pose and a ground point, and set Holding. While Holding, each
 * LateUpdate runs Pose and then MoveCamera, which asks Frame for the wanted eye, aim and lens and
 * either snaps or eases to them. Inside the station, BeginWalk swaps the hold pose for a walker
 * and walking camera until EndWalk. Release gives the rider back and sets pushT to 0, so later
 * LateUpdates run PushIn to blend the camera onto the chase rig.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using NorvaLor.Online;
using NorvaLor.Shop;
using NorvaLor.Rig;
using NorvaLor.Station;
using NorvaLor.Station.Walk;
using UnityEngine;

namespace NorvaLor.Menu
{
    /// The main-menu stage: holds the rider posed on the street, in the shop
    /// or in the station, frames the menu's shots around him and his gear,
    /// lets him walk the station, and hands the camera back to the run.
    [DefaultExecutionOrder(120)]
    public sealed class MenuStage : MonoBehaviour, IMenuPlacement
    {
        /// <summary>
        /// The menu's shot kinds. In the shop, Look, Designed and FrameInShop cast a Shot straight
        /// to ShopShotKind, so it is the numeric values that carry over and they must line up
        /// between the two enums.
        /// </summary>
        public enum Shot
        {
            Menu,
            Rider,
            Goggles,
            Jacket,
            Board,
        }

        // ---- the station stage
        private StationRoot station;
        /// <summary>
        /// True from HoldInStation until Hold or Release set station to null; Frame checks it
        /// first, so the station's framing wins over both the shop and the street.
        /// </summary>
        public bool InStation => station != null;
        /// <summary>
        /// Built lazily on the first HoldInStation that finds a rig, then reused, so its ground
        /// check stays that first station's ground.
        /// </summary>
        private MenuHoldPose stationHold;

        public StationShotKind StationShot => stationShot;
        /// <summary>
        /// The station framing in use. FrameInStation only runs its lens-widening fit for Main, and
        /// StationViewCheck swaps it briefly to measure other kinds.
        /// </summary>
        private StationShotKind stationShot;

        /// Frames the station with the given shot; a cut jumps, otherwise the
        /// camera eases over.
        public void LookStation(StationShotKind kind, bool cut)
        {
            // The rider's own shot goes back to Menu; while a station is set, Frame ignores the
            // shot and goes by stationShot.
            stationShot = kind;
            shot = Shot.Menu;
            // Going back to the main view while walking also cuts the walking camera, so it does
            // not ease in from where it last stood.
            if (Walking && kind == StationShotKind.Main) walkCam.Cut();
            // A cut makes the next MoveCamera snap. Otherwise longMove starts 0.9 s (ShopMoveTime)
            // of the slower 0.225 s smoothing that MoveCamera uses in the shop and station.
            if (cut) snapNext = true; else longMove = ShopMoveTime;
            StationLook.SetShot(kind);
        }
        /// <summary>
        /// The key of the last station fit outcome logged, as kind plus screen units, so each
        /// outcome is logged once per screen size.
        /// </summary>
        private string saidStation;

        /// Holds the rider at the station's stand, posed and framed for the main view.
        public void HoldInStation(StationRoot st)
        {
            // Without a station nothing changes, and any current hold stays as it was.
            if (st == null) return;
            // Holding makes LateUpdate pose and frame, and pushT -1 cancels any push-in still
            // running from an earlier Release.
            Holding = true;
            pushT = -1f;
            // Clearing the shop sends Turn down its snapping path and keeps Frame and MoveCamera
            // off the shop's branches.
            shop = null;
            station = st;
            // Any earlier walk is ended before the rider is placed at the stand.
            EndWalk();

            // The controller is disabled and the body made kinematic with zero velocities, so
            // neither the controller nor physics moves him while he is posed.
            if (rider != null)
            {
                // Standing at the station's stand point, his own controller and body switched off.
                rider.ResetTo(st.Stand, st.Facing * Vector3.forward);
                rider.enabled = false;
                if (body != null)
                {
                    body.linearVelocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                    body.isKinematic = true;
                }
            }
            // With the chase rig off, MoveCamera is the only thing driving the camera.
            if (chase != null) chase.enabled = false;
            if (rig != null)
            {
                // The rig is stepped by hand from Pose, and its springs restart from rest so no
                // swing carries over from the run.
                rig.ManualStep = true;
                if (rig.springs != null) rig.springs.ResetState();
            }
            // Only the first hold builds this pose. Later stations reuse it with their own stand
            // but the first station's ground.
            if (stationHold == null && rig != null) stationHold =
                new MenuHoldPose(rig, new MenuHoldCheck.Ground(st.Ground));
            hold = stationHold;

            // The stand and its facing become ground and downhill, and the facing goal is set
            // equal to them so Turn has nothing to ease.
            close = false;
            ground = st.Stand;
            downhill = st.Facing;
            facing = facingGoal = downhill;
            yawVel = 0;
            // longMove 0 and snapNext make the first MoveCamera land exactly on the main station
            // frame instead of easing from the last one.
            longMove = 0;
            shot = Shot.Menu;
            stationShot = StationShotKind.Main;
            snapNext = true;
            StationLook.SetShot(StationShotKind.Main);
            // Pose with dt 0 applies the hold pose without simulating springs, and Turn snaps
            // because dt is not positive.
            Pose(0);
        }

        /// A lens measured on a 16:9 picture, widened to hold the same width
        /// on a narrower one.
        public static float LensForAspect(float fieldOfView, float aspect)
        {
            // Lenses are vertical angles. For a picture narrower than 16:9, the half-angle's
            // tangent is scaled by (16/9)/aspect so the horizontal span stays the same. Example:
            // 50 degrees at 4:3 gives tan 25° = 0.466, times 1.333 = 0.622, atan 31.9°, so about
            // 63.7 degrees. A zero, negative or NaN aspect fails !(aspect > 0) and returns the
            // lens unchanged.
            if (!(aspect > 0) || aspect >= 16f / 9f) return fieldOfView; // wider or equal: as measured
            return Mathf.Atan(Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * (16f / 9f) / aspect) * 2 * Mathf.Rad2Deg;
        }

        /// <summary>
        /// Gives the station's eye, aim and lens for the current stationShot. Walking on the main
        /// view uses the walking camera; other kinds use the room's designed frame with its lens
        /// widened for the screen's aspect.
        /// </summary>
        private void FrameInStation(Vector2 units, out Vector3 eye, out Vector3 look, out float fieldOfView)
        {
            if (Walking && stationShot == StationShotKind.Main)
            { FrameWalking(out eye, out look, out fieldOfView); return; }
            station.Frame(stationShot, out eye, out look, out fieldOfView, out _);
            // A height of one unit or less can't give a usable aspect, so 16:9 is assumed, which
            // leaves LensForAspect's result equal to the designed lens.
            float aspect = units.y > 1f ? units.x / units.y : 16f / 9f;

            // The main view: the room's measured frame, its lens widened step
            // by step until the rider fits the menu's free region with the eye
            // still inside the room and nothing between it and him.
            if (stationShot != StationShotKind.Main || MenuRegion == null)
            { fieldOfView = LensForAspect(fieldOfView, aspect); return; }
            // The menu's free screen rectangle, supplied by the menu through the MenuRegion
            // callback.
            Rect region = MenuRegion();
            // With no shop set this is the street stance box: centre 0.98 m up and 0.2 m right of
            // ground, half sizes 0.64 by 1 by 0.32, grown by PairWith when set.
            Subject(Shot.Menu, out Vector3 a, out Vector3 b);
            Vector3 e0 = eye;
            float f0 = fieldOfView;
            // How far behind the designed eye the room lets the camera go, never negative.
            float wall = Mathf.Max(0, station.Room(StationShotKind.Main));
            // The unit direction from the subject out to the designed eye. If the two coincide it
            // falls back to world back, so the Dot below still measures something.
            Vector3 back = (e0 - a).sqrMagnitude > 1e-6f ? (e0 - a).normalized : Vector3.back;
            // Lenses from the designed one up to 75 in 2.5 degree steps; from 50 that is 11 tries.
            // The 0.001 lets a step landing on 75 through float error still count.
            for (float f = f0; f <= MaxShopLens + 0.001f; f += 2.5f)
            {
                // InGap gives an eye and aim that fit the subject into the free region at this
                // lens, with no cap on distance, so the checks below decide whether the result is
                // usable.
                ShotFit.InGap(a, b, facing, e0, a, f, units, region,
                    out Vector3 bend, out Vector3 aim, float.PositiveInfinity);
                // Accepted only when the eye backs out past the designed eye by no more than the
                // room allows, SolidAt finds no solid at it with a -EyeClear pad, and StationSight
                // sees no solid between the eye and the subject's centre.
                if (Vector3.Dot(bend - e0, back) - wall <= 0.001f && station.SolidAt(bend, -EyeClear) < 0
                    && StationSight(bend, a))
                {
                    eye = bend; look = aim; fieldOfView = f;
                    // Logged only when the lens had to grow beyond the designed one, and only once
                    // per screen size.
                    if (f > f0 + 0.1f && saidStation !=
                        "lens@" + units.ToString())
                    { saidStation = "lens@" + units.ToString();
                        Debug.Log(string.Format(CultureInfo.InvariantCulture,
                            "[Station] the main view on {0:0}x{1:0}: lens {2:0} (designed {3:0}) to hold the rider in the free space", units.x, units.y, f, f0)); }
                    return;
                }
            }
            // No lens fits: the widest lens, the eye held no farther out than
            // the room's end and drawn forward out of any solid.
            ShotFit.InGap(a, b, facing, e0, a, MaxShopLens, units, region, out eye, out look,
                Vector3.Distance(e0, a) + wall);
            // The fallback's distance cap is the designed eye's distance to the subject plus the
            // room's depth behind it.
            fieldOfView = MaxShopLens;
            // Up to 60 steps of 5 cm (3 m at most) toward the aim point while the eye is in a
            // solid; look moves with it, so the view direction is unchanged.
            for (int k = 0; k < 60 && station.SolidAt(eye, -EyeClear) >= 0; k++)
            { Vector3 back3 = (look - eye).normalized * 0.05f; eye += back3; look += back3; }
            // Logged once per screen size, sharing the key slot with the widened-lens message.
            if (saidStation != "unfit@" + units.ToString())
            { saidStation = "unfit@" + units.ToString();
                Debug.Log(string.Format(CultureInfo.InvariantCulture,
                    "[Station] the main view on {0:0}x{1:0}: the rider does not fit the free space from inside the room; lens {2:0}, the eye at the room's end", units.x, units.y, fieldOfView)); }
        }

        /// Between the eye and the subject nothing is between -- the shop's Sight.
        private bool StationSight(Vector3 e, Vector3 target)
        {
            // Tests 23 points strictly between eye and target (i/24 for i = 1..23), so neither end
            // is tested; the target itself sits inside the rider's box. Any solid hit with the
            // 0.001 pad blocks the sight.
            for (int i = 1; i < 24; i++) if (station.SolidAt(Vector3.Lerp(e, target, i / 24f), 0.001f) >= 0) return false;
            return true;
        }

        /// Checks that a station shot's subject is whole in the picture and
        /// clear of the title and the prompts.
        public bool StationViewCheck(StationShotKind kind, Vector2 units, out string said)
        {
            // The default message covers the return when no station is held.
            said = "not in the station";
            if (station == null) return false;
            if (!StationThing(kind, out Bounds b)) { said = "no box for " + kind; return false; }
            // stationShot is swapped in only for this Frame call and then restored, so the live
            // camera's framing is untouched. With kind Main while walking, Frame measures the
            // walking camera's view.
            var keep = stationShot; stationShot = kind;
            Frame(Shot.Menu, out Vector3 e, out Vector3 te, out float fv); stationShot = keep;
            Quaternion rot = Quaternion.LookRotation(te - e, Vector3.up);
            // Bounds fails when the box can't be projected, reported as the thing lying behind the
            // camera.
            if (!ShotFit.Bounds(e, rot, fv, units, b.center, b.extents, Quaternion.identity, out Rect box))
            { said = kind + " behind the camera"; return false; }
            // The title's area as a fixed rectangle in picture units, with the prompts' box laid
            // out by MenuLayout for a single ESC/BACK prompt.
            Rect topLine = new Rect(96, 54, 520, 64);
            Rect promptPad = MenuLayout.PromptsBox(units, new[] { "ESC" }, new[] { "BACK" });
            // The box counts as whole only when all four of its edges lie inside the picture.
            bool whole = box.xMin >= 0 && box.yMin >= 0 && box.xMax <= units.x && box.yMax <= units.y;
            bool clear = !box.Overlaps(topLine) && !box.Overlaps(promptPad);
            said = string.Format(CultureInfo.InvariantCulture,
                "{0} at ({1:0}, {2:0})-({3:0}, {4:0}) on {5:0}x{6:0}, lens {7:0.0}: {8}, {9}",
                kind, box.xMin, box.yMin, box.xMax, box.yMax, units.x, units.y, fv,
                whole ? "whole in the picture" : "CUT by the picture's edge",
                clear ? "clear of the title and the prompts" : "UNDER the title or the prompts");
            // Passes only when the box is both whole and clear; said reports the box, the screen
            // size and the lens either way.
            return whole && clear;
        }

        /// One thing framed in the station: the board by its renderer's bounds,
        /// or the training booth by its lamps' spread, 1.8 m tall and centred
        /// 0.9 m over the floor.
        private bool StationThing(StationShotKind kind, out Bounds b)
        {
            // default is returned along with false when neither kind yields a box.
            b = default;
            // The board is measured by its renderer's world bounds, whatever its pose.
            if (kind == StationShotKind.Board && station.boardRenderer != null)
            { b = station.boardRenderer.bounds; return true; }
            if (kind == StationShotKind.Booth && station.boothLamps.Length > 0)
            {
                // Null lamps are skipped, and if every lamp is null, no box is made.
                bool found = false;
                // The box starts at the first non-null lamp with zero size and grows to take in
                // each further lamp's position.
                foreach (var lamp in station.boothLamps)
                {
                    if (lamp == null) continue;
                    if (!found) { b = new Bounds(lamp.transform.position, Vector3.zero); found = true; }
                    else b.Encapsulate(lamp.transform.position);
                }
                if (found)
                {
                    // Only the lamps' horizontal spread is kept. The height is replaced by 1.8 m
                    // centred 0.9 m over the floor, so the box runs from the floor up to 1.8 m.
                    // Example: lamps spanning x 2.0..3.0 give a box 1 m wide centred at x 2.5.
                    b = new Bounds(new Vector3(b.center.x, station.FloorY + 0.9f, b.center.z),
                        new Vector3(b.size.x, 1.8f, b.size.z));
                    return true;
                }
            }
            return false;
        }

        // ---- walking in the station --------------------------------------
        public bool Walking => walker != null && station != null;
        /// <summary>
        /// The walker exists only between BeginWalk and EndWalk; Walking also requires a station,
        /// so Hold and Release, which null station, end walking.
        /// </summary>
        private Walker walker;
        public Walker WalkerNow => walker;
        private WalkCamera walkCam;
        private WalkSpace walkSpace;
        private WalkOffers walkOffers;
        private WalkPose walkPose;
        /// <summary>
        /// Latched by WalkInput and read on the next LateUpdate by WalkStep and WalkCameraStep.
        /// </summary>
        private Vector2 walkStick, walkLook, walkMouse;
        private bool walkQuick, walkFrozen;
        /// <summary>
        /// The board's rack pose. haveRack is set only when BeginWalk finds a bound rig, and
        /// FitRack and WalkStep apply the pose only then.
        /// </summary>
        private Vector3 rackPos;
        private Quaternion rackRot = Quaternion.identity;
        private bool haveRack;
        /// <summary>
        /// longMove as it stood at the previous WalkSight, so an ease that ended last frame still
        /// counts as a cut.
        /// </summary>
        private float prevLongMove;
        private Renderer[] trainRenderers;
        /// <summary>
        /// The walking camera's ceiling: at least 3 m over the floor, raised to the top of the
        /// tallest solid whose name starts with "column".
        /// </summary>
        private float ceilingY;
        /// <summary>
        /// Static, so it applies to any stage. When nonzero it is added to the arrival point before
        /// walkSpace.Resolve.
        /// </summary>
        public static Vector2 ArriveOffset;
        public const float ArriveClearOfCrowd = 0.8f;
        public const float ArriveClearOfOther = 0.74f;
        public WalkSpace Space => walkSpace;
        public WalkOffers Offers => walkOffers;
        public WalkPose WalkPoseNow => walkPose;
        public WalkCamera WalkCameraNow => walkCam;
        /// <summary>
        /// Frames in which the walker's own position failed the walk space's clearance check,
        /// counted from BeginWalk.
        /// </summary>
        public int WalkFaults { get; private set; }
        public string WalkFaultWhere { get; private set; } = "";
        public int WalkFrames { get; private set; }
        private readonly WalkMeter meter = new WalkMeter();
        /// <summary>
        /// Reports meter.Frames only once the meter has seen any hidden run, and 0 otherwise.
        /// </summary>
        public int HiddenFrames => meter.HiddenRun > 0 || meter.HiddenRunLongest > 0 ? meter.Frames : 0;
        public int HiddenLongest => meter.HiddenRunLongest;
        public WalkMeter Meter => meter;
        /// The quickest step rate seen while walking at about 1.4 m/s.
        public float WalkCadenceMax { get; private set; }
        public WalkScene Scene => walkScene;
        private WalkScene walkScene;
        public Vector3 RackPosition => rackPos;

        /// How far the walker stands from the booth's table, when the booth is offered.
        public float BoothDistance
        {
            get
            {
                // NaN when not walking or when the offer at index 1 is missing. Otherwise the
                // horizontal distance from the walker to the centre of the first solid named
                // "booth table", or NaN if there is none.
                if (!Walking || walkOffers == null || !walkOffers.TryGet(1, out WalkOffer offer)) return float.NaN;
                for (int i = 0; i < station.solidNames.Length; i++)
                {
                    if (station.solidNames[i] != "booth table") continue;
                    Bounds table = station.solids[i];
                    // walker.Position is a ground-plane point whose y is the world z, as in the
                    // ground vector WalkStep builds.
                    return Vector2.Distance(walker.Position, new Vector2(table.center.x, table.center.z));
                }
                return float.NaN;
            }
        }

        /// <summary>
        /// Only stores the inputs; nothing moves until the next LateUpdate uses them.
        /// </summary>
        public void WalkInput(Vector2 move, Vector2 look, Vector2 mouse, bool quick, bool frozen)
        {
            walkStick = move;
            walkLook = look;
            walkMouse = mouse;
            walkQuick = quick;
            walkFrozen = frozen;
        }

        /// Puts the rider on foot at the station's arrival point, the board
        /// leaning in its rack by the stair.
        public void BeginWalk()
        {
            // Does nothing unless HoldInStation has set a station, and is meant to follow that
            // hold.
            if (station == null) return;
            // The walk space and offers are rebuilt from the station on each call, dropping any
            // circles a previous walk added.
            walkSpace = WalkSpace.From(station);
            walkOffers = WalkOffers.From(station);
            // The ceiling starts 3 m over the floor and is raised to each column solid's top.
            ceilingY = station.FloorY + 3f;
            for (int i = 0; i < station.solidNames.Length; i++)
                if (station.solidNames[i].StartsWith("column", StringComparison.Ordinal))
                    ceilingY = Mathf.Max(ceilingY, station.solids[i].max.y);
            // Inactive renderers are included, so train parts hidden now are still listed; TrainIn
            // and CameraBlocked filter by enabled and active state each frame.
            trainRenderers = station.train != null ? station.train.GetComponentsInChildren<Renderer>(true) : new Renderer[0];
            // The walker starts at the offers' arrival point and heading.
            walker = new Walker(walkOffers.Arrive, walkOffers.ArriveYaw);
            // The arrival point, moved by ArriveOffset when that is set, is passed through
            // walkSpace.Resolve before it is used.
            walker.Position = walkSpace.Resolve(ArriveOffset == Vector2.zero ? walker.Position : walker.Position + ArriveOffset);
            // In an online session the point is moved again onto a ring position clear of the
            // crowd and the other riders.
            if (OnlineSession.Current != null) walker.Position = OnlineArrival(walker.Position);
            // Logs the arrival and the crowd after the final arrival point is known.
            LogCrowd();
            walkCam = new WalkCamera(walker.Yaw);
            // Walking poses only exist with a bound rig; without one the rider's transform still
            // follows the walker, but unposed.
            walkPose = rig != null && rig.IsBound ? new WalkPose(rig.Skeleton, station.FloorY) : null;
            if (walkPose != null && rig.characterRoot != null)
            {
                // The skeleton goes back to its rest pose before the soles are searched in the
                // skinned meshes, so the soles are found in that pose.
                rig.Skeleton.RestoreRest();
                walkPose.FindSoles(rig.characterRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true));
            }
            // The walk's counters and the walk meter restart for each walk.
            WalkFaults = 0;
            WalkFaultWhere = "";
            WalkFrames = 0;
            WalkCadenceMax = 0f;
            meter.Reset();
            prevLongMove = 0f;
            // Built after ceilingY is known, since the scene takes it.
            walkScene = WalkScene.From(station, walkSpace, ceilingY);
            // The capture mode is cleared directly here rather than through SetCapture.
            captureMode = WalkCapture.None;
            facing = facingGoal = walker.Facing;
            // The walker's ground-plane position mapped back to the world, on the station's floor.
            ground = new Vector3(walker.Position.x, station.FloorY, walker.Position.y);
            haveRack = false;
            // The board leaves the rider's hands for its rack only when the rig is bound.
            if (rig != null && rig.IsBound)
            {
                rackPos = walkOffers.Rack;
                haveRack = true;
                // FitRack settles the board against the rack's wall and on the floor.
                FitRack(walkOffers.RackWallX);
                // A 0.2 m circle, 0.1 m out in x from the rack point, keeps the walker from
                // walking through the leaning board.
                walkSpace.circles.Add(new WalkSpace.Circle
                {
                    centre = new Vector2(rackPos.x + 0.1f, rackPos.z),
                    radius = 0.2f,
                    name = "the board in its rack"
                });
            }
            // The walk pose is put at the arrival point before the first frame.
            walkPose?.Place(ground, facing);
            // The first MoveCamera snaps, and the walking camera cuts to its own start.
            snapNext = true;
            walkCam.Cut();
            var inv = CultureInfo.InvariantCulture;
            Debug.Log(string.Format(inv,
                "[Walk] on foot at the stair's foot ({0:F2}, {1:F2}) heading {2:0}; the space: {3} solids as boxes, {4} circles, the area x {5:F2}..{6:F2} z {7:F2}..{8:F2}; offers: {9}; the board by the stair at {10:F2}; the camera's ceiling {11:F2} m over the floor",
                walker.Position.x, walker.Position.y, walker.Yaw, walkSpace.boxes.Count, walkSpace.circles.Count,
                walkSpace.areaMin.x, walkSpace.areaMax.x, walkSpace.areaMin.y, walkSpace.areaMax.y,
                string.Join(", ", walkOffers.offers.ConvertAll(o => o.name + " at (" + o.at.x.ToString("F2", inv) + ", "
                    + o.at.y.ToString("F2", inv) + ") within " + o.reach.ToString("0.00", inv))),
                rackPos, ceilingY - station.FloorY));
        }

        private void EndWalk()
        {
            // Capture is cleared through SetCapture, which shows hidden crowd bodies again when a
            // station is set and requests a snap.
            SetCapture(WalkCapture.None);
            walker = null;
            walkCam = null;
            walkSpace = null;
            walkOffers = null;
            walkPose = null;
            walkScene = null;
            haveRack = false;
            // The station's follow of the rider ends with the walk.
            StationLook.EndFollow();
        }

        /// Where the walking camera may not stand: in a solid, under or over the
        /// room's height, off the floor's sides, or inside the train when it is in.
        private bool CameraBlocked(Vector3 p)
        {
            // A solid at the point with a -0.07 pad blocks the camera.
            if (station.SolidAt(p, -0.07f) >= 0) return true;
            // A band from 0.2 m over the floor to 0.1 m under the ceiling.
            if (p.y < station.FloorY + 0.2f || p.y > ceilingY - 0.1f) return true;
            // 8 cm inside the floor's low x and both z edges, while on the high x side the camera
            // may go up to 3.6 m past the floor's edge.
            if (p.x < station.floorMin.x + 0.08f || p.z < station.floorMin.y + 0.08f
                || p.z > station.floorMax.y - 0.08f || p.x > station.floorMax.x + 3.6f) return true;
            // The train is tested only while its object is active; each enabled, active renderer's
            // bounds, grown by 0.14 m, block the camera.
            if (trainRenderers != null && station.train != null && station.train.gameObject.activeInHierarchy)
                foreach (Renderer r in trainRenderers)
                {
                    if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                    Bounds b = r.bounds;
                    b.Expand(0.14f);
                    if (b.Contains(p)) return true;
                }
            return false;
        }

        /// Whether the train stands at the platform, and its span along it.
        private bool TrainIn(out float z0, out float z1)
        {
            // Both ends are 0 when there is no train or no active part.
            z0 = z1 = 0f;
            // Needs the renderer list from BeginWalk, so it returns false outside a walk.
            if (station.train == null || !station.train.gameObject.activeInHierarchy || trainRenderers == null) return false;
            bool any = false;
            foreach (Renderer r in trainRenderers)
            {
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                Bounds b = r.bounds;
                // The span is the union along z of every enabled, active train renderer.
                if (!any) { z0 = b.min.z; z1 = b.max.z; any = true; }
                else { z0 = Mathf.Min(z0, b.min.z); z1 = Mathf.Max(z1, b.max.z); }
            }
            // The train counts as in only when its span overlaps the floor's z range.
            return any && z1 > station.floorMin.y && z0 < station.floorMax.y;
        }

        /// Leans the board by the wall and sets it down: its lowest point on
        /// the floor and its side at the wall, settled over three passes.
        private void FitRack(float wallX)
        {
            // rackLeanDegrees (12) tilts the board about world z.
            Quaternion bank = Quaternion.AngleAxis(rackLeanDegrees, Vector3.forward);
            // The board's forward axis points along the tilted up, and its up along world left, so
            // it stands on end leaning from the vertical.
            rackRot = Quaternion.LookRotation(bank * Vector3.up, Vector3.left);
            ApplyRack();
            // Each pass re-measures the placed mesh and shifts it so its lowest x lies 2 mm past
            // wallX and its lowest point 1 mm over the floor. Example: mn.x at wallX + 0.05 moves
            // the board 0.048 m toward the wall.
            for (int pass = 0; pass < 3; pass++)
            {
                BoardBounds(out Vector3 mn, out _);
                // Only x and y are corrected; the board's z stays where the offers put it.
                rackPos += new Vector3(wallX + 0.002f - mn.x, station.FloorY + 0.001f - mn.y, 0f);
                ApplyRack();
            }
        }

        /// The board's points in the world: its skinned parts baked in their
        /// current pose, its readable static meshes by their vertices, the
        /// LOD1 copies skipped.
        private System.Collections.Generic.List<Vector3> RackPoints()
        {
            // The same list is cleared and refilled on each call, so a caller's earlier result is
            // overwritten.
            rackPts.Clear();
            if (rig == null || rig.BoardRoot == null) return rackPts;
            // One bake mesh is made once and reused for every skinned part.
            if (bakeMesh == null) bakeMesh = new Mesh();
            foreach (var r in rig.BoardRoot.GetComponentsInChildren<Renderer>(false))
            {
                // Disabled renderers and those named with _LOD1 are skipped, so lower-detail
                // copies don't add to the board's points.
                if (!r.enabled || r.name.EndsWith("_LOD1", StringComparison.Ordinal)) continue;
                if (r is SkinnedMeshRenderer smr)
                {
                    if (smr.sharedMesh == null) continue;
                    // The baked mesh already includes scale, so the matrix below carries only
                    // position and rotation.
                    smr.BakeMesh(bakeMesh, true);
                    Matrix4x4 m = Matrix4x4.TRS(
                        smr.transform.position, smr.transform.rotation, Vector3.one);
                    foreach (Vector3 v in bakeMesh.vertices) rackPts.Add(m.MultiplyPoint3x4(v));
                }
                else if (r is MeshRenderer)
                {
                    MeshFilter f = r.GetComponent<MeshFilter>();
                    // Static meshes are read only when readable; unreadable ones add nothing.
                    if (f == null || f.sharedMesh == null || !f.sharedMesh.isReadable) continue;
                    Matrix4x4 m = r.transform.localToWorldMatrix;
                    foreach (Vector3 v in f.sharedMesh.vertices)
                        rackPts.Add(m.MultiplyPoint3x4(v));
                }
            }
            return rackPts;
        }
        private readonly List<Vector3> rackPts = new List<Vector3>();
        private Mesh bakeMesh;
        /// <summary>
        /// The axis-aligned box of the board's current world points.
        /// </summary>
        private void BoardBounds(out Vector3 lo, out Vector3 hi)
        {
            var pts = RackPoints();
            // lo starts at float.MaxValue and hi at its negation, so the first point sets both.
            lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue); hi = -lo;
            foreach (Vector3 v in pts) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            // With no points the box collapses onto rackPos.
            if (pts.Count == 0) lo = hi = rackPos;
        }
        /// <summary>
        /// The board's middle along z, from a fresh bake.
        /// </summary>
        private float RackCentreZ()
        {
            BoardBounds(out Vector3 lo, out Vector3 hi);
            return (lo.z + hi.z) * 0.5f;
        }
        private void ApplyRack()
        {
            // With a board component the pose goes through its Apply with both extra inputs at 0;
            // otherwise the board's root transform is set directly.
            if (rig.board != null) rig.board.Apply(rackPos, rackRot, 0f, 0f);
            else if (rig.BoardRoot != null) rig.BoardRoot.SetPositionAndRotation(rackPos, rackRot);
        }

        /// <summary>
        /// Measures the racked board against its limits and returns true only when all of them
        /// hold; said reports the numbers either way.
        /// </summary>
        public bool RackCheck(out string said)
        {
            said = "no board in its place";
            // False with the default message when no board was racked or no station is held.
            if (!haveRack || station == null) return false;
            var pts = RackPoints();
            if (pts.Count == 0) return false;
            var inv = CultureInfo.InvariantCulture;
            float low = float.MaxValue, high = float.MinValue;
            foreach (Vector3 v in pts) { low = Mathf.Min(low, v.y); high = Mathf.Max(high, v.y); }
            // How far the board's lowest point sits above the floor, in metres; negative means
            // below it.
            float over = low - station.FloorY;
            // Its axis from the lowest points (the tail) to the highest (the
            // nose), its lean measured from the plumb line.
            Vector3 tail = Vector3.zero, top = Vector3.zero;
            int tailN = 0, topN = 0;
            foreach (Vector3 v in pts)
            {
                // Points within 3 cm of the lowest and highest heights are averaged into the tail
                // and top points.
                if (v.y < low + 0.03f) { tail += v; tailN++; }
                if (v.y > high - 0.03f) { top += v; topN++; }
            }
            // Dividing by at least 1 keeps an empty group at zero instead of dividing by zero.
            tail /= Mathf.Max(1, tailN); top /= Mathf.Max(1, topN);
            Vector3 axis = top - tail;
            // The lean from vertical is atan2 of the axis's horizontal length over its height.
            // Example: an axis of (0.3, 1.4, 0) leans atan2(0.3, 1.4) = 12.1 degrees.
            float lean = Mathf.Atan2(new Vector2(axis.x, axis.z).magnitude, axis.y) * Mathf.Rad2Deg;
            // near is the smallest gap from any outside point to a solid, and deep the largest
            // depth of any point inside one.
            float near = float.MaxValue, deep = 0f; string inside = "none", deepAgainst = "";
            for (int i = 0; i < station.solids.Length; i++)
            {
                Bounds s = station.solids[i];
                // Solids whose top is under 3 cm above the floor are skipped, so the floor doesn't
                // count as something the board stands in.
                if (s.max.y < station.FloorY + 0.03f) continue; // the floor itself is not counted
                string sn = i < station.solidNames.Length ? station.solidNames[i] : "solid " + i;
                foreach (Vector3 v in pts)
                {
                    // Points outside a solid only update the nearest gap; the rest of the loop
                    // handles points inside.
                    float d = Mathf.Sqrt(s.SqrDistance(v));
                    if (d > 0)
                    { if (d < near) { near = d; inside = sn; } continue; }
                    // The depth inside a box is the smallest per-axis distance to its faces.
                    // Example: extents (1, 1, 1) with the point offset (0.9, 0.2, 0) gives reach
                    // (0.1, 0.8, 1), so it is 0.1 m deep.
                    Vector3 reach = s.extents - new Vector3(Mathf.Abs(v.x - s.center.x), Mathf.Abs(v.y - s.center.y), Mathf.Abs(v.z - s.center.z));
                    float dd = Mathf.Min(reach.x, Mathf.Min(reach.y, reach.z));
                    if (dd > deep) { deep = dd; deepAgainst = sn; }
                }
            }
            string riderNote = "";
            if (walkScene != null)
                foreach (var rd in walkScene.riders)
                    foreach (Vector3 v in pts)
                    {
                        // A negative distance means the point is inside a rider, so its negation
                        // competes with deep.
                        float dist = rd.Dist(v);
                        if (dist < -deep) { deep = -dist; deepAgainst = "a rider"; }
                        // A rider within 15 cm of any point is noted in the message.
                        if (dist < 0.15f) riderNote = " (a rider " + dist.ToString("0.00", inv) + " m from it)";
                    }
            // The limits: the tail within 2 mm of the floor either way, a solid within 5 mm, no
            // more than 1 mm into anything, and a lean from 8 to 15 degrees.
            bool ok = over >= -0.002f && over <= 0.002f && near <= 0.005f && deep <= 0.001f
                && lean >= 8f && lean <= 15f;
            said = string.Format(inv,
                "the board by the stair: tail {0:0.0} mm over the floor (within 2), edge {1:0.0} mm from {2} (at most 5), through nothing: deepest {3:0.0} mm{4}{5} (at most 1), leaning {6:0.0} degrees (8 to 15){7}",
                over * 1000f, near * 1000f, inside, deep * 1000f,
                deep > 0.001f ? " in " + deepAgainst : "", "", lean, riderNote);
            return ok;
        }
        /// <summary>
        /// Gives the walker's present clearances, or false with infinite distances and "none" when
        /// not walking.
        /// </summary>
        public bool ClearanceNow(out float crowd, out string crowdName, out float other)
        {
            crowd = other = float.PositiveInfinity; crowdName = "none";
            if (!Walking || walkSpace == null || walker == null) return false;
            Clearance(walker.Position, out crowd, out crowdName, out other);
            return true;
        }
        private void LogCrowd()
        {
            // Positions are logged relative to the station's origin.
            var st = station.transform.position;
            var s = new StringBuilder($"[Station] arrival at (");
            s.Append((walker.Position.x - st.x).ToString("0.00", CultureInfo.InvariantCulture)).Append(", ")
                .Append((walker.Position.y - st.z).ToString("0.00", CultureInfo.InvariantCulture)).Append("); the crowd:");
            foreach (var c in walkSpace.circles)
            {
                // Only circles named "rider ..." count as the crowd, except "rider (the second
                // rider)"; Substring(6) drops the "rider " prefix.
                if (c.name == null || !c.name.StartsWith("rider ", StringComparison.Ordinal) || c.name == "rider (the second rider)") continue;
                s.Append(' ').Append(c.name.Substring(6)).Append(" (")
                    .Append((c.centre.x - st.x).ToString("0.00", CultureInfo.InvariantCulture)).Append(", ")
                    .Append((c.centre.y - st.z).ToString("0.00", CultureInfo.InvariantCulture)).Append(")");
            }
            Debug.Log(s);
            // The clearance fact is logged only in an online session.
            if (OnlineSession.Current == null) return;
            Clearance(walker.Position, out float cr, out string cn, out float ot);
            Debug.Log("[Online] FACT arrival: nearest crowd rider " + cr.ToString("0.00", CultureInfo.InvariantCulture) + " m (" + cn +
                "), the other " + (float.IsInfinity(ot) ? "none" : ot.ToString("0.00", CultureInfo.InvariantCulture) + " m"));
        }
        /// <summary>
        /// Reused each frame to avoid allocating; it holds the horizontal positions of shown remote
        /// riders.
        /// </summary>
        private readonly System.Collections.Generic.List<Vector2> movers = new System.Collections.Generic.List<Vector2>(2);
        private void SecondRiders()
        {
            // With no remote riders the list and the movers are left as they were.
            if (RemoteRiderView.All.Count == 0) return;
            movers.Clear();
            foreach (var r in RemoteRiderView.All)
            {
                // Only riders that are shown and within 1 m of the floor's height count as being
                // on the platform.
                if (r == null || !r.Shown || Mathf.Abs(r.transform.position.y - station.FloorY) >= 1f) continue;
                movers.Add(new Vector2(r.transform.position.x, r.transform.position.z));
            }
            // The same positions go to the walk space, with 0.5 as its second argument, and to the
            // walk scene.
            walkSpace.SetMovers(movers, 0.5f);
            walkScene?.SetMovers(movers);
        }
        /// <summary>
        /// 12 degrees, within RackCheck's 8 to 15 degree range.
        /// </summary>
        private float rackLeanDegrees = 12f;
        private void FrameWalking(out Vector3 eye, out Vector3 look, out float fieldOfView)
        {
            // A capture mode replaces the walking camera's frame.
            if (captureMode != WalkCapture.None) { FrameCapture(out eye, out look, out fieldOfView); return; }
            // The walking view's lens is fixed at 52 degrees, the same value WalkSight gives the
            // meter.
            eye = walkCam.Eye; look = walkCam.Aim; fieldOfView = 52f;
        }

        private void WalkStep(float dt)
        {
            // The train and the movers go into the walk space before the walker steps, so he
            // collides with this frame's train and riders.
            bool trainIn = TrainIn(out float z0, out float z1);
            walkSpace.SetTrain(trainIn, station.floorMax.x, z0, z1);
            SecondRiders();
            // When frozen the walker still steps, but with no stick input and no quick move.
            if (!walkFrozen) walker.Step(dt, walkStick, walkCam.Yaw, walkQuick, walkSpace);
            else walker.Step(dt, Vector2.zero, walkCam.Yaw, false, walkSpace);
            // The facing and ground follow the walker each step, and the hold pose is not used
            // while walking.
            facing = facingGoal = walker.Facing;
            ground = new Vector3(walker.Position.x, station.FloorY, walker.Position.y);
            WalkFrames++;
            // The walker's position is checked with a 0.001 margin; each failing frame is counted,
            // and each new place name is added once to the list.
            if (!walkSpace.Clear(walker.Position, 0.001f, out string where))
            {
                WalkFaults++;
                if (WalkFaultWhere.IndexOf(where, StringComparison.Ordinal) < 0)
                    WalkFaultWhere += (WalkFaultWhere.Length > 0 ? ", " : "") + where;
            }
            // The rider's transform is moved even without a rig.
            if (rider != null) rider.transform.SetPositionAndRotation(ground, facing);
            if (rig == null || !rig.IsBound) return;
            walkPose?.Apply(ground, facing, walker.Velocity, dt, walker.Pushing);
            // The step rate is recorded only between 1.35 and 1.45 m/s, so the figure belongs to a
            // walk near 1.4 m/s.
            if (walkPose != null && walker.Speed > 1.35f && walker.Speed < 1.45f)
                if (walkPose.StepsPerSecond > WalkCadenceMax) WalkCadenceMax = walkPose.StepsPerSecond;
            // Reapplied after the walk pose each frame, so the board ends every frame at its rack
            // pose.
            if (haveRack)
            {
                if (rig.board != null) rig.board.Apply(rackPos, rackRot, 0f, 0f);
                else if (rig.BoardRoot != null) rig.BoardRoot.SetPositionAndRotation(rackPos, rackRot);
            }
            // Springs are simulated only for positive dt.
            if (rig.springs != null && dt > 0) rig.springs.Simulate(dt);
        }

        /// The arrival point, nudged off the crowd and the other riders: the
        /// nearest clear place in rings out to 3 m, else the solo one.
        private Vector2 OnlineArrival(Vector2 want)
        {
            // Rings from 0 to 3 m in 0.1 m steps, 31 rings, searched nearest first.
            for (float r = 0f; r <= 3.001f; r += 0.1f)
            {
                // One point at the centre, otherwise enough points for about 10 cm apart and never
                // fewer than 8. At r = 0.1 that is round(6.28) = 6, raised to 8; at r = 1 it is
                // 63.
                int k = r < 0.05f ? 1 : Mathf.Max(8, Mathf.RoundToInt(Mathf.PI * 2f * r / 0.1f));
                for (int i = 0; i < k; i++)
                {
                    float a = i * Mathf.PI * 2f / k;
                    Vector2 p = want + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r;
                    if (!walkSpace.Clear(p, 0f, out _)) continue;
                    Clearance(p, out float crowd, out _, out float other);
                    // The first point that is clear in the walk space and at least 0.85 m from a
                    // crowd rider's centre and 0.79 m from any remote rider wins.
                    if (crowd >= 0.85f && other >= 0.79f) return p;
                }
            }
            // When no ring point passes, the wanted point is kept as it is.
            Debug.LogWarning("[Station] no arrival place clear of the crowd within 3 m: the solo one kept");
            return want;
        }
        /// <summary>
        /// Distances run centre to centre, not edge to edge: the crowd from walk space circles
        /// named as riders, the other from shown remote riders within 1 m of the floor's height.
        /// </summary>
        private void Clearance(Vector2 p, out float crowd, out string crowdName, out float other)
        {
            crowd = float.PositiveInfinity; crowdName = "none";
            foreach (var c in walkSpace.circles)
            {
                if (c.name == null || !c.name.StartsWith("rider ", StringComparison.Ordinal) ||
                    c.name == "rider (the second rider)") continue;
                // The nearest crowd name keeps its label without the "rider " prefix.
                float d = (p - c.centre).magnitude;
                if (d < crowd) { crowd = d; crowdName = c.name.Substring(6); }
            }
            other = float.PositiveInfinity;
            foreach (var r in RemoteRiderView.All)
            {
                // Remote riders are skipped entirely when no station is set, leaving other at
                // infinity.
                if (r == null || !r.Shown || station == null || Mathf.Abs(r.transform.position.y - station.FloorY) >= 1f) continue;
                other = Mathf.Min(other, (p - new Vector2(r.transform.position.x, r.transform.position.z)).magnitude);
            }
        }

        /// The walking camera's step: the train's box while it stands in, the
        /// look inputs unless frozen, and the station's follow of the rider.
        private void WalkCameraStep(float dt)
        {
            bool trainIn = TrainIn(out float z0, out float z1);
            // While the train is in, the scene gets a box 2.7 m wide, 3 m tall and as long as its
            // z span, centred 1.65 m past the floor's x edge; otherwise null.
            walkScene.SetTrain(trainIn
                ? new Bounds(new Vector3(station.floorMax.x + 1.65f, station.FloorY + 1.5f, (z0 + z1) * 0.5f),
                    new Vector3(2.7f, 3f, z1 - z0))
                : (Bounds?)null);
            // Frozen input zeroes both look inputs, and the walker counts as moving above 0.2 m/s;
            // CameraBlocked is the walking camera's test for where it may not stand.
            walkCam.Step(dt, walkFrozen ? Vector2.zero : walkLook, walkFrozen ? Vector2.zero : walkMouse,
                ground, walker.Velocity, walker.Yaw, walker.Speed > 0.2f, CameraBlocked, walkScene, ceilingY);
            // In the side, behind, front and other-side captures the follow yaw is the capture's
            // heading turned by -90, 0, 180 and +90 degrees; otherwise it is the walking camera's
            // yaw.
            float followYaw = captureMode == WalkCapture.Side ? captureYaw - 90f
                : captureMode == WalkCapture.Behind ? captureYaw
                : captureMode == WalkCapture.Front ? captureYaw + 180f
                : captureMode == WalkCapture.SideLeft ? captureYaw + 90f
                : walkCam.Yaw;
            // The station only follows the rider on its main view.
            if (stationShot == StationShotKind.Main) StationLook.FollowRider(ground, followYaw);
        }

        /// Feeds the walk meter one frame of the walking camera's view.
        private void WalkSight()
        {
            // A crane move easing this frame or the last counts as a cut.
            bool eased = longMove > 0 || prevLongMove > 0;
            // Stored before the early return, so the one-frame memory of an ease stays current.
            prevLongMove = longMove;
            // The meter only counts plain walking frames on the main view: nothing during an ease,
            // in a capture mode or without a camera.
            if (cam == null || stationShot != StationShotKind.Main || longMove > 0 || captureMode != WalkCapture.None) return;
            // The label gives the position, with z relative to the station, and the walking
            // camera's chosen candidate and its cost terms.
            meter.Frame(walkScene, cam.transform.position, cam.transform.rotation, 52f,
                16f / 9f, ground, walkCam.Yaw, walkCam.CutThisFrame || eased,
                walkCam.Changes, walkCam.LastChangeAt, "(" + ground.x.ToString("0.0", CultureInfo.InvariantCulture) + ", "
                + (ground.z - station.transform.position.z).ToString("0.0", CultureInfo.InvariantCulture) + ") " +
                $"{walkCam.Chosen} cost {walkCam.ChosenCost.total:0} (eye {walkCam.ChosenCost.eye:0} seen {walkCam.ChosenCost.seen:0} rider {walkCam.ChosenCost.rider:0} head {walkCam.ChosenCost.head:0} share {walkCam.ChosenCost.share:0})");
        }
        /// <summary>
        /// The name of whatever walk space item lies within the given gap of the walker, or
        /// "nothing".
        /// </summary>
        public string Touching(float within) => !Walking ? "not walking"
            : walkSpace.Gap(walker.Position, out string n) <= within ? n : "nothing";

        /// <summary>
        /// A one-line status of the walk for logs.
        /// </summary>
        public string WalkLine()
        {
            if (!Walking) return "not walking";
            return string.Format(CultureInfo.InvariantCulture,
                "at ({0:F2}, {1:F2}) heading {2:0} speed {3:0.00} m/s; touching {4}; camera {5:F2} m out; faults {6}{7}; camera in a solid {8} frames; rider hidden (longest {10} frames); steps {11}, drift max {12:0.0} mm, mean {13:0.0} mm",
                walker.Position.x, walker.Position.y, walker.Yaw, walker.Speed, Touching(0.02f),
                walkCam.Current, WalkFaults, WalkFaults > 0 ? " (" + WalkFaultWhere + ")" : "", CameraInSolidFrames, 0, HiddenLongest,
                walkPose != null ? walkPose.Steps : 0,
                walkPose != null ? walkPose.MaxDrift * 1000f : 0f,
                walkPose != null && walkPose.Steps > 0 ? walkPose.DriftSum / walkPose.Steps * 1000f : 0f);
        }

        // ---- the capture framings ----------------------------------------
        public WalkCapture CaptureMode => captureMode;
        /// <summary>
        /// True in any capture framing, including the board views.
        /// </summary>
        public bool WalkCaptureOn => captureMode != WalkCapture.None;
        private WalkCapture captureMode;
        private float captureYaw;
        /// <summary>
        /// Switching capture mode. Setting the same mode again does nothing, so its crowd and snap
        /// effects run only on an actual change.
        /// </summary>
        public void SetCapture(WalkCapture mode)
        {
            if (mode == captureMode) return;
            bool from = captureMode != WalkCapture.None;
            captureMode = mode;
            // The capture heading starts at the walker's heading when the mode changes.
            if (walker != null) captureYaw = walker.Yaw;
            // The four rider-framing modes hide the crowd; the board views and None show it.
            bool yawed = mode == WalkCapture.Side || mode == WalkCapture.Behind || mode == WalkCapture.Front || mode == WalkCapture.SideLeft;
            // In the rider-framing modes the crowd's bodies are hidden, so none
            // stands between the camera and the rider.
            if (station != null) foreach (var m in station.crowd)
                    if (m.body != null && m.body.gameObject.activeSelf == yawed)
                        m.body.gameObject.SetActive(!yawed);
            // Entering or leaving capture cuts the camera.
            if (from != (mode != WalkCapture.None)) snapNext = true;
        }
        /// <summary>
        /// The rider-framing captures stand 3.2 m from a point 0.95 m over his ground.
        /// </summary>
        public const float CaptureDistance = 3.2f;
        public const float CaptureHeight = 0.95f;
        /// <summary>
        /// The capture modes' frames; the board views measure the racked board's baked mesh on each
        /// call.
        /// </summary>
        private void FrameCapture(out Vector3 eye, out Vector3 look, out float fieldOfView)
        {
            // While he moves the framing follows his heading; standing, it
            // keeps the last one.
            if (walker.Speed > MoveTime) captureYaw = walker.Yaw;
            // The rider's left and forward are taken from the capture heading, not from the
            // walker's current one.
            Quaternion yaw = Quaternion.Euler(0f, captureYaw, 0f);
            Vector3 left = yaw * Vector3.right, fwd = yaw * Vector3.forward;
            fieldOfView = 40f;
            // The point the rider-framing views pass through: 0.95 m over the ground.
            Vector3 look0 = ground + Vector3.up * CaptureHeight;
            switch (captureMode)
            {
                // Eye 3.2 m behind the point and aim 5 m on from the eye, so the line of sight
                // runs through the point at its height and 1.8 m past it.
                case WalkCapture.Behind: // watching his back
                    eye = look0 - fwd * CaptureDistance; look = eye + fwd * 5f; break;
                case WalkCapture.SideLeft: // his other side
                    eye = look0 - left * CaptureDistance; look = eye + left * 5f; break;
                case WalkCapture.Front: // facing him
                    eye = look0 + fwd * CaptureDistance; look = eye - fwd * 5f; break;
                // Bounds are re-baked from the board mesh on each frame of this view.
                case WalkCapture.Board: // the whole board in its rack
                    BoardBounds(out Vector3 lo, out Vector3 hi);
                    Vector3 mid = (lo + hi) * 0.5f;
                    fieldOfView = 42f;
                    // From in front of the rack, a little up and toward the tail end.
                    eye = mid + new Vector3(0.1f, 0.1f, -2.3f); look = mid;
                    break;
                case WalkCapture.BoardTop: // its top end
                    BoardBounds(out Vector3 tlo, out Vector3 thi);
                    fieldOfView = 26f;
                    // Near the board's x face on the wall side, EyeClear under its top, halfway
                    // along z.
                    var topAt = new Vector3(tlo.x + 0.03f, thi.y - EyeClear, (tlo.z + thi.z) * 0.5f);
                    // The eye sits EyeClear out in x and 0.7 m back in z from that point.
                    eye = topAt + new Vector3(EyeClear, 0f, -0.7f);
                    look = topAt;
                    break;
                case WalkCapture.BoardTail: // its lower end, a little short of the tail
                    BoardBounds(out Vector3 tflo, out _);
                    fieldOfView = 30f;
                    // 10 cm in from the wall side, 2 cm over the lowest point, at the rack's z
                    // middle; RackCentreZ bakes the mesh again.
                    Vector3 tailAt = new Vector3(tflo.x + 0.1f, tflo.y + 0.02f, RackCentreZ());
                    eye = tailAt + new Vector3(EyeClear, 0.02f, -0.7f);
                    look = tailAt;
                    break;
                default: eye = look0 + left * CaptureDistance; look = eye - left * 5f; break; // Side
            }
        }

        /// A close view of one foot from its outer side, at the ankle over the
        /// sole, raised a little off the floor.
        public bool FeetView(int s, out Vector3 eye, out Vector3 look, out float fieldOfView, float lens = 26f)
        {
            // False, with zero vectors and the given lens, when there is no walk pose or no soles
            // were found.
            eye = look = Vector3.zero; fieldOfView = lens;
            if (walkPose == null || !walkPose.HasSoles) return false;
            Vector3 at = walkPose.Sole(s);
            Vector3 ankle = walkPose.Ankle(s);
            // Side and forward come from the walker's yaw, not the rider's facing.
            Vector3 side = Quaternion.Euler(0, walker.Yaw, 0) * Vector3.right;
            Vector3 fwd = Quaternion.Euler(0, walker.Yaw, 0) * Vector3.forward;
            // The target is at the ankle's x and z but the sole's height, 5 cm ahead along the
            // walker's forward.
            Vector3 on = new Vector3(ankle.x, at.y, ankle.z) + fwd * 0.05f;
            // Foot 0 is seen from 0.55 m to the walker's left, any other from 0.55 m to his right,
            // 7 cm up; the aim is 4.5 cm over the sole's height.
            eye = on + side * (s == 0 ? -0.55f : 0.55f) + Vector3.up * 0.07f;
            look = on + Vector3.up * 0.045f;
            return true;
        }

        public string Where()
        {
            // Bones 1 and 6, with zero vectors standing in when the rig isn't bound.
            Transform hips = Bone(1), head = Bone(6);
            return string.Format(CultureInfo.InvariantCulture,
                "ground {0:F2} yaw {1:0} hips {2:F2} head {3:F2} rest hips {4:F2}",
                ground, facing.eulerAngles.y,
                hips != null ? hips.position : Vector3.zero,
                head != null ? head.position : Vector3.zero,
                rig != null && rig.IsBound ? rig.Skeleton.restPos[1] : Vector3.zero);
        }

        // ---- holding and releasing the rider ------------------------------
        public static bool ShopWanted()
            => ShopRoot.Instance != null && Array.IndexOf(Environment.GetCommandLineArgs(), StreetFlag) < 0;

        /// <summary>
        /// Must run before any Hold; it caches the run's rider, body, rig, chase rig, camera and
        /// the board's markers.
        /// </summary>
        public void Init(RunManager run)
        {
            this.run = run;
            rider = run.rider;
            body = rider != null ? rider.GetComponent<Rigidbody>() : null;
            rig = rider != null ? rider.GetComponentInChildren<RiderRig>(true) : null;
            chase = run.cameraRig;
            // Without a chase rig the scene's main camera is used.
            cam = chase != null ? chase.GetComponent<Camera>() : Camera.main;
            boardRoot = rig != null ? rig.BoardRoot : null;
            if (boardRoot != null)
                foreach (Transform t in boardRoot.GetComponentsInChildren<Transform>(true))
                {
                    if (t.name == "Board_Nose") noseLocal = boardRoot.InverseTransformPoint(t.position);
                    else if (t.name == "Board_Tail") tailLocal = boardRoot.InverseTransformPoint(t.position);
                }
            // The street's ground check uses the rider's ground mask, or every layer when there is
            // no rider.
            streetGround = MenuHoldPose.GroundBelow(rider != null ? rider.groundMask.value : ~0);
            // The street pose is built once here and starts as the current hold.
            if (rig != null) hold = streetHold = new MenuHoldPose(rig, streetGround);
            // Decided once: later holds use the shop only if it was wanted at Init.
            useShop = ShopWanted();
            if (useShop && rig != null)
                shopHold = new MenuHoldPose(rig, new MenuHoldCheck.Ground(ShopRoot.Instance.Ground));
            // The wardrobe is made for the rider's transform and disposed in OnDestroy.
            if (rider != null) Wardrobe = new RiderWardrobe(rider.transform);
            Debug.Log("[Menu] stage: "
                + (rig != null && rig.IsBound ? "the rig's skeleton" : "no rig (the rider is not posed)")
                + ", board " + (boardRoot != null
                    ? "held upright at the right hand, placed by its own mesh (its flex bones, "
                      + (noseLocal - tailLocal).magnitude.ToString("0.00")
                      + " m apart, are not its ends; its length is said at the first hold)"
                    : "none")
                + ", wardrobe " + (Wardrobe != null ? Wardrobe.Found : "none")
                + (useShop
                    ? "; the menu stands in the shop (stand " + ShopRoot.Instance.Stand.ToString("F2") + ")"
                    : "; the menu stands on the street" + (ShopRoot.Instance != null ? " (-menuStreet)" : " (no shop in the scene)")));
        }

        /// <summary>
        /// A hold that goes to the shop when the shop is used.
        /// </summary>
        public void Hold(Transform spawn) => Hold(spawn, false);

        /// Holds the rider for the menu: in the shop when it is wanted, else on
        /// the street at the spawn point.
        public void Hold(Transform spawn, bool street)
        {
            // pushT -1 cancels any push-in, and the station is dropped before EndWalk, so the
            // station's crowd is not touched on the way out.
            Holding = true;
            pushT = -1f;
            spawnAt = spawn;
            station = null;
            EndWalk();
            // The shop is used only when wanted at Init and not overridden by street.
            shop = useShop && !street ? ShopRoot.Instance : null;
            if (rider != null)
            {
                // The shop's stand and menu facing, or the spawn point with its forward.
                if (shop != null) rider.ResetTo(shop.Stand, shop.MenuFacing * Vector3.forward);
                else rider.ResetTo(spawn.position, spawn.forward);
                // As in the station hold, controller off and body kinematic at rest.
                rider.enabled = false;
                if (body != null)
                {
                    body.linearVelocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                    body.isKinematic = true;
                }
            }
            // The chase rig is disabled so MoveCamera alone drives the camera.
            if (chase != null) chase.enabled = false;
            if (rig != null)
            {
                // The rig is stepped by Pose, and its springs restart from rest.
                rig.ManualStep = true;
                if (rig.springs != null) rig.springs.ResetState();
            }
            close = false;
            // In the shop the stand is used as given; the street projects the spawn's heading onto
            // the level plane and finds the ground below it.
            if (shop != null)
            {
                downhill = shop.MenuFacing;
                ground = shop.Stand;
                hold = shopHold;
            }
            else
            {
                StreetPlace(spawn);
                hold = streetHold;
            }
            // The rider faces downhill with no turn pending and no close-up.
            facing = facingGoal = downhill;
            yawVel = 0;
            longMove = 0;
            shot = Shot.Menu;
            // snapNext makes the first MoveCamera land on the frame instead of easing from the
            // last one.
            snapNext = true;
            // The shop's own look is set to its menu shot.
            if (shop != null) ShopLook.SetShot(ShopShotKind.Menu);
            // Pose with dt 0 applies the hold at once, without spring simulation.
            Pose(0);
            // The board's measured length is logged once per stage, the first time a hold reports
            // a positive length.
            if (!saidBoard && hold != null && hold.BoardLength > 0)
            {
                saidBoard = true;
                Debug.Log("[Menu] stage: the board held is " + hold.BoardLength.ToString("0.00")
                    + " m long by its mesh, standing on its tail on the snow, nose up");
            }
        }

        /// The street stand: facing the spawn's level heading, on the ground below it.
        private void StreetPlace(Transform spawn)
        {
            // The spawn's heading projected onto the level plane; a near-vertical forward falls
            // back to world forward.
            Vector3 flat = Vector3.ProjectOnPlane(spawn.forward, Vector3.up);
            downhill = Quaternion.LookRotation(flat.sqrMagnitude > 0.0001f ? flat.normalized : Vector3.forward, Vector3.up);
            facing = facingGoal = downhill;
            ground = spawn.position;
            int mask = rider != null ? rider.groundMask.value : ~0;
            // A ray from 3 m above the spawn straight down for 10 m, ignoring triggers, finds
            // ground from 3 m above to 7 m below the spawn; on a miss the spawn point itself is
            // kept.
            if (Physics.Raycast(spawn.position + Vector3.up * 3f, Vector3.down, out RaycastHit hit, 10f, mask, QueryTriggerInteraction.Ignore))
                ground = hit.point;
        }

        /// Lets the rider go into the run; the camera pushes in from the menu's
        /// frame to the chase camera.
        public void Release()
        {
            // Nothing happens unless a hold is active.
            if (!Holding) return;
            Holding = false;
            EndWalk();
            // The controller and the rig's automatic stepping come back, and the rig's state is
            // reset for the run.
            if (rider != null) rider.enabled = true;
            if (rig != null)
            {
                rig.ManualStep = false;
                rig.ResetState();
            }
            // From the shop or station, the stage goes back to the street spawn and computes the
            // street menu frame straight into camPos, camLook and fov, so the push-in starts from
            // the street view rather than the room's.
            if (shop != null || station != null)
            {
                shop = null;
                station = null;
                hold = streetHold;
                close = false;
                if (spawnAt != null) StreetPlace(spawnAt);
                Frame(Shot.Menu, out camPos, out camLook, out fov);
            }
            // The push-in starts from the last menu frame the camera held, or the street frame
            // just computed.
            pushFromPos = camPos;
            pushFromRot = Quaternion.LookRotation(camLook - camPos, Vector3.up);
            pushFromFov = fov;
            // The chase rig is turned back on, snapped to its place with its start move skipped,
            // and its pose kept as the push-in's target.
            if (chase != null)
            {
                chase.enabled = true;
                chase.Snap();
                chase.SkipStartMove();
                chasePos = chase.transform.position;
                chaseRot = chase.transform.rotation;
                haveChase = true;
            }
            // pushT 0 starts PushIn on the next LateUpdate, since Holding is now false.
            pushT = 0f;
        }

        /// <summary>
        /// Toggles the close-up beat; setting the same state again does nothing.
        /// </summary>
        public void SetClose(bool on)
        {
            if (on == close) return;
            close = on;
            // In the shop the turn eases: the goal comes from the shop, Turn smooths to it, and
            // longMove slows the camera for 0.9 s.
            if (shop != null)
            {
                facingGoal = shop.Facing(on);
                longMove = ShopMoveTime;
                return;
            }
            // On the street the turn is immediate, by CloseTurn (-80 degrees) about the vertical
            // from downhill, with a camera snap.
            facing = facingGoal = on ? Quaternion.AngleAxis(CloseTurn, Vector3.up) * downhill : downhill;
            snapNext = true;
            // The springs are reset so the sudden turn does not set the rig swinging.
            if (rig != null && rig.springs != null) rig.springs.ResetState();
        }

        public void Look(Shot s, bool cut)
        {
            // Sets the rider's shot; in the shop its value is also passed to the shop's look.
            shot = s;
            if (cut) snapNext = true;
            if (shop != null) ShopLook.SetShot((ShopShotKind)s);
        }

        /// <summary>
        /// Only while a push-in runs and a chase pose has been captured; each frame the chase rig
        /// is put back to the pose PushIn last read.
        /// </summary>
        private void Update()
        {
            // While pushing in, the chase camera's own update is held at its frame.
            if (pushT >= 0f && haveChase && chase != null) chase.transform.SetPositionAndRotation(chasePos, chaseRot);
        }

        private void LateUpdate()
        {
            // When a capture frame rate is set, scaled deltaTime follows it; otherwise unscaled
            // time keeps the menu moving when the time scale is zero.
            float dt = Time.captureDeltaTime > 0f ? Time.deltaTime : Time.unscaledDeltaTime;
            // While held, posing and camera run and the push-in waits; after release only the
            // push-in runs, and only until it ends.
            if (Holding)
            {
                Pose(dt);
                MoveCamera(dt);
                return;
            }
            if (pushT >= 0f) PushIn(dt);
        }

        /// <summary>
        /// The rider's right and forward from the current facing.
        /// </summary>
        private Vector3 Right => facing * Vector3.right;
        private Vector3 Forward => facing * Vector3.forward;

        private void Pose(float dt)
        {
            // While walking, the walk step replaces both the turn and the hold pose.
            if (Walking) { WalkStep(dt); return; }
            // The facing is turned before the hold is applied, so the pose uses this frame's
            // facing.
            Turn(dt);
            // Without a bound rig or a hold pose only the facing changes.
            if (rig == null || !rig.IsBound || hold == null) return;
            hold.Apply(ground, facing);
            // Springs are simulated only for positive dt, so Pose(0) sets the pose without any
            // motion.
            if (rig.springs != null && dt > 0) rig.springs.Simulate(dt);
        }

        /// Turns the rider toward his goal: eased in the shop, at once elsewhere.
        private void Turn(float dt)
        {
            // Nothing to do when the facing is already within 0.001 degrees of its goal.
            if (Quaternion.Angle(facing, facingGoal) < 0.001f) return;
            // Off the shop, or with a zero, negative or NaN dt, the facing jumps to its goal.
            if (!(dt > 0) || shop == null)
            {
                facing = facingGoal;
                yawVel = 0;
                return;
            }
            // In the shop the yaw eases with SmoothDampAngle over 0.225 s and is then snapped once
            // it is within 0.05 degrees, which ends the tail of the ease and clears its velocity.
            float yaw = Mathf.SmoothDampAngle(facing.eulerAngles.y, facingGoal.eulerAngles.y, ref yawVel, 0.225f, float.PositiveInfinity, dt);
            facing = Quaternion.Euler(0f, yaw, 0f);
            if (Quaternion.Angle(facing, facingGoal) < 0.05f)
            {
                facing = facingGoal;
                yawVel = 0;
            }
        }

        /// <summary>
        /// Null whenever there is no bound rig, so callers fall back to points measured from the
        /// ground.
        /// </summary>
        private Transform Bone(int i) => rig != null && rig.IsBound ? rig.Skeleton.bones[i] : null;

        /// Where a slot sits on the rider: the goggles at the head, the jacket
        /// at the chest, the board at the middle of its ends.
        public Vector3 Point(SlotKind k)
        {
            // Bones 6 and 4 serve as head and chest; each falls back to a fixed height over the
            // ground without a rig.
            Transform head = Bone(6), chest = Bone(4);
            switch (k)
            {
                case SlotKind.Goggles:
                    // The goggles point is 9 cm over and 10 cm forward of bone 6, else 1.7 m over
                    // the ground.
                    return head != null ? head.position + Vector3.up * 0.09f + Forward * 0.1f : ground + Vector3.up * 1.7f;
                case SlotKind.Jacket:
                    return chest != null ? chest.position + Forward * 0.12f : ground + Vector3.up * 1.35f;
                default:
                    // The midpoint of the board's nose and tail markers, turned into world space,
                    // plus 3 cm forward; without a board, 0.52 m right and 0.8 m up from the
                    // ground.
                    if (boardRoot != null)
                        return boardRoot.position + boardRoot.rotation * ((noseLocal + tailLocal) * 0.5f) + Forward * 0.03f;
                    return ground + Right * 0.52f + Vector3.up * 0.8f;
            }
        }

        private Vector3 FaceCentre
        {
            get
            {
                Transform head = Bone(6);
                // 10 cm over bone 6, or 1.7 m over the ground without a rig.
                return head != null ? head.position + Vector3.up * 0.1f : ground + Vector3.up * 1.7f;
            }
        }

        // ---- framing -----------------------------------------------------
        public Vector2 UnitsNow
        {
            get
            {
                // The menu's picture size, used only when both sides exceed one unit.
                Vector2 u = Units != null ? Units() : Vector2.zero;
                if (u.x > 1f && u.y > 1f) return u;
                // Otherwise 900 units tall at the camera's pixel aspect, or 16:9 when it has no
                // pixels. Example: 1920x1080 gives 1600x900.
                float aspect = cam != null && cam.pixelHeight > 0 ? (float)cam.pixelWidth / cam.pixelHeight : 16f / 9f;
                return new Vector2(900f * aspect, 900f);
            }
        }
        /// <summary>
        /// The designed frame for a shot before fitting: the shop's own frames, or fixed offsets
        /// from the rider on the street.
        /// </summary>
        public void Designed(Shot s, out Vector3 eye, out Vector3 look, out float fieldOfView)
        {
            // In the shop the shot's value is cast to ShopShotKind and the shop's frame is used
            // directly.
            if (shop != null) { shop.Frame((ShopShotKind)s, out eye, out look, out fieldOfView, out _); return; }
            switch (s)
            {
                case Shot.Menu:
                    // Street: the whole rider ahead, every slot in them and the
                    // board over the front arm, the rider small in the frame.
                    look = ground + Forward * 16f + Vector3.up * 0.4f - Right * 1.6f;
                    eye = ground - Forward * 2.7f + Vector3.up * 1.8f - Right * 0.75f;
                    // The street menu's eye stands 2.7 m behind, 1.8 m up and 0.75 m left of
                    // ground, looking 16 m ahead so the rider sits low and to one side.
                    fieldOfView = 52f;
                    break;
                case Shot.Goggles:
                    look = Point(SlotKind.Goggles);
                    eye = look + Forward * ShopMoveTime + Right * 0.22f + Vector3.up * 0.02f;
                    fieldOfView = 34f;
                    break;
                case Shot.Jacket:
                    look = Point(SlotKind.Jacket) - Vector3.up * 0.05f;
                    eye = look + Forward * 1.75f + Right * 0.35f + Vector3.up * 0.1f;
                    fieldOfView = 38f;
                    break;
                case Shot.Board:
                    look = Point(SlotKind.Board) + Vector3.up * 0.1f;
                    eye = look + Forward * 2.6f - Right * 0.2f + Vector3.up * 0.15f;
                    fieldOfView = 40f;
                    break;
                // Shot.Rider and any unlisted value land here: a view from 3.6 m in front, aimed 1
                // m over the ground.
                default:
                    look = ground + Vector3.up * 1f + Right * 0.2f;
                    eye = look + Forward * 3.6f + Right * 0.45f + Vector3.up * 0.25f;
                    fieldOfView = 40f;
                    break;
            }
        }
        /// What a shot centres, and its half sizes.
        public void Subject(Shot s, out Vector3 centre, out Vector3 half)
        {
            // A box around the shot's subject, half sizes in the rider's own axes (right, up,
            // forward); the fitting and Measure take facing along with it.
            switch (s)
            {
                case Shot.Goggles:
                    // The face with its goggles.
                    centre = Point(SlotKind.Goggles) - Vector3.up * 0.03f - Forward * 0.04f;
                    // The face box's depth half size is HairlineAboveHead, 0.13 m.
                    half = new Vector3(0.21f, 0.17f, HairlineAboveHead);
                    break;
                case Shot.Jacket:
                    centre = Point(SlotKind.Jacket) - Vector3.up * 0.04f;
                    // the clothed torso with its sleeves
                    half = new Vector3(0.38f, 0.34f, 0.18f);
                    break;
                case Shot.Board:
                    Vector3 bp = Point(SlotKind.Board);
                    // The board's box keeps its slot's horizontal place but is centred 0.8 m over
                    // the ground, half sizes 0.2 by 0.82 by 0.1.
                    centre = new Vector3(bp.x, ground.y + 0.8f, bp.z);
                    // Half sizes of the standing board.
                    half = new Vector3(0.2f, 0.82f, 0.1f);
                    Transform handT = Bone(6);
                    // Only in the shop, and only with bone 6 present, does the box grow.
                    if (shop != null && handT != null)
                    {
                        // In the shop the box also takes in the point 6 cm over
                        // that bone, combined in the rider's own frame and
                        // turned back out.
                        Quaternion inv = Quaternion.Inverse(facing);
                        // Both boxes are expressed in the rider's frame so their union stays
                        // aligned with his axes. The extra box has half sizes 0.15, 0.18, 0.15
                        // around 6 cm over bone 6, and the union's centre is turned back to the
                        // world.
                        Vector3 big = inv * (centre - ground);
                        Vector3 feel = inv * (handT.position + Vector3.up * 0.06f - ground);
                        Vector3 e = new Vector3(0.15f, 0.18f, 0.15f);
                        Vector3 lo = Vector3.Min(big - half, feel - e), hi = Vector3.Max(big + half, feel + e);
                        centre = ground + facing * ((lo + hi) * 0.5f);
                        half = (hi - lo) * 0.5f;
                    }
                    break;
                default:
                    // The shop's menu stance: centre 0.92 m up, 0.21 m right and 0.05 m forward of
                    // ground, with CaptureHeight (0.95) as the height's half size.
                    if (shop != null)
                    {
                        // The shop's menu stance.
                        centre = ground + Vector3.up * 0.92f + Right * 0.21f + Forward * 0.05f;
                        half = new Vector3(0.64f, CaptureHeight, 0.27f);
                        break;
                    }
                    centre = ground + Vector3.up * 0.98f + Right * 0.2f;
                    half = new Vector3(0.64f, 1f, 0.32f);
                    // PairWith is a world offset from the rider's ground that the box must also
                    // take in. Example: with facing at identity and PairWith (2, 0, 0), the centre
                    // moves 1 m in x and half x grows from 0.64 to 1.64, covering the paired point
                    // plus the same 0.64 margin.
                    if (PairWith != Vector3.zero)
                    {
                        // A paired point is framed with him: both in the shot.
                        Vector3 other = Quaternion.Inverse(facing) * PairWith;
                        centre += PairWith * 0.5f;
                        half += new Vector3(Mathf.Abs(other.x), Mathf.Abs(other.y), Mathf.Abs(other.z)) * 0.5f;
                    }
                    break;
            }
        }
        /// Where the camera stands, where it looks and its lens for a shot: in
        /// the station or the shop by their rooms, on the street by the
        /// designed frame fitted to the menu's free region.
        public void Frame(Shot s, out Vector3 eye, out Vector3 look, out float fieldOfView)
        {
            // The screen size is read once and used by every branch.
            Vector2 u = UnitsNow;
            // The station path wins over shot and shop alike.
            if (InStation) { FrameInStation(u, out eye, out look, out fieldOfView); return; }
            Designed(s, out eye, out look, out fieldOfView);
            // In the shop the designed frame only seeds FrameInShop's search.
            if (shop != null) { FrameInShop(s, u, ref eye, ref look, ref fieldOfView); return; }
            if (s == Shot.Menu)
            {
                // Without a menu region the designed street frame is used as it is.
                if (MenuRegion == null) return;
                Rect blocked = MenuRegion();
                Subject(Shot.Menu, out Vector3 centre, out Vector3 half);
                // FixedAim fits the stance box into the free region from the designed eye and aim.
                ShotFit.FixedAim(centre, half, facing, eye, look, fieldOfView, u, blocked, out eye, out look);
                // The eye is kept at least 0.6 m over the ground beneath it,
                // the aim raised with it -- fit first, then floor.
                int snowM = rider != null ? rider.groundMask.value : ~0;
                // A ray from 20 m above the eye down 40 m finds the ground under it; if the eye is
                // less than 0.6 m over that, eye and aim both rise by the shortfall. Example:
                // ground at 10.0 and eye at 10.3 lifts both by 0.3 m.
                if (Physics.Raycast(eye + Vector3.up * 20f, Vector3.down, out RaycastHit dn, 40f, snowM, QueryTriggerInteraction.Ignore)
                    && eye.y < dn.point.y + 0.6f) { float lift = dn.point.y + 0.6f - eye.y; eye += Vector3.up * lift; look += Vector3.up * lift; }
                return;
            }
            // Other street shots fit the roomiest free region; with no regions the designed frame
            // stands.
            Rect[] gaps = GapRegions != null ? GapRegions() : null;
            if (gaps == null || gaps.Length == 0) return;
            Subject(s, out Vector3 c, out Vector3 h);
            // other street shots: the roomiest of the free regions
            ShotFit.InRoomiest(c, h, facing, eye, look, fieldOfView, u, gaps,
                out eye, out look, out _);
        }

        /// The widest lens a shot may use.
        public const float MaxShopLens = 75f;
        /// <summary>
        /// The shop's main menu tries its near view first and the far one after.
        /// </summary>
        private readonly static ShopShotKind[] MenuViews = { ShopShotKind.Menu, ShopShotKind.MenuFar };
        private Quaternion facingGoal = Quaternion.identity;
        /// <summary>
        /// Keys of the last shop fit messages logged, as shot plus screen units, so each is logged
        /// once per screen size.
        /// </summary>
        private string saidView;
        private string saidUnfit;
        private Quaternion facing = Quaternion.identity;
        private Quaternion downhill = Quaternion.identity;
        /// <summary>
        /// The camera's current lens, eased by MoveCamera and the start of the push-in.
        /// </summary>
        private float fov = 50f;
        /// <summary>
        /// Consumed by the next MoveCamera, which then jumps to the wanted frame and clears the
        /// easing velocities.
        /// </summary>
        private bool snapNext = true;
        /// <summary>
        /// Seconds into the push-in, or -1 when none runs.
        /// </summary>
        private float pushT = -1f;

        /// <summary>
        /// Used as a speed threshold in FrameCapture, the minimum focus distance, and a minimum eye
        /// height over the shop floor.
        /// </summary>
        public const float MoveTime = 0.3f;
        /// <summary>
        /// The push-in's length in seconds.
        /// </summary>
        public const float PushInTime = 2.8f;
        /// <summary>
        /// Seconds of the slower camera ease in shop and station moves, set into longMove.
        /// </summary>
        public const float ShopMoveTime = 0.9f;
        /// <summary>
        /// A command-line argument that keeps the menu on the street even with a shop in the scene.
        /// </summary>
        public const string StreetFlag = "-menuStreet";
        /// <summary>
        /// The camera's normal smoothing time, used when no longer move is easing.
        /// </summary>
        private const float Smooth = 0.075f;
        /// <summary>
        /// The street close-up turn in degrees about the vertical.
        /// </summary>
        public const float CloseTurn = -80f;
        /// <summary>
        /// The margin kept between the eye and walls or solids.
        /// </summary>
        public const float EyeClear = 0.12f;
        /// <summary>
        /// Measure's face runs from HairlineAboveHead over bone 6 down to ChinBelowHead under it.
        /// </summary>
        public const float ChinBelowHead = 0.065f;
        public const float HairlineAboveHead = 0.13f;

        /// <summary>
        /// Static, so one value applies to every stage; while nonzero, the street menu box grows to
        /// take in this offset from the rider's ground.
        /// </summary>
        public static Vector3 PairWith;
        /// <summary>
        /// Callbacks from the menu; with MenuRegion or GapRegions null, fitting is skipped and the
        /// designed frame is used.
        /// </summary>
        public Func<Vector2> Units;
        public Func<Rect> MenuRegion;
        public Func<Rect[]> GapRegions;

        // ---- public API ---------------------------------------------------
        public bool Holding { get; private set; }
        public Shot Current => shot;
        public Camera Camera => cam;
        public RiderWardrobe Wardrobe { get; private set; }

        /// The menu stands in the shop.
        public bool InShop => shop != null;
        public ShopRoot Shop => shop;
        public bool UsesShop => useShop;
        public Quaternion FacingNow => facing;
        /// <summary>
        /// In the shop a new ground check is made on each read; on the street the one from Init is
        /// returned.
        /// </summary>
        public MenuHoldCheck.Ground GroundNow
            => shop != null ? new MenuHoldCheck.Ground(shop.Ground) : streetGround;

        /// The rider's facing for the normal or the close-up beat.
        public Quaternion FacingFor(bool closeUp)
            => shop != null ? shop.Facing(closeUp)
            : closeUp ? Quaternion.AngleAxis(CloseTurn, Vector3.up) * downhill : downhill;

        // ----- locals
        private RunManager run;
        /// <summary>
        /// The run's rider and its parts, all cached in Init and null when absent.
        /// </summary>
        private RiderController rider;
        private Rigidbody body;
        private RiderRig rig;
        /// <summary>
        /// The run's chase camera rig, disabled during holds and restored in Release.
        /// </summary>
        private CameraRig chase;
        private Camera cam;
        private Transform boardRoot;
        private MenuHoldPose hold;               // the pose currently standing
        private MenuHoldPose streetHold, shopHold; // each stage's pose, built once
        /// <summary>
        /// The street's ground check, made once in Init.
        /// </summary>
        private MenuHoldCheck.Ground streetGround;
        private ShopRoot shop;
        private bool useShop;
        /// <summary>
        /// The last street spawn, reused by Release to frame the street before the push-in.
        /// </summary>
        private Transform spawnAt;
        private Vector3 ground;
        private bool close;
        private Shot shot;
        /// <summary>
        /// The camera's eased position, aim and lens, with the SmoothDamp velocities that carry
        /// between frames.
        /// </summary>
        private Vector3 camPos, camLook, posVel, lookVel;
        private float fovVel;
        /// <summary>
        /// Where the push-in starts: the menu frame at Release.
        /// </summary>
        private Vector3 pushFromPos;
        private Quaternion pushFromRot;
        private float pushFromFov;
        /// <summary>
        /// The chase rig's pose at Release, updated on each frame of the push-in.
        /// </summary>
        private Vector3 chasePos;
        private Quaternion chaseRot;
        private bool haveChase;
        private bool saidBoard;

        /// Frames the camera spent inside a solid, and where.
        public int CameraInSolidFrames { get; private set; }
        /// <summary>
        /// Each distinct place the camera ended inside a solid, comma-joined.
        /// </summary>
        public string CameraInSolidWhere { get; private set; } = "";
        /// <summary>
        /// SmoothDampAngle's velocity for the shop turn.
        /// </summary>
        private float yawVel;

        // The board's ends in its own space, read from its Board_Nose and
        // Board_Tail markers when it has them.
        private Vector3 noseLocal = new Vector3(0, 0, 0.75f);
        private Vector3 tailLocal = new Vector3(0, 0, -0.75f);

        // ---- walked-shop state -------------------------------------------
        private float longMove;        // an easing move runs this long
        /// <summary>
        /// Searches the shop's views for the eye, aim and lens that fit the subject into its free
        /// region. The stages, in order: widen each view's lens until the eye stays in the room and
        /// out of solids; for the menu, widen with a fixed aim until the eye stands open; then take
        /// the widest lens along the longest line; and last, the least overshooting try, pulled
        /// back into the room.
        /// </summary>
        private void FrameInShop(Shot s, Vector2 units, ref Vector3 eye, ref Vector3 look,
            ref float fieldOfView)
        {
            // The subject's centre is both the aim for the menu fit and the target of the sight
            // checks.
            Subject(s, out Vector3 subject, out _);
            // The main menu tries its near view, then its far one; every other
            // shot its own view.
            ShopShotKind[] views = s == Shot.Menu ? MenuViews : new[] { (ShopShotKind)s };
            // The fallback: the try that ran least past its view's wall, with the view's eye and
            // back direction and the room's depth.
            Vector3 keepE = eye, keepL = look, keepBack = Vector3.back, stand = eye;
            float keepF = fieldOfView, least = float.MaxValue, room = 0f;
            // each view from its own lens up to the widest, the one that
            // overshoots the room least kept as the fallback
            for (int vi = 0; vi < views.Length; vi++)
            {
                // A view the shop can't frame is skipped.
                if (!shop.Frame(views[vi], out Vector3 v, out Vector3 w, out float naturalF, out _)) continue; // a view may be missing
                float wall = Mathf.Max(0, shop.Room(views[vi]));
                // As in the station: the unit direction from the subject to the view's eye,
                // defaulting to world back.
                Vector3 back = (v - subject).sqrMagnitude > 1e-6f ? (v - subject).normalized : Vector3.back;
                for (float f = naturalF; f <= MaxShopLens + 0.001f; f += 2.5f)
                {
                    FitShop(s, v, w, f, units, out Vector3 e, out Vector3 l);
                    // Positive means the fitted eye ended beyond the room's depth behind the
                    // view's eye.
                    float short0 = Vector3.Dot(e - v, back) - wall; // how far past the wall
                    // Accepted when it is not past the wall, InRoom holds, and there is no solid
                    // at the eye with a -EyeClear pad; the menu shot also needs a clear sight to
                    // the subject.
                    if (short0 <= 0.001f && InRoom(e) && shop.SolidAt(e, -EyeClear) < 0)
                    {
                        if (s != Shot.Menu || Sight(e, subject))
                        {
                            eye = e; look = l; fieldOfView = f;
                            // Only a success on the far view is logged, once per shot and screen
                            // size.
                            if (vi > 0 && saidView != s + "@" + units.ToString())
                            { saidView = s + "@" + units.ToString();
                                Debug.Log(string.Format(CultureInfo.InvariantCulture,
                                    "[Menu] shop shot {0} on {1:0}x{2:0}: the shop's {3} view, lens {4:0}", s, units.x, units.y, views[vi], f)); }
                            return;
                        }
                    }
                    // Every try counts toward the fallback, including those rejected for solids,
                    // room or sight.
                    if (short0 < least) { least = short0; keepE = e; keepL = l; keepF = f; keepBack = back; stand = v; room = wall; }
                }
            }
            // The main view with its aim held fixed, its lens widened until
            // the eye stands open in the room.
            if (s == Shot.Menu && MenuRegion != null && shop.Frame(ShopShotKind.Menu, out Vector3 v0, out Vector3 w0, out float f0, out _))
            {
                // Second stage, menu only: the Menu view's designed eye and aim stay as the
                // starting point while the lens widens.
                Subject(Shot.Menu, out Vector3 menuCentre, out Vector3 menuHalf);
                Rect region = MenuRegion();
                for (float pf = f0; pf <= MaxShopLens + 0.001f; pf += 2.5f)
                {
                    ShotFit.FixedAim(menuCentre, menuHalf, facing, v0, w0, pf, units,
                        region, out Vector3 e, out Vector3 l);
                    // OpenEye combines the room, solid and sight checks; the first lens that
                    // passes wins.
                    if (OpenEye(e, menuCentre)) { eye = e; look = l; fieldOfView = pf; return; }
                }
            }
            // Unfit at every lens: the widest lens along the longest line whose
            // eye stays in the room and out of the solids.
            float longest = -1f;
            // Third stage: each view at the widest lens, capped at its eye's distance to the
            // subject plus its room depth; the longest cap whose eye lands in the room and out of
            // solids wins.
            for (int vi = 0; vi < views.Length; vi++)
            {
                if (!shop.Frame(views[vi], out Vector3 v, out Vector3 w, out _, out _)) continue;
                float reach = Vector3.Distance(v, subject) + Mathf.Max(0, shop.Room(views[vi]));
                // A view no longer than the best found is not fitted at all.
                if (reach <= longest) continue;
                FitShop(s, v, w, MaxShopLens, units, out Vector3 e, out Vector3 l, reach);
                if (InRoom(e) && shop.SolidAt(e, -EyeClear) < 0)
                { longest = reach; keepE = e; keepL = l; keepF = MaxShopLens; }
            }
            // Logged once per shot and screen size, with how far the least overshoot still ran
            // past the wall.
            if (saidUnfit != s + "@" + units.ToString())
            { saidUnfit = s + "@" + units.ToString();
                Debug.Log(string.Format(CultureInfo.InvariantCulture,
                    "[Menu] shop shot {0} on {1:0}x{2:0}: the subject does not fit its free space with its margin from inside the room (it would need {3:0.00} m more); lens {4:0}, {5}",
                    s, units.x, units.y, least, keepF, longest > 0 ? "the longest line's eye at the room's end, the subject centred in its free space" : "the eye held in the room")); }
            // Either the longest line's eye or the least overshooting try.
            eye = keepE; look = keepL; fieldOfView = keepF;
            // A longest line found by the third stage is used as it is.
            if (longest > 0) return;
            // Otherwise the least-overshooting eye, pulled back to the room's
            // end and nudged forward out of any solid.
            float checkDist = Vector3.Dot(eye - stand, keepBack);
            // An eye past the room's depth is pulled back toward the subject by the excess.
            // Example: 1.5 m out along the back direction with a 1.0 m room moves eye and aim 0.5
            // m in.
            if (checkDist > room)
            {
                Vector3 pull = keepBack * (checkDist - room);
                eye -= pull; look -= pull;
            }
            // Up to 60 steps of 5 cm toward the aim while the eye is in a solid or out of the
            // room.
            for (int k = 0; k < 60 && (shop.SolidAt(eye, -EyeClear) >= 0 || !InRoom(eye)); k++)
            { Vector3 back0 = (look - eye).normalized * 0.05f; eye += back0; look += back0; }
        }

        /// Inside the room, clear of its walls and over its floor.
        private bool InRoom(Vector3 e)
            => e.x > shop.floorMin.x + EyeClear && e.x < shop.floorMax.x - EyeClear
            && e.z > shop.floorMin.y + EyeClear && e.z < shop.floorMax.y - EyeClear
            && e.y > shop.FloorY + MenuStage.MoveTime;

        /// Between the eye and the rider, nothing is between.
        private bool Sight(Vector3 e, Vector3 target)
        {
            // The same 23 interior samples as StationSight, against the shop's solids.
            for (int i = 1; i < 24; i++) if (shop.SolidAt(Vector3.Lerp(e, target, i / 24f), 0.001f) >= 0) return false;
            return true;
        }

        /// <summary>
        /// True only for an eye inside the floor's bounds less EyeClear, above the floor by
        /// MoveTime's value, out of solids, and with a clear sight to the target.
        /// </summary>
        private bool OpenEye(Vector3 e, Vector3 target)
        {
            if (e.x < shop.floorMin.x + EyeClear || e.x > shop.floorMax.x - EyeClear
                || e.z < shop.floorMin.y + EyeClear || e.z > shop.floorMax.y - EyeClear
                || e.y < shop.FloorY + MenuStage.MoveTime || shop.SolidAt(e, -EyeClear) >= 0) return false;
            for (int i = 1; i < 24; i++) if (shop.SolidAt(Vector3.Lerp(e, target, i / 24f), 0.001f) >= 0) return false;
            return true;
        }

        /// Fits a shot from a given eye and lens: the main menu into its free
        /// region, other shots into the roomiest free region, the eye no
        /// farther than maxDistance.
        private void FitShop(Shot s, Vector3 e0, Vector3 l0, float f, Vector2 units,
            out Vector3 eye, out Vector3 look, float maxDistance = float.PositiveInfinity)
        {
            // With no regions to fit into, the starting eye and aim are returned.
            eye = e0; look = l0;
            if (s == Shot.Menu)
            {
                if (MenuRegion == null) return;
                Rect blocked = MenuRegion();
                Subject(Shot.Menu, out Vector3 c, out Vector3 h);
                // The menu fit aims at the stance box's centre rather than at the given look.
                ShotFit.InGap(c, h, facing, e0, c, f, units, blocked, out eye, out look, maxDistance);
                return;
            }
            Rect[] gaps = GapRegions != null ? GapRegions() : null;
            if (gaps == null || gaps.Length == 0) return;
            Subject(s, out Vector3 ctr, out Vector3 half);
            // Other shots go to the roomiest gap, again aimed at their own centre, with the same
            // distance cap.
            ShotFit.InRoomiest(ctr, half, facing, e0, ctr, f, units, gaps, out eye, out look,
                out _, maxDistance);
        }

        /// The free region a shot is fitted into: the menu's own region, or
        /// the free region the designed frame fits best (none when nothing fits).
        public Rect RegionOf(Shot s)
        {
            // The menu's region, or an empty rect without the callback.
            if (s == Shot.Menu) return MenuRegion != null ? MenuRegion() : default;
            Rect[] gaps = GapRegions != null ? GapRegions() : null;
            if (gaps == null || gaps.Length == 0) return default;
            Designed(s, out Vector3 e0, out Vector3 l0, out float f0);
            Subject(s, out Vector3 c, out Vector3 half);
            // In the shop the fit starts aimed at the subject's centre, on the street at the
            // designed look; only the index of the chosen region is kept.
            ShotFit.InRoomiest(c, half, facing, e0, InShop ? c : l0, f0, UnitsNow, gaps, out _, out _,
                out int ri);
            // A negative index means no region fits, so an empty rect is returned.
            return ri >= 0 ? gaps[ri] : default;
        }

        /// The subject's box in the picture for a shot, and the face's height
        /// in it from hairline to chin.
        public bool Measure(Shot s, out Rect subject, out float faceHeight)
        {
            // Outputs stay empty and zero on a false return.
            subject = default;
            faceHeight = 0f;
            Vector2 u = UnitsNow;
            // Measures the same frame the camera aims for, before any easing.
            Frame(s, out Vector3 eye, out Vector3 look, out float f);
            Subject(s, out Vector3 c, out Vector3 h);
            // False when the subject's box can't be projected.
            if (!ShotFit.Bounds(eye, Quaternion.LookRotation(look - eye, Vector3.up), f, u, c, h, facing, out subject)) return false;
            Transform head = Bone(6);
            // Without bone 6 the box is still given, with the face height left at 0.
            if (head == null) return true;
            // The face height is the difference between the projected y of the chin point and the
            // hairline point, and stays 0 if either can't be projected.
            if (ShotFit.Project(eye, look, f, u,
                    head.position + Vector3.up * HairlineAboveHead, out _, out float tp)
                && ShotFit.Project(eye, look, f, u,
                    head.position - Vector3.up * ChinBelowHead, out _, out float bp))
                faceHeight = bp - tp;
            return true;
        }

        // ---- the camera ----------------------------------------------------
        private void MoveCamera(float dt)
        {
            // Drives the camera while held: it computes the wanted frame, snaps or eases to it,
            // draws it out of solids, and sets the focus and counters.
            if (cam == null) return;
            // The walking camera steps first, so Frame reads this frame's walking eye.
            if (Walking) WalkCameraStep(dt);
            Vector3 wantPos, wantLook;
            float wantF;
            Frame(shot, out wantPos, out wantLook, out wantF);
            // On the walking main view the wanted frame is taken directly each frame, unless a
            // longer move is easing.
            if (Walking && stationShot == StationShotKind.Main && longMove <= 0) snapNext = true;
            // A snap, or a zero or negative dt, jumps to the wanted frame and clears all easing
            // velocities.
            if (snapNext || dt <= 0)
            { camPos = wantPos; camLook = wantLook; fov = wantF; posVel = lookVel = Vector3.zero; fovVel = 0; snapNext = false; }
            else
            {
                // a crane's move eases more slowly; the take's framing tweens stay quick
                float smooth = (shop != null || station != null) && longMove > 0 ? 0.225f : Smooth;
                camPos = Vector3.SmoothDamp(camPos, wantPos, ref posVel, smooth, float.PositiveInfinity, dt);
                camLook = Vector3.SmoothDamp(camLook, wantLook, ref lookVel, smooth, float.PositiveInfinity, dt);
                fov = Mathf.SmoothDamp(fov, wantF, ref fovVel, smooth, float.PositiveInfinity, dt);
            }
            // longMove counts down by dt and ends the slower ease once it reaches zero.
            if (longMove > 0) longMove -= Mathf.Max(0, dt);
            // A camera that ends in a solid is drawn toward its target, a
            // quarter of the way at a time.
            const int follow = 12;
            Vector3 onSubject;
            // The pull target is the wanted eye, which the fit has already kept out of solids.
            onSubject = wantPos;
            // Each step covers a quarter of the remaining way. After all 12 steps, 0.75^12 = 0.032
            // of the distance is left.
            if (shop != null) for (int i = 0; i < follow && shop.SolidAt(camPos, -0.06f) >= 0; i++)
                    camPos = Vector3.Lerp(camPos, onSubject, 0.25f);
            if (station != null)
            {
                // The same pull in the station, with the walking camera's own limits also applied
                // while a move eases.
                for (int i = 0; i < follow && station.SolidAt(camPos, -0.06f) >= 0; i++)
                    camPos = Vector3.Lerp(camPos, onSubject, 0.25f);
                // While a move eases on the walk, the walking camera's limits hold too.
                if (Walking && longMove > 0)
                    for (int i = 0; i < follow && CameraBlocked(camPos); i++)
                        camPos = Vector3.Lerp(camPos, onSubject, 0.25f);
            }
            // The aim comes from the eased look point, not from the wanted one.
            cam.transform.SetPositionAndRotation(camPos, Quaternion.LookRotation(camLook - camPos, Vector3.up));
            cam.fieldOfView = fov;
            // The station's focus: 1.2 m over the walker's ground while walking, the stance box's
            // centre on the main view, otherwise the distance the station reports for its shot.
            if (station != null)
            {
                // The focus distance to the subject along the view.
                float plane;
                if (Walking && stationShot == StationShotKind.Main)
                    plane = Vector3.Dot(ground + Vector3.up * 1.2f - camPos, cam.transform.forward);
                else if (stationShot == StationShotKind.Main)
                    { Subject(Shot.Menu, out Vector3 fc, out _); plane = Vector3.Dot(fc - camPos, cam.transform.forward); }
                else
                { station.Frame(stationShot, out _, out _, out _, out plane); }
                // The focus is never set below MoveTime's value of 0.3.
                StationLook.SetFocus(Mathf.Max(MoveTime, plane));
                // The camera counts as in a solid with a 0.02 pad, and not during capture modes;
                // each new place is added to the list once.
                int inn = station.SolidAt(camPos, 0.02f);
                if (inn >= 0 && captureMode == WalkCapture.None)
                {
                    CameraInSolidFrames++;
                    string n = "station " + stationShot + " in " + (inn < station.solidNames.Length ? station.solidNames[inn] : "solid " + inn);
                    if (CameraInSolidWhere.IndexOf(n, StringComparison.Ordinal) < 0)
                        CameraInSolidWhere += (CameraInSolidWhere.Length > 0 ? ", " : "") + n;
                }
                // The meter sees the camera after it has been placed this frame.
                if (Walking) WalkSight();
            }
            if (shop != null)
            {
                // The shop focuses on the current shot's subject along the view, at no less than
                // 0.3, and is given the lens too.
                Subject(shot, out Vector3 subject, out _);
                // The shop's focus on the subject along the view.
                ShopLook.SetFocus(Mathf.Max(MoveTime,
                    Vector3.Dot(subject - camPos, cam.transform.forward)), fov);
                // The shop's solids are counted the same way as the station's.
                int inShop = shop.SolidAt(camPos, 0.02f);
                if (inShop >= 0)
                {
                    CameraInSolidFrames++;
                    string n = shot + " in " + (inShop < shop.solidNames.Length
                        ? shop.solidNames[inShop] : "solid " + inShop);
                    if (CameraInSolidWhere.IndexOf(n, StringComparison.Ordinal) < 0)
                        CameraInSolidWhere += (CameraInSolidWhere.Length > 0 ? ", " : "") + n;
                }
            }
        }

        /// After release: the camera eases from the menu's frame onto the
        /// chase camera over PushInTime.
        private void PushIn(float dt)
        {
            // Without a camera or chase rig the push-in is dropped.
            if (cam == null || chase == null) { pushT = -1f; return; }
            // The chase rig's pose is read fresh each frame, so the blend follows it as it moves.
            chasePos = chase.transform.position;
            chaseRot = chase.transform.rotation;
            float chaseFov = cam.fieldOfView;
            pushT += dt;
            // Normalised time, clamped to 0..1 over PushInTime.
            float t = Mathf.Clamp01(pushT / PushInTime);
            // Smootherstep, 6t^5 - 15t^4 + 10t^3, which starts and ends with zero speed and
            // acceleration. Example: t = 0.25 gives 0.104, and t = 0.5 gives 0.5.
            float s = t * t * t * (t * (t * 6f - 15f) + 10f);
            cam.transform.SetPositionAndRotation(Vector3.Lerp(pushFromPos, chasePos, s), Quaternion.Slerp(pushFromRot, chaseRot, s));
            cam.fieldOfView = Mathf.Lerp(pushFromFov, chaseFov, s);
            // On finishing, pushT -1 and haveChase false stop both PushIn and Update's pinning,
            // and the camera is left exactly on the chase pose.
            if (t >= 1f)
            {
                pushT = -1f;
                haveChase = false;
                cam.transform.SetPositionAndRotation(chasePos, chaseRot);
            }
        }

        // ---- the slot's tag placement -------------------------------------
        /// Where a slot's point falls in the current shot's picture, and where
        /// its tag goes, kept off the face and the given blocks.
        public bool PutPoint(SlotKind slot, Vector2 units, float tagW, Rect[] blocks, out float x, out float y, out float tagX, out float tagY)
        {
            // All outputs are zero on a false return.
            x = y = tagX = tagY = 0f;
            // False without a camera or with a screen side of one unit or less.
            if (cam == null || units.x <= 1f || units.y <= 1f) return false;
            Frame(shot, out Vector3 eye, out Vector3 look, out float f);
            // The slot's point is projected through the frame the camera is aiming for; false if
            // it can't be projected.
            if (!ShotFit.Project(eye, look, f, units, Point(slot), out x, out y)) return false;
            // The face's box in the picture: from under the chin to over the
            // crown, a shoulder's width across.
            Vector3 headAt = FaceCentre;
            // The face box's corners run from 0.16 m over FaceCentre down to 0.27 m under it, 0.15
            // m to each side along the rider's right.
            Vector3 head = Vector3.up * 0.16f, tip = Vector3.up * 0.27f, side = Right * 0.15f;
            float sx0 = float.MaxValue, sy0 = float.MaxValue, sx1 = float.MinValue, sy1 = float.MinValue;
            foreach (Vector3 corner in new[] { headAt + head + side, headAt + head - side, headAt - tip + side, headAt - tip - side })
                if (ShotFit.Project(eye, look, f, units, corner, out float cx, out float cy))
                { sx0 = Mathf.Min(sx0, cx); sx1 = Mathf.Max(sx1, cx); sy0 = Mathf.Min(sy0, cy); sy1 = Mathf.Max(sy1, cy); }
            // If no corner projects, the minimum stays above the maximum and an empty rect is
            // used.
            Rect covered = sx0 > sx1 ? default : Rect.MinMaxRect(sx0, sy0, sx1, sy1);
            // PutPlace picks the tag's spot from the point, the face box, the tag's width, the
            // screen and the given blocks.
            Vector2 tag = PutPlace.Tag(x, y, covered, tagW, units, blocks);
            tagX = tag.x;
            tagY = tag.y;
            return true;
        }

        private void OnDestroy()
        {
            // The wardrobe made in Init is disposed with the stage, if one was made.
            Wardrobe?.Dispose();
        }
    }
}
