using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using NorvaLor.Look;
using NorvaLor.Rig;
using UnityEngine;
using UnityEngine.Rendering;

namespace NorvaLor.Bails
{
    // a folding phone the rider takes out, holds up to the face and puts away again.
    [DefaultExecutionOrder(99), DisallowMultipleComponent]
    public sealed class RiderPhone : MonoBehaviour
    {
        public enum Step
        {
            Away,
            Reaching,
            Lifting,
            Held,
            Lowering,
            Stowing
        }

        public static readonly List<RiderPhone> All = new List<RiderPhone>();

        public RiderRig rig;
        public RiderController rider;

        // how long each part of the take lasts, and the phone's size: two halves that meet at a hinge.
        public float reach = 0.42f, dwell = 0.12f, lift = 0.7f, lower = 0.55f, stow = 0.4f;
        public float halfW = 0.072f, halfH = 0.15f, thick = 0.0064f, corner = 0.010f;
        public float hingeGap = 0.003f, bezel = 0.0035f;

        // where the held phone sits in front of the chest, and where the face it is turned to is.
        public float holdAhead = 0.36f, holdUp = 0.02f, holdSide = 0.06f, eyesUp = 0.09f, topUp = 0.75f, faceUp = 0.6f, faceOut = 0.02f;

        // and where it comes from: the breast pocket by the shoulder, out, up and forward,
        // with the hand swinging out by `arc` on the way to the face.
        public float pocketOut = 0.10f, pocketUp = 0.01f, pocketAhead = 0.03f, arc = 0.06f;

        // `seat` is how deep the mitten is under the back of the hand, `seatGap` the sliver between it
        // and the phone. In metres down the hand.
        public float seat = 0.090f, seatGap = 0.0015f;
        // `gripY`, when not negative, sets that depth outright; `gripUp` lifts the phone off the hand.
        public float gripY = 0.066f, gripUp = 0.09f;

        // how far the head turns to the phone, and how bright its screens glow.
        private bool measured;
        private bool wasRiding;
        public float look = 0.25f, glow = 1.15f;

        private OffscreenCapture capture;
        private int filmFrame;
        private int filmWritten;
        public static string FilmDir;

        // when not negative, each rider takes the phone out once and holds it this many seconds.
        public static float Demo = -1f;
        public float gripX, gripZ, gripPitch, gripYaw, gripRoll;
        public static string Tune;

        private RigSkeleton skel;
        private GameObject phone;
        private Transform pivot;
        private Material bodyMat;
        private readonly Material[] screenMat = new Material[2];
        private float clock;
        private float reachW;
        private float liftW;
        private float runClock;
        private float hurry = 1f;
        private float demoAt = -1f;
        private bool leftHand;

        public Step State { get; private set; }

        public bool Held { get { return State == Step.Held; } }

        public static RiderPhone Attach(RiderRig rig, RiderController rider)
        {
            RiderPhone p = rig.gameObject.AddComponent<RiderPhone>();
            p.rig = rig;
            p.rider = rider;
            if (!string.IsNullOrEmpty(Tune)) StrapIn.ApplyTune(p, Tune);
            return p;
        }

        // the phone attached to this rider, if any.
        public static RiderPhone For(RiderController r)
        {
            // Destroyed entries compare equal to null and are passed over.
            for (int a = 0; a < All.Count; a++)
                if (All[a] != null && All[a].rider == r) return All[a];
            return null;
        }
        /// <summary>
        /// The check keeps a re-enabled component from being listed twice.
        /// </summary>
        private void OnEnable() { if (!All.Contains(this)) All.Add(this); }
        private void OnDisable()
        {
            // A disabled component leaves nothing showing and starts from the pocket next time.
            All.Remove(this);
            Hide();
        }

        void OnDestroy() { if (phone != null) Destroy(phone); }

        // take out only from the pocket; put away from the hand, or straight back if it never got there.
        public void Take()
        {
            // A take already under way is not restarted.
            if (State != Step.Away) return;
            State = Step.Reaching;
            clock = 0f;
            hurry = 1f;
        }

        public void PutAway()
        {
            if (State == Step.Held || State == Step.Lifting) { State = Step.Lowering; clock = 0f; }
            else if (State == Step.Reaching)
            {
                // it never reached the hand: there is nothing to take back.
                State = Step.Stowing; clock = 0f;
            }
        }

        // each screen is painted with the texture it shows.
        public void SetScreens(Texture held, Texture other)
        {
            Make();
            if (held != null) { screenMat[0].SetTexture("_BaseMap", held); screenMat[0].SetTexture("_EmissionMap", held); }
            if (other != null) { screenMat[1].SetTexture("_BaseMap", other); screenMat[1].SetTexture("_EmissionMap", other); }
        }

        // a view `distance` in front of the held half's face, looking back at it the right way up.
        public bool ScreenView(float distance, out Vector3 position, out Quaternion rotation)
        {
            position = Vector3.zero; rotation = Quaternion.identity;
            if (phone == null || !phone.activeSelf) return false;
            Transform t = phone.transform;
            Vector3 f = t.position + t.right * (HeldSide * -(halfW + hingeGap) * 0.5f);
            position = f + t.forward * distance;
            // Looking back along the face with the phone's up keeps the screen upright in view.
            rotation = Quaternion.LookRotation(-t.forward, t.up);
            return true;
        }

        void Hide()
        {
            State = Step.Away;
            reachW = liftW = 0f;
            if (phone != null) phone.SetActive(false);
        }

        // t in 0..1: ease in and out, so the hand and the hold don't both start on the beat.
        static float Smooth(float x) { x = Mathf.Clamp01(x); return x * x * (3f - 2f * x); }
        static int Side(int part, bool left) { return RigSkeleton.SideBone(part, left); }

        void LateUpdate()
        {
            if (rig == null || rider == null || !rig.IsBound) return;
            bool riding = rider.isActiveAndEnabled;
            // The demo timing counts from each time riding starts again.
            if (riding && !wasRiding) runClock = 0f;
            wasRiding = riding;
            if (!riding) { if (State != Step.Away) Hide(); return; }
            var bail = BailRagdoll.For(rider);
            // Setting demoAt to -2 ends the demo for this component. Nothing here sets it back.
            if ((bail != null && bail.State != BailRagdoll.Phase.Off) || rider.State == RideState.Bailed)
            { if (State != Step.Away) Hide(); demoAt = -2f; return; }

            // demoAt is -1 before the demo take, the run time when it took the phone, and -2 once
            // it is done.
            if (Demo >= 0f && demoAt > -2f)
            {
                runClock += Time.deltaTime;
                // The demo takes the phone 1.8 s after riding starts, so the rider has settled
                // first.
                if (State == Step.Away && demoAt < 0f && runClock >= 1.8f) { Take(); demoAt = runClock; }
                else if (Held && runClock - demoAt >= reach + dwell + lift + Demo) { PutAway(); demoAt = -2f; }
            }

            if (State != Step.Away)
            {
                // Any state but idle or buttering puts the phone away at triple speed. PutAway
                // does nothing while Lowering or Stowing, so calling it every frame changes
                // nothing. hurry stays at 3 until the next Take.
                if (rider.State != RideState.Idle && rider.State != RideState.Buttering) { hurry = 3f; PutAway(); }
                // With hurry 3, the default 0.55 s lower plays in about 0.18 s.
                float dt = Time.deltaTime * hurry; clock += dt;
                switch (State)
                {
                    case Step.Reaching: reachW = Smooth(clock / reach);
                        // Reaching lasts reach + dwell, 0.54 s by default, with the hand still at
                        // the pocket for the last 0.12 s.
                        if (clock >= reach + dwell) { State = Step.Lifting; clock = 0f; } break;
                    case Step.Lifting: reachW = 1f; liftW = Smooth(clock / lift);
                        if (clock >= lift) { State = Step.Held; liftW = 1f; } break;
                    case Step.Held: reachW = 1f; liftW = 1f; break;
                    case Step.Lowering: liftW = 1f - Smooth(clock / lower);
                        // Lowering also waits dwell after liftW reaches 0, mirroring the pause at
                        // the pocket.
                        if (clock >= lower + dwell) { State = Step.Stowing; clock = 0f; liftW = 0f; } break;
                    case Step.Stowing: liftW = 0f; reachW = 1f - Smooth(clock / stow);
                        // Returning here skips Pose once the phone has already been hidden.
                        if (clock >= stow) { Hide(); return; } break;
                }
                skel = rig.Skeleton;
                Make(); Pose();
            }
        }

        float HeldSide { get; set; } = 1f; // which side of the hinge the held half is on this hold

        void Pose()
        {
            var b = skel.bones;

            // one hand for the whole take, chosen when it starts.
            if (State == Step.Reaching && clock <= Time.deltaTime * hurry * 1.5f)
                leftHand = Vector3.Dot(b[Side(6, true)].position - b[Side(6, false)].position, rider.transform.forward) < 0f;
            bool left = leftHand;
            int s = RigSkeleton.SideIndex(left);
            int hand = Side(3, left), uarm = Side(1, left), larm = Side(2, left), spine = 4;

            // bearings taken off the bones themselves: heading off the chest, up off the ground,
            // out off chest to shoulder.
            Vector3 dir = Vector3.ProjectOnPlane(b[spine].rotation * Quaternion.Inverse(skel.restRot[spine]) * Vector3.forward, Vector3.up).normalized;
            // A spine that points near straight up projects to almost nothing, so the rider's
            // heading is used instead.
            if (dir.sqrMagnitude < 0.5f) dir = rider.transform.forward;
            Vector3 up = Vector3.up;
            // out to the shoulder of the hand that takes it, so the grip is worn the same way on either hand.
            Vector3 shoulders = b[Side(4, left)].position;
            Vector3 across = Vector3.ProjectOnPlane(shoulders - b[1].position, up);
            across = Vector3.ProjectOnPlane(across, dir).normalized;
            // The fallback is mirrored for the left hand, so across still points out to the taking
            // side.
            if (across.sqrMagnitude < 0.5f) across = Vector3.Cross(up, dir) * (left ? -1f : 1f);

            Quaternion gloveRot = Quaternion.LookRotation(-up, across);
            // The palm offset is taken off so that the palm, not the bone origin, lands at the
            // pocket.
            Vector3 gloveHere = shoulders + across * (pocketOut + seat * 0.5f) + up * pocketUp + dir * pocketAhead
                                           - gloveRot * skel.palmOffset[s];

            // where the phone is held, where the eyes are, and which way the screen faces.
            Vector3 handPress = b[spine].position + dir * holdAhead + up * holdUp + across * holdSide;
            Vector3 faceEyes = b[6].position + up * eyesUp;
            Vector3 want = (b[6].position + up * faceUp + across * faceOut - handPress).normalized;

            // the long edge tilted up between the heading and straight up.
            Vector3 top = Vector3.ProjectOnPlane(dir * (1f - topUp) + up * topUp, want).normalized;
            Vector3 side = Vector3.Cross(top, want);

            // the held half is on the side of the hand that takes it.
            HeldSide = Vector3.Dot(side, across) >= 0f ? 1f : -1f;

            // hand and phone worn together: the held half's centre, off the hinge.
            Vector3 heldHere = handPress + side * (HeldSide * (halfW + hingeGap) * 0.5f);

            // where the hand has to be for its grip to land the phone there.
            Vector3 gripHere; Quaternion gripRot;
            GripLocal(s, left, out gripHere, out gripRot);
            Quaternion heldRot = Quaternion.LookRotation(want, top) * Quaternion.Inverse(gripRot);
            Vector3 toward = heldHere - heldRot * gripHere;

            // the mitten, from where it is to the pocket and from the pocket to the face.
            Quaternion restRot = b[hand].rotation;
            Quaternion want0 = gloveRot * Quaternion.Inverse(skel.handFrame[s]) * skel.restRot[hand];
            Quaternion want1 = heldRot * Quaternion.Inverse(skel.handFrame[s]) * skel.restRot[hand];
            // reachW blends from the current hand to the pocket, then liftW blends from the pocket
            // to the face. The sine swings the hand out by arc at mid-lift, 0.06 m at liftW 0.5,
            // and by nothing at either end.
            Vector3 to = Vector3.Lerp(Vector3.Lerp(b[hand].position, gloveHere, reachW), toward, liftW)
                         + across * (arc * Mathf.Sin(Mathf.PI * liftW));
            Quaternion want2 = Quaternion.Slerp(Quaternion.Slerp(restRot, want0, reachW), want1, liftW);
            // the elbow: from where it already points towards out, down and back once the hand has the phone.
            Vector3 swingTo = Vector3.Slerp((b[larm].position - (b[uarm].position + b[hand].position) * 0.5f).normalized,
                                            (across * 0.7f - up * 0.5f - dir * 0.5f).normalized, reachW);
            StrapIn.Swing(b[uarm], b[larm], b[hand], to, swingTo, skel.upperArm[s], skel.lowerArm[s]);
            b[hand].rotation = want2;
            // fingers open flat as the hand reaches.
            RiderRig.WriteFingers(skel, left, Mathf.Lerp(RiderRig.ReadFingerCurl(skel, left), 0f, reachW));

            if (liftW > 0f)
            {
                // the eyes: turn the head part of the way towards the phone.
                Vector3 G = b[6].rotation * Quaternion.Inverse(skel.restRot[6]) * Vector3.forward;
                // At full lift the head turns look of the way to the phone, a quarter with the
                // default.
                Quaternion look = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(G, handPress - faceEyes), this.look * liftW);
                Quaternion headWas = b[6].rotation;
                // the neck takes half of the turn, the head the whole of it.
                b[5].rotation = Quaternion.Slerp(Quaternion.identity, look, 0.5f) * b[5].rotation;
                b[6].rotation = look * headWas;
            }
            // This runs once per component. After it, seat only moves the pocket point unless
            // gripY is negative.
            if (!measured && reachW >= 1f && liftW > 0f) MeasureSeat(left);

            // the phone follows wherever the hand has gone.
            Quaternion here = b[hand].rotation * Quaternion.Inverse(skel.restRot[hand]) * skel.handFrame[s];
            Vector3 worn = b[hand].position + here * gripHere;
            Vector3 axis = here * gripRot * Vector3.forward;
            Vector3 spin = here * gripRot * Vector3.up;
            // shown only once the lift has begun, growing in from the pocket.
            bool show = liftW > 0.02f;
            if (phone.activeSelf != show) phone.SetActive(show);
            if (!show) return;
            phone.transform.SetPositionAndRotation(worn, Quaternion.LookRotation(axis, spin));
            // The phone grows from 0.55 to full size over the first 30% of the lift.
            phone.transform.localScale = Vector3.one * Mathf.Lerp(0.55f, 1f, Smooth(liftW / 0.3f));

            // and the phone unfolds over the second half of the lift.
            float f = Smooth((liftW - 0.4f) / 0.6f);
            // Folded, the other half is turned 180° about the hinge, to the side given by
            // HeldSide.
            pivot.localRotation = Quaternion.AngleAxis(HeldSide * 180f * (1f - f), Vector3.up);

            // both halves sit off the hinge.
            pivot.localPosition = new Vector3(-HeldSide * (halfW + hingeGap) * 0.5f, 0f, thick * 0.5f + 0.0006f);
            // Child 0 is the other half, because Half runs before the hinge bar is parented to the
            // pivot.
            pivot.GetChild(0).localPosition = new Vector3(-HeldSide * (halfW + hingeGap) * 0.5f, 0f, -(thick * 0.5f + 0.0006f));
        }

        // In the hand's own terms, where the phone's back centre should lie and which way it
        // points once it is being held.
        private void GripLocal(int s, bool left, out Vector3 pos, out Quaternion rot)
        {
            float dir = left ? -1f : 1f;
            // screen across the hand and flat to it.
            Quaternion flat = Quaternion.LookRotation(Vector3.down, Vector3.forward);
            // Yaw and roll are mirrored for the left hand, and pitch is not, so the same grip
            // values fit either hand.
            rot = Quaternion.Euler(gripPitch, gripYaw * dir, gripRoll * dir) * flat;
            // With gripY negative, the depth is seat + seatGap + half the thickness: 0.0947 m with
            // the defaults.
            float y = gripY >= 0f ? gripY : seat + seatGap + thick * 0.5f;
            pos = skel.palmOffset[s] + new Vector3(gripX * dir, -y, gripZ) + rot * Vector3.up * gripUp;
        }

        // Once, when the hand first has the phone: how deep the mitten is under the back of the hand,
        // measured off the baked mitten meshes within the phone's footprint.
        private void MeasureSeat(bool left)
        {
            measured = true;
            int s = RigSkeleton.SideIndex(left);
            int hand = Side(3, left);
            Transform h = skel.bones[hand];
            Quaternion t2l = Quaternion.Inverse(h.rotation * Quaternion.Inverse(skel.restRot[hand]) * skel.handFrame[s]);
            Vector3 gc; Quaternion gr;
            GripLocal(s, left, out gc, out gr);
            float depth = 0f; int n = 0;
            // The bake mesh is reused for every mitten and destroyed at the end of the loop.
            Mesh pad = new Mesh();
            var childRend = skel.characterRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            for (int i = 0; i < childRend.Length; i++)
            {
                var c = childRend[i];
                // LOD1 meshes are skipped so each mitten is counted once.
                if (c.sharedMesh == null || !c.name.StartsWith("Rider_Mittens", StringComparison.Ordinal)
                    || c.name.EndsWith("_LOD1", StringComparison.Ordinal)) continue;
                c.BakeMesh(pad, true);
                // BakeMesh with scale already applies the renderer's scale, so this matrix carries
                // only position and rotation.
                Vector3[] v = pad.vertices; Matrix4x4 l = Matrix4x4.TRS(c.transform.position, c.transform.rotation, Vector3.one);
                for (int j = 0; j < v.Length; j++)
                {
                    Vector3 p = t2l * (l.MultiplyPoint3x4(v[j]) - h.position);
                    // Only points within half the width or height of the phone, plus 10 mm, count.
                    if (Mathf.Abs(p.x - gc.x) > halfW * 0.5f + 0.010f || Mathf.Abs(p.z - gc.z) > halfH * 0.5f + 0.010f) continue;
                    // Only points below the hand frame and within 200 mm of it count.
                    if (p.y > 0f || p.y < -0.200f) continue;
                    depth = Mathf.Max(depth, -p.y); n++;
                }
            }
            Destroy(pad);
            // The default depth is kept if no point was found, or if the deepest lies within 5 mm.
            if (n > 0 && depth > 0.005f) seat = depth;
            Debug.Log("[Beats] phone: the mitten is " + (seat * 1000f).ToString("0") + " mm deep under the "
                      + (left ? "left" : "right") + " hand (" + n + " points)");
        }

        void Make()
        {
            // SetScreens calls this as well, so textures can be set before the first take.
            if (phone != null) return; // one per rider

            Shader lit = Shader.Find("Universal Render Pipeline/Lit");
            bodyMat = new Material(lit) { name = "Phone body" };
            bodyMat.SetColor("_BaseColor", new Color(0.085f, 0.090f, 0.100f));
            bodyMat.SetFloat("_Smoothness", 0.42f);
            // aluminium frame, so the edge catches the sun where the glass doesn't.
            bodyMat.SetFloat("_Metallic", 0.55f);

            Mesh slab = Slab(halfW, halfH, thick, corner, 6);
            Mesh glass = Face(halfW - 2f * bezel, halfH - 2f * bezel,
                              Mathf.Max(0.001f, corner - bezel), 6);

            phone = new GameObject("Rider phone");
            // The phone is not parented to the rig, so OnDestroy removes it by hand.
            phone.hideFlags = HideFlags.DontSave;

            Half(phone.transform, slab, glass, 0);

            pivot = new GameObject("hinge").transform;
            pivot.SetParent(phone.transform, false);
            Half(pivot, slab, glass, 1);

            // the hinge itself, a thin bar along it, because with the halves apart the gap reads
            // as a crack in the thing rather than where it folds.
            GameObject bar = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            // The primitive comes with a collider, and the hinge bar is meant only to be seen.
            Destroy(bar.GetComponent<Collider>());
            bar.name = "hinge bar"; bar.transform.SetParent(pivot, false);
            bar.transform.localPosition = new Vector3(0f, 0f, -(thick * 0.5f + 0.0006f));
            // The primitive is 2 units tall and 1 across, so the bar is 0.92 * halfH long and 0.9
            // * thick thick.
            bar.transform.localScale = new Vector3(thick * 0.9f, halfH * 0.46f, thick * 0.9f);
            bar.GetComponent<Renderer>().sharedMaterial = bodyMat;

            phone.SetActive(false);
        }

        void Half(Transform parent, Mesh slab, Mesh glass, int index)
        {
            GameObject half = new GameObject(index == 0 ? "held half" : "other half");
            half.transform.SetParent(parent, false);
            half.AddComponent<MeshFilter>().sharedMesh = slab;
            half.AddComponent<MeshRenderer>().sharedMaterial = bodyMat;

            GameObject screen = new GameObject("screen");
            screen.transform.SetParent(half.transform, false);
            // The screen sits 0.25 mm proud of the body face so the two surfaces don't fight in
            // depth.
            screen.transform.localPosition = new Vector3(0f, 0f, thick * 0.5f + 0.00025f);
            screen.AddComponent<MeshFilter>().sharedMesh = glass;

            Material m = new Material(Shader.Find("Universal Render Pipeline/Lit"))
            { name = "Phone screen " + index };
            Texture2D gfx = Plain(index);
            // lit by its own glow rather than the sun: a dark glossy base and the picture as emission,
            // with no global illumination and no shadows from it.
            m.SetColor("_BaseColor", new Color(0.02f, 0.02f, 0.02f));
            m.SetFloat("_Smoothness", 0.9f);
            m.EnableKeyword("_EMISSION");
            m.SetTexture("_EmissionMap", gfx);
            m.SetColor("_EmissionColor", Color.white * glow);
            m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            screenMat[index] = m;

            var r = screen.AddComponent<MeshRenderer>();
            r.sharedMaterial = m;
            r.shadowCastingMode = ShadowCastingMode.Off;
        }

        static Texture2D Plain(int index)
        {
            int w = 72, h = 152;
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false)
            { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear,
              name = "Phone screen plain " + index };

            // held screen: a dark-to-rose gradient, a warm card, lines of text and a round button.
            // other screen: a dark-to-teal gradient with rows of bars.
            Color top = new Color(0.05f, 0.06f, 0.16f);
            Color bottom = index == 0 ? new Color(0.55f, 0.20f, 0.42f) : new Color(0.12f, 0.30f, 0.46f);

            Color[] p = new Color[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    Color c = Color.Lerp(top, bottom, y / (float)h);
                    if (index == 0)
                    {
                        if (x >= 12 && x < 60 && y >= 82 && y < 130) c = Color.Lerp(c, new Color(1f, 0.78f, 0.45f), 0.85f);
                        if (x >= 12 && x < 60 && y >= 62 && y < 66) c = new Color(0.95f, 0.95f, 0.95f);
                        if (x >= 12 && x < 44 && y >= 52 && y < 55) c = new Color(0.7f, 0.7f, 0.75f);
                        if (x >= 12 && x < 60 && y >= 34 && y < 36) c = new Color(0.45f, 0.45f, 0.5f);
                        if (x >= 12 && x < 34 && y >= 34 && y < 36) c = new Color(1f, 0.85f, 0.5f);
                        if ((x - 36) * (x - 36) + (y - 18) * (y - 18) < 36) c = new Color(0.95f, 0.95f, 0.95f);
                    }
                    else
                    {
                        if (x >= 10 && x < 62 && y >= 20 && y < 136 && (y - 20) % 22 < 14)
                            c = Color.Lerp(c, Color.white, x < 24 ? 0.55f : 0.16f);
                    }
                    p[y * w + x] = c;
                }

            tex.SetPixels(p);
            // Marking the texture no longer readable frees its CPU-side copy of the pixels.
            tex.Apply(false, true);
            return tex;
        }

        // Rounded-rect outline as a closed strip of points, counter-clockwise from the front.
        static void Outline(float w, float h, float r, int seg, List<Vector2> o)
        {
            // The radius is capped so the straight edges never go negative.
            r = Mathf.Min(r, Mathf.Min(w, h) * 0.5f - 1e-4f);
            for (int corner = 0; corner < 4; corner++)
            {
                // The corners run top-right, top-left, bottom-left, bottom-right, sweeping 0° to
                // 360°. Each corner adds seg + 1 points: 28 for seg 6.
                float cx = (corner == 0 || corner == 3) ? 1f : -1f;
                float cy = corner < 2 ? 1f : -1f;
                Vector2 c = new Vector2(cx * (w * 0.5f - r), cy * (h * 0.5f - r));
                for (int i = 0; i <= seg; i++)
                {
                    float a = (corner * 90f + 90f * i / seg) * Mathf.Deg2Rad;
                    o.Add(c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r);
                }
            }
        }

        // adds the triangle wound so that it faces along `want`.
        static void Tri(List<int> tris, List<Vector3> v, int a, int b, int c, Vector3 want)
        {
            // Swapping two corners reverses the winding.
            if (Vector3.Dot(Vector3.Cross(v[b] - v[a], v[c] - v[a]), want) < 0f) { int s = b; b = c; c = s; }
            tris.Add(a); tris.Add(b); tris.Add(c);
        }

        // The screen, in its own plane at z = 0: centre-out fan, UVs that run across the face the way
        // it reads.
        static Mesh Face(float w, float h, float r, int seg)
        {
            var o = new List<Vector2>(); Outline(w, h, r, seg, o);
            var verts = new List<Vector3> { new Vector3(0f, 0f) };
            var uv = new List<Vector2> { new Vector2(0.5f, 0.5f) };
            var nrm = new List<Vector3> { Vector3.forward };
            foreach (var p in o)
            {
                // u runs against x because, seen from the front, +x is on the viewer's left.
                verts.Add(p); uv.Add(new Vector2(0.5f - p.x / w, p.y / h + 0.5f));
                nrm.Add(Vector3.forward);
            }
            var tris = new List<int>();
            // The modulo closes the fan back to the first outline point.
            for (int i = 0; i < o.Count; i++) Tri(tris, verts, 0, 1 + i, 1 + (i + 1) % o.Count, Vector3.forward);

            Mesh m = new Mesh { name = "Phone screen" };
            m.SetVertices(verts); m.SetNormals(nrm); m.SetUVs(0, uv); m.SetTriangles(tris, 0);
            m.RecalculateBounds(); return m;
        }

        // Half a phone body: one face on either side of the plane z = 0 joined by a ring with its own
        // normals, so the edge catches light.
        static Mesh Slab(float w, float h, float t, float r, int seg)
        {
            var o = new List<Vector2>(); Outline(w, h, r, seg, o);
            var verts = new List<Vector3>(); var nrm = new List<Vector3>(); var tris = new List<int>();

            int n = o.Count;
            for (int side = 0; side < 2; side++)
            {
                Vector3 nm = side == 0 ? Vector3.forward : Vector3.back;
                float z = side == 0 ? t * 0.5f : -t * 0.5f;
                int c = verts.Count;
                verts.Add(new Vector3(0f, 0f, z)); nrm.Add(nm);
                foreach (var p in o) { verts.Add(new Vector3(p.x, p.y, z)); nrm.Add(nm); }
                for (int i = 0; i < n; i++) Tri(tris, verts, c, c + 1 + i, c + 1 + (i + 1) % n, nm);
            }

            int ra = verts.Count;
            for (int i = 0; i < n; i++)
            {
                Vector2 prev = o[(i + n - 1) % n], p = o[i], next = o[(i + 1) % n];
                Vector2 d = (next - prev).normalized;
                Vector3 nm = new Vector3(d.y, -d.x, 0f); // right of the direction of travel = out of the outline
                // The outline encloses the origin, so a normal pointing back towards it is
                // flipped.
                if (Vector2.Dot(new Vector2(nm.x, nm.y), p) < 0f) nm = -nm;
                // The ring has its own vertices, not shared with the faces, so the edge keeps a
                // sideways normal and a hard crease.
                verts.Add(new Vector3(p.x, p.y, t * 0.5f)); nrm.Add(nm);
                verts.Add(new Vector3(p.x, p.y, -t * 0.5f)); nrm.Add(nm);
            }
            for (int i = 0; i < n; i++)
            {
                int a = ra + i * 2, b = ra + ((i + 1) % n) * 2;
                // The two end normals summed give the outward direction used to wind each quad.
                Vector3 nm = nrm[a] + nrm[b];
                Tri(tris, verts, a, b, a + 1, nm);
                Tri(tris, verts, b, b + 1, a + 1, nm);
            }

            Mesh m = new Mesh { name = "Phone half" };
            m.SetVertices(verts); m.SetNormals(nrm); m.SetTriangles(tris, 0);
            m.RecalculateBounds(); return m;
        }

        // Verification film: with FilmDir set, the first phone writes frames while it is out,
        //   from behind the shoulder:                              front/frame_NNNNN.jpg
        //   from around the hand:                                  handN/frame_NNNNN.jpg
        //   and at the screen:                                     push/frame_NNNNN.jpg
        private void Start()
        {
            // Only the first registered phone films. Start runs after OnEnable, so this component
            // is already in All.
            if (string.IsNullOrEmpty(FilmDir) || All.IndexOf(this) != 0) return;
            Directory.CreateDirectory(Path.Combine(FilmDir, "front"));
            Directory.CreateDirectory(Path.Combine(FilmDir, "push"));
            capture = new OffscreenCapture(960, 540);
            capture.Warm();
            StartCoroutine(Film());
        }

        IEnumerator Film()
        {
            var end = new WaitForEndOfFrame();
            float held = 0f;
            while (true)
            {
                yield return end;
                Camera cam = Camera.main;
                if (cam == null || State == Step.Away || skel == null) { held = 0f; continue; }
                // The hold time carries on through Lowering, so the push-in doesn't snap back as
                // the phone goes away.
                if (Held) held += Time.deltaTime; else if (State != Step.Lowering) held = 0f;
                // every other frame.
                if (filmFrame++ % 2 != 0) continue;

                var camT = cam.transform;
                Vector3 camPos = camT.position; Quaternion camRot = camT.rotation;
                float fov = cam.fieldOfView, near = cam.nearClipPlane;
                // Bone 4 is the same bone Pose uses as spine, giving the heading.
                var hand = skel.bones[4];
                Vector3 side = Vector3.ProjectOnPlane(hand.rotation * Quaternion.Inverse(skel.restRot[4]) * Vector3.forward,
                                                      Vector3.up).normalized;
                Vector3 across = Vector3.Cross(Vector3.up, side) * (leftHand ? -1f : 1f);
                string name = "frame_" + filmWritten.ToString("00000") + ".jpg";

                // from in front and to the side of the taking hand. The near plane is dropped so
                // the mitten close up is drawn.
                cam.nearClipPlane = 0.03f;
                cam.fieldOfView = 38f;
                Vector3 seat = hand.position + side * 1.7f + across * 0.9f + Vector3.up * 0.3f;
                camT.SetPositionAndRotation(seat, Quaternion.LookRotation(hand.position - Vector3.up * 0.08f - seat, Vector3.up));
                File.WriteAllBytes(Path.Combine(FilmDir, "front", name), capture.Render(cam, false).EncodeToJPG(92));

                // and from around the hand itself: one take per way round it.
                Vector3 ball = skel.bones[Side(3, leftHand)].position + Vector3.up * 0.04f;
                Vector3[] outs = { side, across, (side * 0.5f + Vector3.up).normalized,
                                   (-side * 0.6f + across * 0.6f + Vector3.up * 0.5f).normalized };
                cam.fieldOfView = 40f;
                for (int i = 0; i < outs.Length; i++)
                {
                    Directory.CreateDirectory(Path.Combine(FilmDir, "hand" + i));
                    camT.SetPositionAndRotation(ball + outs[i] * 0.5f,
                        Quaternion.LookRotation(-outs[i], Mathf.Abs(outs[i].y) > 0.8f ? side : Vector3.up));
                    File.WriteAllBytes(Path.Combine(FilmDir, "hand" + i, name), capture.Render(cam, false).EncodeToJPG(92));
                }

                // at the screen: the camera closes in on it over the first seconds of the hold.
                float push = Mathf.Lerp(0.5f, 0.16f, Smooth((held - 0.35f) / 1.3f));
                if (ScreenView(push, out Vector3 view, out Quaternion look))
                {
                    cam.fieldOfView = 46f;
                    camT.SetPositionAndRotation(view, look);
                    File.WriteAllBytes(Path.Combine(FilmDir, "push", name), capture.Render(cam, false).EncodeToJPG(92));
                }

                // The camera is restored so the game view is left as it was.
                camT.SetPositionAndRotation(camPos, camRot);
                cam.fieldOfView = fov; cam.nearClipPlane = near;
                filmWritten++;
            }
        }
    }
}
