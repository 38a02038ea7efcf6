/*
 * Drives secondary motion for bone chains whose names start with Sec_. Bind walks the skeleton and
 * groups consecutive same-named Sec_ bones into chains, caching their rest rotations and tip
 * directions. It then attaches garment settings parsed from garmentJson, orders the chains and
 * fits collision spheres and capsules from readable body meshes. Each LateUpdate, or a manual
 * Simulate call, re-bases state on the skeleton root and consumes time in fixed 120 Hz substeps.
 * Garment chains step through GarmentMath and hair chains through SpringMath against nearby
 * colliders, then the simulated points are written back as bone rotations. All positions are held
 * relative to simOrigin, so ComputeRest, UpdateColliders, WriteBones and the origin shift must
 * agree on it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace NorvaLor.Rig
{
    /// <summary>
    /// Secondary motion: springs the `Sec_` bone chains (hair, hood, dreads) and the garment
    /// chains described by chains.json through the same solver, each with its own preset and axes.
    ///
    /// It animates bone rotations in LateUpdate, which is after the Animator has written the
    /// pose, and keeps its spring state in world space relative to the skeleton root: each step
    /// computes where the tips would be at rest, springs toward that, and writes the result back
    /// as bone rotations.
    ///
    /// Wind is given by the caller every frame through SetWind; by default there is none.
    /// </summary>
    [DefaultExecutionOrder(95)]
    public class SpringChains : MonoBehaviour
    {
        /// <summary>
        /// Its world position is the simulation origin and Bind searches under it for bones; when
        /// null, this component's own transform serves for both.
        /// </summary>
        public Transform skeletonRoot;
        /// <summary>
        /// When set, LateUpdate does nothing and the caller advances time by calling Simulate
        /// directly.
        /// </summary>
        public bool manualStep;
        /// <summary>Multiplies the gravity term of the hair chains and the garment hold.</summary>
        public float gravityHold;
        /// <summary>
        /// Selects the air variants: hairAirHold or hoodAirHold scale hair gravity, the preset's
        /// airHold and airFall shape the garment terms, and the hood feels hoodAirGravity.
        /// </summary>
        public bool airborne;
        /// <summary>Extra downward gravity the hood chain feels while the character is airborne.</summary>
        public float hoodAirGravity;
        /// <summary>Root acceleration feedforward for the garment chains, world m/s^2.</summary>
        public Vector3 rootAcceleration;

        /// <summary>
        /// Simulated seconds advanced in whole substeps; garment gusts sample it, and ResetState
        /// zeroes it.
        /// </summary>
        private double simTime;

        /// <summary>
        /// Capacity of every collider array; fitting stops adding volumes at this count, and
        /// colliderMask bits are indexed by fitted collider slot, so it must stay within an int's
        /// bits.
        /// </summary>
        private const int MaxColliders = 8;
        /// <summary>
        /// Substep length of 1/120 s; frame time is consumed in whole multiples of it.
        /// </summary>
        private const float FixedStep = 1f / 120f;
        /// <summary>
        /// Upper bound on substeps per frame, passed to ConsumeSubsteps.
        /// </summary>
        private const int MaxSubsteps = 16;

        /// <summary>
        /// World point all spring state is measured from; Simulate shifts the state whenever
        /// Origin() has moved away from it.
        /// </summary>
        private Vector3 simOrigin;
        /// <summary>
        /// In solve order after Bind: garment chains first, then hair chains.
        /// </summary>
        private readonly List<Chain> chains = new List<Chain>();
        /// <summary>
        /// Volumes fitted from body meshes, stored in bone-local coordinates; when empty,
        /// UpdateColliders builds fixed default volumes instead.
        /// </summary>
        private readonly List<FittedCollider> fitted = new List<FittedCollider>();
        /// <summary>
        /// Found by exact name in Bind and used only for the default colliders.
        /// </summary>
        private Transform head, neck, upperChest, hips, shoulderL, shoulderR;
        /// <summary>
        /// Origin-relative volumes rebuilt by UpdateColliders each frame from the current bone
        /// transforms.
        /// </summary>
        private readonly SpringSphere[] spheres = new SpringSphere[MaxColliders];
        private readonly SpringCapsule[] capsules = new SpringCapsule[MaxColliders];
        /// <summary>
        /// Broad-phase results for one hair chain, overwritten for each chain in turn.
        /// </summary>
        private readonly SpringSphere[] nearSpheres = new SpringSphere[MaxColliders];
        private readonly SpringCapsule[] nearCapsules = new SpringCapsule[MaxColliders];
        /// <summary>
        /// The fitted slot each sphere or capsule came from, or -1 for a default volume, so a
        /// chain's colliderMask bit can be tested against it.
        /// </summary>
        private readonly int[] sphereSrc = new int[MaxColliders];
        private readonly int[] capsuleSrc = new int[MaxColliders];
        /// <summary>
        /// Index into fitted of the hood sphere, or -1; UpdateColliders can mark that sphere to
        /// always push.
        /// </summary>
        private int hoodCollider = -1;
        private int sphereCount, capsuleCount;
        /// <summary>
        /// Frame time left below one FixedStep, carried into the next Simulate.
        /// </summary>
        private float accumulator;
        /// <summary>
        /// bound turns true only when a Bind has run to its end; bindAttempted keeps Simulate and
        /// ResetState from binding on their own more than once.
        /// </summary>
        private bool bound, bindAttempted;
        /// <summary>
        /// Set by SetWind and cleared when Simulate consumes it, so the caller must set wind again
        /// every frame or the chains see none.
        /// </summary>
        private SpringWind pendingWind;
        /// <summary>
        /// Overrides are remembered so that chains created by later binds receive the values set
        /// before them.
        /// </summary>
        private bool dreadOverride;
        private SpringParams dreadParams;
        private bool hoodOverride;
        private SpringParams hoodParams;
        /// <summary>
        /// Whether hair chains that are neither the hood nor a dread get carryPull; BuildChain
        /// applies it again on every bind.
        /// </summary>
        private bool otherCarryPull;

        /// <summary>
        /// Stored into SpringWind by SetWind and written again into the frame's wind inside
        /// Simulate, so a change takes effect on the next step.
        /// </summary>
        public float windScale = 1f;
        /// <summary>
        /// How far, from 0 to 1, hair gravity turns from world up toward the parent bone's
        /// bind-relative up.
        /// </summary>
        public float gravityHoldFrame = 1f;
        /// <summary>
        /// Multiplies every fitted collider radius each frame; zero or less leaves no fitted volume
        /// in the collision set.
        /// </summary>
        public float colliderScale = 1f;
        /// <summary>
        /// Passed unchanged to every hair SpringMath.Step call.
        /// </summary>
        public float relativeVelocityScale = 1f;
        /// <summary>
        /// Set by Bind when in-chain segments follow their parent's +Y closely; BuildChain then
        /// points each last bone's tip along its own +Y.
        /// </summary>
        private bool useBoneAxis;
        /// <summary>
        /// Milliseconds of wall time the last Simulate spent on hair and on garment chains,
        /// converted from Stopwatch ticks.
        /// </summary>
        public float LastHairMs { get; private set; }
        public float LastGarmentMs { get; private set; }
        public int GarmentChainCount { get; private set; }
        /// <summary>
        /// Mean cosine between in-chain segments and their parent's +Y; NaN until a bind finds at
        /// least one segment.
        /// </summary>
        public float BoneAxisAgreement { get; private set; } = float.NaN;
        /// <summary>
        /// The chains.json text parsed by SetUpGarments; left empty, no chain takes the garment
        /// path.
        /// </summary>
        [TextArea(1, 4)] public string garmentJson = "";
        public int GarmentFileVersion { get; private set; }
        public string GarmentReport { get; private set; } = "no garment chains";
        public string ColliderReport { get; private set; } = "not bound";
        // hoodHoldFrame and hoodAirHold are NaN by default: unset, the hood falls back to
        // gravityHoldFrame and hairAirHold like the other hair chains.
        public float hairAirHold = 1f;
        public float hoodHoldFrame = float.NaN;
        public float hoodAirHold = float.NaN;
        /// <summary>
        /// When true, UpdateColliders marks the fitted hood sphere with always.
        /// </summary>
        public bool hoodAlwaysPush = true;

        /// <summary>
        /// Same fallback as Bind's root choice, so origin and bone search use the same transform.
        /// </summary>
        Vector3 Origin() => skeletonRoot != null ? skeletonRoot.position : transform.position;

        public int ChainCount => chains.Count;
        public bool IsBound => bound;

        void LateUpdate()
        {
            // Manual mode leaves all stepping to the caller.
            if (manualStep) return;
            Simulate(Time.deltaTime);
        }

        public void SetWind(Vector3 relativeWind, Vector3 rootVelocity)
        {
            // A non-finite vector clears the wind rather than letting NaN or infinity reach the
            // solver.
            if (!RigMath.IsFinite(relativeWind) || !RigMath.IsFinite(rootVelocity))
            {
                pendingWind = default;
                return;
            }
            pendingWind = SpringWind.Make(relativeWind, rootVelocity, windScale);
        }

        /// <summary>The dread chains' coefficient set, applied to every dread chain now and
        /// to the ones built by later binds.</summary>
        public void SetDreadParams(SpringParams p)
        {
            dreadOverride = true;
            dreadParams = p;
            for (int i = 0; i < chains.Count; i++)
            {
                // Chain names are the bone name after Sec_ without its trailing index, so
                // Sec_Dread_03 gives a name starting with Dread; the prefix test is ordinal.
                if (chains[i].name != null && chains[i].name.StartsWith("Dread", StringComparison.Ordinal))
                {
                    chains[i].state.param = p;
                }
            }
        }

        /// <summary>
        /// Switches carryPull for hair chains other than the hood and dreads and remembers it for
        /// later binds; garment chains are skipped since their coefficients come from presets.
        /// </summary>
        public void SetOtherHairCarryPull(bool on)
        {
            otherCarryPull = on;
            for (int i = 0; i < chains.Count; i++)
            {
                Chain c = chains[i];
                if (c.garment == null && !c.isHood && !c.name.StartsWith("Dread", StringComparison.Ordinal))
                {
                    // SpringParams is a struct: change the field on a local copy and write
                    // the copy back, or the write is to a temporary the state never sees.
                    SpringParams p = c.state.param;
                    p.carryPull = on;
                    c.state.param = p;
                }
            }
        }

        /// <summary>
        /// Replaces the coefficients of every hood chain, on the garment or hair path, and keeps
        /// them for BuildChain on later binds.
        /// </summary>
        public void SetHoodParams(SpringParams p)
        {
            hoodOverride = true;
            hoodParams = p;
            for (int i = 0; i < chains.Count; i++)
            {
                if (chains[i].isHood) chains[i].state.param = p;
            }
        }

        /// <summary>
        /// Same effect as not calling SetWind before the next step.
        /// </summary>
        public void ClearWind() => pendingWind = default;

        /// <summary>Put every bone back at its rest rotation and position, then bind again.</summary>
        public void BindAtRest()
        {
            // Restoring the cached rest pose first makes Bind measure segment directions, lengths
            // and parent rotations from rest rather than from the animated pose.
            for (int i = 0; i < chains.Count; i++)
            {
                for (int b = 0; b < chains[i].bones.Length; b++)
                    if (chains[i].bones[b] != null) chains[i].bones[b].localRotation = chains[i].restLocalRot[b];
                // Only the first bone's local position is restored because only lift chains move a
                // bone's position, and they move the first one.
                if (chains[i].bones.Length > 0 && chains[i].bones[0] != null)
                    chains[i].bones[0].localPosition = chains[i].restLocalPos0;
            }
            Bind();
        }

        /// <summary>Find the Sec_ chains under the skeleton, cache the rest pose and each
        /// chain's rest tip directions, set up the garment chains and build auto-fitted
        /// colliders from the body meshes. Re-run when a new form is applied.</summary>
        public void Bind()
        {
            // Marked before any work so Simulate and ResetState do not bind again; bound stays
            // false until every step below has run.
            bindAttempted = true;
            bound = false;
            // Chains are rebuilt from scratch, so all per-chain spring and garment state is
            // discarded.
            chains.Clear();
            head = neck = upperChest = hips = shoulderL = shoulderR = null;
            Transform root = skeletonRoot != null ? skeletonRoot : transform;
            simOrigin = Origin();
            // Inactive transforms are included, so hidden bones still form chains.
            Transform[] first = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < first.Length; i++)
            {
                Transform t = first[i];
                string n = t.name;
                // Exact-name matches for the default colliders; if a name occurs twice, the later
                // transform wins.
                if (n == "Head") head = t;
                else if (n == "Neck") neck = t;
                else if (n == "UpperChest") upperChest = t;
                else if (n == "Hips") hips = t;
                else if (n == RigNames.Side("Shoulder", true)) shoulderL = t;
                else if (n == RigNames.Side("Shoulder", false)) shoulderR = t;
            }
            double agree = 0; int agrees = 0;
            Transform[] all = first;
            for (int i = 0; i < all.Length; i++)
            {
                Transform t = all[i];
                // Only a Sec_ bone whose parent is a Sec_ bone of the same chain counts, so each
                // sample is one in-chain segment.
                if (!IsSecondary(t.name) || t.parent == null || !IsSecondary(t.parent.name) ||
                    ChainNameOf(t.name) != ChainNameOf(t.parent.name)) continue;
                Vector3 seg = t.position - t.parent.position;
                // Near-zero segments have no defined direction and are skipped.
                if (seg.sqrMagnitude < 1e-10f) continue;
                agree += Vector3.Dot(seg.normalized, t.parent.up);
                agrees++;
            }
            // How well the chain segments follow their parent bone's +Y axis; when they
            // do, the last bone of each chain is taken to point along its own +Y.
            BoneAxisAgreement = agrees > 0 ? (float)(agree / agrees) : float.NaN;
            // A mean cosine above 0.97 is roughly 14 degrees of mean deviation or less; for
            // example 0.98 turns the mode on, while NaN with no segments leaves it off.
            useBoneAxis = agrees > 0 && BoneAxisAgreement > 0.97f;
            Transform[] second = all;
            // A chain starts at each Sec_ bone whose parent is not a bone of the same chain;
            // BuildChain walks down from that bone.
            for (int i = 0; i < second.Length; i++)
            {
                Transform t = second[i];
                if (!IsSecondary(t.name)) continue;
                bool parentIsChain = t.parent != null && IsSecondary(t.parent.name) &&
                                     ChainNameOf(t.parent.name) == ChainNameOf(t.name);
                if (parentIsChain) continue;
                Chain c = BuildChain(t);
                if (c != null) chains.Add(c);
            }
            // Order matters: garments need built chains, SortChains splits groups by garment, and
            // FitColliders reads garment and rest state to set each chain's collider mask.
            SetUpGarments(root);
            SortChains();
            FitColliders(root);
            bound = true;
            // ResetState snaps every chain onto the current pose and writes the bones once.
            ResetState();
        }

        /// <summary>The largest deviation of any chain bone from its rest rotation, in degrees,
        /// and the bone it is on.</summary>
        public float MaxRestDeviationDeg(out string where)
        {
            // Compares current local rotations with the cached rest rotations over every bone of
            // every chain; with no chains it returns 0 and an empty name.
            float deg = 0f;
            where = "";
            for (int i = 0; i < chains.Count; i++)
            {
                Chain c = chains[i];
                for (int b = 0; b < c.bones.Length; b++)
                {
                    float d = Quaternion.Angle(c.bones[b].localRotation, c.restLocalRot[b]);
                    if (d > deg) { deg = d; where = c.bones[b].name; }
                }
            }
            return deg;
        }

        /// <summary>The chains with the largest rest deviation, worst first, at most max of them.</summary>
        public string DescribeRestDeviation(int max)
        {
            // One entry per chain with its worst bone angle, printed with one decimal, as in Hair
            // 12.3.
            var worst = new List<KeyValuePair<string, float>>();
            for (int i = 0; i < chains.Count; i++)
            {
                float d = 0f;
                for (int b = 0; b < chains[i].bones.Length; b++)
                    d = Mathf.Max(d, Quaternion.Angle(chains[i].bones[b].localRotation, chains[i].restLocalRot[b]));
                worst.Add(new KeyValuePair<string, float>(chains[i].name, d));
            }
            // Descending by angle; List.Sort is not stable, so equal angles may come out in either
            // order.
            worst.Sort((x, y) => y.Value.CompareTo(x.Value));
            StringBuilder sb = new StringBuilder();
            // A max of zero or less yields an empty string.
            for (int i = 0; i < worst.Count && i < max; i++)
                sb.Append(i > 0 ? ", " : "").Append(worst[i].Key).Append(' ')
                  .Append(worst[i].Value.ToString("0.0", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        public int BoneCount
        {
            get
            {
                // Recounted on every read by summing each chain's bone array.
                int n = 0;
                for (int i = 0; i < chains.Count; i++) n += chains[i].bones.Length;
                return n;
            }
        }

        /// <summary>Garment chains: the chains named in chains.json (and the hood, which the
        /// file does not name) get their limits, axes, presets and per-link air factors from
        /// the file and the presets, and a report line each.</summary>
        void SetUpGarments(Transform root)
        {
            // Reset before the early returns so an empty or unreadable file reports zero garment
            // chains.
            GarmentChainCount = 0;
            GarmentFileVersion = 0;
            if (string.IsNullOrEmpty(garmentJson))
            {
                GarmentReport = "no chains.json baked into the scene: no garment chains";
                return;
            }
            GarmentRigFile file;
            // A parse failure is logged and leaves every chain on the hair path.
            try { file = GarmentRigFile.Parse(garmentJson); }
            catch (Exception e)
            {
                GarmentReport = "chains.json could not be read: " + e.Message;
                Debug.LogError("[SpringChains] " + GarmentReport);
                return;
            }
            GarmentFileVersion = file.version;
            StringBuilder sb = new StringBuilder();
            sb.Append("chains.json version ").Append(file.version)
              .Append(string.IsNullOrEmpty(GarmentPresets.OverridePath) ? "" :
                      "; presets overridden by " + GarmentPresets.OverridePath).Append('\n');
            // matched numbers the garment chains in order; that index later seeds each chain's
            // gusts.
            int matched = 0;
            float maxAgreeDeg = 0;
            HashSet<string> seenChains = new HashSet<string>();
            // Chains match definitions by chain name; unmatched chains stay hair, except the hood,
            // which gets a synthesized definition.
            for (int i = 0; i < chains.Count; i++)
            {
                Chain c = chains[i];
                GarmentChainDef def = file.Find(c.name);
                if (def == null)
                {
                    if (!c.isHood) continue;
                    def = HoodDef(c, file);
                }
                else
                {
                    // Records file entries that found a bone chain so the rest can be reported
                    // after the loop.
                    seenChains.Add(def.chain);
                }
                int n = c.bones.Length;
                GarmentChainState g = new GarmentChainState(n) {
                    kind = def.kind, index = matched++, restPrev = new Vector3[n],
                    preset = GarmentPresets.For(def.kind, c.name),
                };
                // A bone-count mismatch only adds a note; the per-link arrays below are sized by
                // the skeleton's count.
                if (def.bones.Length != n)
                    sb.Append("  NOTE ").Append(def.name).Append(": chains.json names ")
                      .Append(def.bones.Length).Append(" bones, the skeleton has ").Append(n).Append('\n');
                if (!string.IsNullOrEmpty(def.parent) && def.parent != c.parent.name)
                    sb.Append("  NOTE ").Append(def.name).Append(": parent in chains.json ")
                      .Append(def.parent).Append(", in the FBX ").Append(c.parent.name).Append('\n');
                // The file's length for the last bone replaces the measured one when it is set.
                if (n > 0 && def.length.Length >= n && !float.IsNaN(def.length[n - 1]) &&
                    def.length[n - 1] > 0.005f)
                    c.state.length[n - 1] = def.length[n - 1];
                // Summed again because the last link may have just been replaced; BuildChain only
                // estimated it, from the previous bone or as 0.07 m for a single bone.
                c.totalLength = 0f;
                for (int k = 0; k < n; k++) c.totalLength += c.state.length[k];
                // A limit table shorter than the chain repeats its last entry, and an empty one
                // gives all-NaN limits; three entries for five bones give bones 3 and 4 the third
                // entry.
                for (int k = 0; k < n; k++)
                    g.SetLimits(k, def.limits.Length > 0
                        ? def.limits[Mathf.Min(k, def.limits.Length - 1)]
                        : new GarmentLimits(float.NaN, float.NaN, float.NaN, float.NaN));
                // Preset values then overwrite each segment for which the preset table holds four
                // numbers.
                ApplyPresetLimits(g, def);
                c.garment = g;
                c.def = def;
                // Rest tips and anchor from the current pose, now that the lengths are settled; A
                // is the anchor.
                ComputeRest(c, c.restTo, out var A);
                // Axes are kept in the parent's frame so the solver can turn them with the parent
                // on every substep.
                Quaternion inv = Quaternion.Inverse(c.parent.rotation);
                string frameNote;
                if (def.kind == GarmentKind.Lift)
                {
                    // A file axis longer than about 0.71 is converted from Blender to Unity axes
                    // and into the root's frame; otherwise the root's up is used.
                    Vector3 au = def.axis.sqrMagnitude > 0.5f
                        ? root.TransformDirection(GarmentRigFile.BlenderToUnity(def.axis).normalized)
                        : root.up;
                    g.axisLocal = inv * au;
                    g.travelPos = def.travelPos;
                    g.travelNeg = def.travelNeg;
                    // The bone's +Y in world space, used only for the report's alignment figures.
                    Vector3 bu = c.bones[0].rotation * Vector3.up;
                    frameNote = string.Format(CultureInfo.InvariantCulture,
                        "axis·up {0:0.000}, axis·bone {1:0.000}, travel +{2:0.000} / -{3:0.000} m",
                        Vector3.Dot(au, root.up), Vector3.Dot(au, bu), g.travelPos, g.travelNeg);
                    // A lift moves along its axis only: the link lengths are not used.
                    c.state.length[0] = 0f;
                    c.totalLength = 0f;
                }
                else
                {
                    // Direction of the first link at rest, or the root's down when the first tip
                    // sits on the anchor.
                    Vector3 towards = (c.restTo[0] - A).sqrMagnitude > 1e-12f
                        ? (c.restTo[0] - A).normalized : -root.up;
                    Vector3 un, vn;
                    // A file u is converted like the axis; v comes from the file or else from the
                    // first link crossed with u. With no file u, the root's forward and negated
                    // right are used.
                    if (def.u.sqrMagnitude > 0.5f)
                    {
                        un = root.TransformDirection(GarmentRigFile.BlenderToUnity(def.u)).normalized;
                        vn = def.v.sqrMagnitude > 0.5f
                            ? root.TransformDirection(GarmentRigFile.BlenderToUnity(def.v)).normalized
                            : Vector3.Cross(towards, un);
                    }
                    else
                    {
                        un = root.forward;
                        vn = -root.right;
                    }
                    // Measured before Frame adjusts u, so the note below reports the file's own
                    // deviation from perpendicular.
                    float cos = Vector3.Dot(un, towards);
                    // The file's rest direction is only compared, never used; more than 3 degrees
                    // off adds a note, and smaller angles feed the agreement figure at the end.
                    if (def.restDir.sqrMagnitude > 0.5f)
                    {
                        float th = Vector3.Angle(
                            root.TransformDirection(GarmentRigFile.BlenderToUnity(def.restDir)), towards);
                        if (th > 3f)
                            sb.Append("  NOTE ").Append(def.name).Append(": chains.json's rest direction of bone 1 is ")
                              .Append(th.ToString("0.0", CultureInfo.InvariantCulture))
                              .Append(" deg from the FBX's after conversion\n");
                        else maxAgreeDeg = Mathf.Max(maxAgreeDeg, th);
                    }
                    // Frame derives the swing axes pu and pv from the first link and the chosen u
                    // and v.
                    GarmentMath.Frame(towards, un, vn, out var pu, out var pv);
                    g.uLocal = inv * pu;
                    g.vLocal = inv * pv;
                    frameNote = string.Format(CultureInfo.InvariantCulture,
                        "u·bone {0:0.000}, u·front {1:0.00}, u·left {2:0.00}",
                        cos, Vector3.Dot(pu, root.forward), Vector3.Dot(pu, -root.right));
                    // A cosine magnitude above 0.2 adds a note; a cosine of 0.3, for example,
                    // means u sits about 73 degrees from the link.
                    if (Mathf.Abs(cos) > 0.2f)
                        sb.Append("  NOTE ").Append(def.name).Append(": u is not perpendicular to the first bone (cos ")
                          .Append(cos.ToString("0.00", CultureInfo.InvariantCulture))
                          .Append("); made perpendicular\n");
                }
                // Per-link air factor from area and mass; the hood uses unit area and the
                // anorak's density, bell and hang chains their width times link length.
                for (int k = 0; k < n; k++)
                {
                    // Entries missing from the file are NaN, which gives that link an air factor
                    // of zero.
                    float A0 = k < def.area.Length ? def.area[k] : float.NaN;
                    float m0 = k < def.mass.Length ? def.mass[k] : float.NaN;
                    if (def.kind == GarmentKind.Hood) { A0 = 1f; m0 = file.anorakDensity; }
                    if (def.kind == GarmentKind.Bell || def.kind == GarmentKind.Hang)
                    {
                        float w = k < def.width.Length ? def.width[k] : float.NaN;
                        // The link length is floored at 2 cm, so width 0.3 with a 1 cm link gives
                        // an area of 0.006.
                        if (!float.IsNaN(w) && w > 0f) A0 = w * Mathf.Max(0.02f, c.state.length[k]);
                    }
                    // The factor is 0.762 times area over mass, and zero unless both are not NaN,
                    // area is positive and mass exceeds 1e-5; area 0.02 with mass 0.1 gives
                    // 0.1524.
                    g.airK[k] = !float.IsNaN(A0) && !float.IsNaN(m0) && m0 > 1e-5f && A0 > 0f
                        ? 0.762f * A0 / m0 : 0f;
                }
                // Garment coefficients come from the preset, with the spring solver's own wind
                // term set to zero.
                c.state.param = new SpringParams(g.preset.stiffness, g.preset.drag, g.preset.gravity)
                {
                    windScale = 0f,
                };
                // Rest is computed again and the state initialised from it; the link lengths are
                // set afterwards, as BuildChain also does.
                ComputeRest(c, c.restTo, out var A1);
                SpringMath.InitFromRest(c.state, A1, c.restTo, c.state.param);
                if (def.kind == GarmentKind.Lift)
                {
                    // A lift keeps a zero first link after initialisation.
                    c.state.length[0] = 0f;
                }
                else
                {
                    for (int k = 0; k < n; k++)
                    {
                        // Each link is the distance between consecutive rest points starting at
                        // the anchor; a link of 1e-5 or less keeps its previous length.
                        Vector3 prev = k == 0 ? A1 : c.restTo[k - 1];
                        float ell = (c.restTo[k] - prev).magnitude;
                        if (ell > 1e-5f) c.state.length[k] = ell;
                    }
                }
                // The first frame's interpolation starts from this rest, so the chain does not
                // jump.
                c.anchorFrom = A1;
                for (int k = 0; k < n; k++) c.restFrom[k] = c.restTo[k];
                GarmentChainCount++;
                sb.Append("  ").Append(def.name).Append(' ').Append(def.kind.ToString().ToLowerInvariant())
                  .Append(" on ").Append(c.parent.name).Append(", ").Append(n).Append(" bones, len ");
                for (int k = 0; k < n; k++)
                    sb.Append(k > 0 ? "/" : "").Append(c.state.length[k].ToString("0.000", CultureInfo.InvariantCulture));
                sb.Append(" m; limits ");
                // The preset's hand-set limit table beats the file's; an empty or short
                // table falls back to chains.json's values.
                bool handSet = g.preset.limits != null && g.preset.limits.Length >= 4;
                for (int k = 0; k < n; k++)
                    sb.Append(k > 0 ? " | " : "").Append(handSet
                        ? new GarmentLimits(g.limUPos[k] * Mathf.Rad2Deg, g.limUNeg[k] * Mathf.Rad2Deg,
                            g.limVPos[k] * Mathf.Rad2Deg, g.limVNeg[k] * Mathf.Rad2Deg).ToString()
                        : (def.limits.Length > 0
                            ? def.limits[Mathf.Min(k, def.limits.Length - 1)].ToString() : "-"));
                if (handSet) sb.Append(" (hand-set table)");
                sb.Append("; air k ");
                for (int k = 0; k < n; k++) sb.Append(k > 0 ? "/" : "").Append(g.airK[k].ToString("0.0", CultureInfo.InvariantCulture));
                sb.Append(" 1/m; ").Append(frameNote)
                  .Append(string.IsNullOrEmpty(def.mappingNote) ? "" : "; " + def.mappingNote).Append('\n');
            }
            // Reports file entries whose chain was never matched on the skeleton.
            foreach (var d in file.chains)
                if (!seenChains.Contains(d.chain))
                    sb.Append("  NOTE ").Append(d.name).Append(" is in chains.json but not on the skeleton\n");
            foreach (var n in file.notes) sb.Append("  NOTE ").Append(n).Append('\n');
            // maxAgreeDeg holds the largest angle of 3 degrees or less; larger ones appear as
            // separate notes.
            sb.Append("  axis conversion Blender (x, y, z) -> Unity (-x, z, -y): bone 1 rest directions agree with the FBX within ")
              .Append(maxAgreeDeg.ToString("0.00", CultureInfo.InvariantCulture)).Append(" deg\n");
            // The preset in use, once per kind.
            HashSet<string> used = new HashSet<string>();
            // used.Add returns false for a kind already listed, so each preset kind prints once,
            // in solve order.
            for (int i = 0; i < chains.Count; i++)
                if (chains[i].garment != null && used.Add(chains[i].garment.preset.kind))
                    sb.Append("  preset ").Append(chains[i].garment.preset).Append('\n');
            GarmentReport = sb.ToString().TrimEnd('\n');
        }

        /// <summary>A chain chains.json does not name: the anorak hood, parented as in the
        /// skeleton, with an open limit table the presets can replace.</summary>
        static GarmentChainDef HoodDef(Chain c, GarmentRigFile file)
        {
            // Sized to the skeleton chain, with every limit, area, mass, width and length NaN;
            // limits then come only from the preset, the measured last length is kept, and the air
            // factor uses unit area and the anorak density.
            int n = c.bones.Length;
            var d = new GarmentChainDef
            {
                name = "Sec_" + c.name, chain = c.name, kind = GarmentKind.Hood,
                parent = c.parent.name, garment = "Rider_Anorak",
                bones = new string[n],
                u = new Vector3(0, -1, 0), v = new Vector3(1, 0, 0),
                limits = new GarmentLimits[n], area = new float[n], mass = new float[n],
                width = new float[n], length = new float[n],
                mappingNote = "not in chains.json: hand-set limit table (GarmentPresets.HoodLimits or -garment)",
            };
            for (int k = 0; k < n; k++)
            {
                d.bones[k] = c.bones[k].name;
                d.limits[k] = new GarmentLimits(float.NaN, float.NaN, float.NaN, float.NaN);
                d.area[k] = d.mass[k] = d.width[k] = d.length[k] = float.NaN;
            }
            return d;
        }

        /// <summary>The preset's hand-set limit table, four values per segment (u_pos, u_neg,
        /// v_pos, v_neg). A short or absent table leaves the file's limits.</summary>
        static void ApplyPresetLimits(GarmentChainState gar, GarmentChainDef def)
        {
            // Stops at the first segment without four values; a ten-value table covers segments 0
            // and 1, and its last two values are ignored.
            float[] lim = gar.preset.limits;
            if (lim == null) return;
            for (int k = 0; k < gar.rho.Length && 4 * k + 3 < lim.Length; k++)
                gar.SetLimits(k, new GarmentLimits(lim[4 * k], lim[4 * k + 1], lim[4 * k + 2], lim[4 * k + 3]));
        }

        /// <summary>Apply the current garment presets to every garment chain again. Returns
        /// the report lines.</summary>
        public string ReapplyGarmentPresets()
        {
            // Re-reads each garment chain's preset, rebuilds its limits from the stored definition
            // and resets its coefficients, leaving positions, frames and air factors as they are.
            StringBuilder sb = new StringBuilder();
            HashSet<string> seen = new HashSet<string>();
            for (int i = 0; i < chains.Count; i++)
            {
                Chain c = chains[i];
                if (c.garment == null) continue;
                GarmentPreset p = GarmentPresets.For(c.garment.kind, c.name);
                c.garment.preset = p;
                if (c.def != null)
                {
                    for (int k = 0; k < c.bones.Length; k++)
                        c.garment.SetLimits(k, c.def.limits.Length > 0
                            ? c.def.limits[Mathf.Min(k, c.def.limits.Length - 1)]
                            : new GarmentLimits(float.NaN, float.NaN, float.NaN, float.NaN));
                    ApplyPresetLimits(c.garment, c.def);
                }
                c.state.param = new SpringParams(p.stiffness, p.drag, p.gravity) { windScale = 0f };
                // Each preset kind is listed once, with lines joined by newlines.
                if (seen.Add(p.kind)) sb.Append(sb.Length > 0 ? "\n" : "").Append("  preset ").Append(p);
            }
            return sb.ToString();
        }

        /// <summary>Solve order: garment chains first, then the hair chains; within each group
        /// a chain rooted on another chain's bone solves after that chain.</summary>
        void SortChains()
        {
            // Depth first: before a chain is placed, the chain owning its parent bone is placed,
            // so an attached chain solves after the chain that moves its anchor.
            var ordered = new List<Chain>(chains.Count);
            var placed = new HashSet<Chain>();
            var boneOwner = new Dictionary<Transform, Chain>();

            void Place(Chain c, int depth)
            {
                // The depth cap of 16 ends any cycle, and a placed chain is never added twice.
                if (placed.Contains(c) || depth > 16) return;
                if (boneOwner.TryGetValue(c.parent, out var owner) && owner != c)
                    Place(owner, depth + 1);
                if (placed.Add(c)) ordered.Add(c);
            }
            // Maps each bone to the chain that holds it.
            foreach (Chain c in chains)
                foreach (Transform b in c.bones)
                    boneOwner[b] = c;
            foreach (Chain c in chains) Place(c, 0);
            chains.Clear();
            // The split keeps dependency order within each group, but a hair chain rooted on a
            // garment bone still comes after all garments.
            foreach (Chain c in ordered) if (c.garment != null) chains.Add(c);
            foreach (Chain c in ordered) if (c.garment == null) chains.Add(c);
        }

        /// <summary>The solver's current chain order, comma separated.</summary>
        public string SolveOrder()
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < chains.Count; i++) sb.Append(i > 0 ? "," : "").Append(chains[i].name);
            return sb.ToString();
        }

        /// <summary>The i-th garment chain in solve order: its state, parent and origin for
        /// the garment overlays. The state is the solver's own.</summary>
        public bool GetGarment(int i, out GarmentView v)
        {
            v = default;
            // Counts only garment chains, so i indexes among them; an out-of-range i returns false
            // with a default view.
            int k = -1;
            for (int c = 0; c < chains.Count; c++)
            {
                if (chains[c].garment == null) continue;
                if (++k != i) continue;
                Chain ch = chains[c];
                // The arrays and the state and garment objects are the solver's live references.
                v = new GarmentView {
                    name = ch.name, kind = ch.garment.kind, parent = ch.parent,
                    bones = ch.bones, restLocalRot = ch.restLocalRot, restLocalPos0 = ch.restLocalPos0,
                    state = ch.state, garment = ch.garment, def = ch.def, origin = simOrigin,
                };
                return true;
            }
            return false;
        }

        /// <summary>The hood chain: its parent bone, its bones and the largest deviation of
        /// any of them from its rest rotation. False when there is no hood chain.</summary>
        public bool HoodState(out Transform parent, out Transform[] bones, out float deviationDeg)
        {
            parent = null; bones = null; deviationDeg = 0f;
            // Reports the first chain flagged isHood; the deviation is the largest local angle
            // from rest over its bones.
            foreach (Chain c in chains)
            {
                if (!c.isHood) continue;
                parent = c.parent; bones = c.bones;
                for (int k = 0; k < c.bones.Length; k++)
                    deviationDeg = Mathf.Max(deviationDeg, Quaternion.Angle(
                        c.bones[k].localRotation, c.restLocalRot[k]));
                return true;
            }
            return false;
        }

        /// <summary>The garment bones' largest deviation from their rest rotations and the
        /// bone it is on, and the largest lift offset of the lift chains.</summary>
        public void GarmentRestDeviation(out float deg, out string where, out float liftM)
        {
            deg = 0f; liftM = 0f; where = "";
            for (int i = 0; i < chains.Count; i++)
            {
                Chain c = chains[i];
                if (c.garment == null) continue;
                // Lift chains contribute their offset magnitude to liftM instead of angles, as
                // their bones only translate.
                if (c.garment.kind == GarmentKind.Lift) { liftM = Mathf.Max(liftM, Mathf.Abs(c.garment.offset)); continue; }
                for (int b = 0; b < c.bones.Length; b++)
                {
                    float d = Quaternion.Angle(c.bones[b].localRotation, c.restLocalRot[b]);
                    if (d > deg) { deg = d; where = c.bones[b].name; }
                }
            }
        }

        void FitColliders(Transform root)
        {
            // Vertices are assigned to the bone holding their dominant weight, volumes are placed
            // per body region, then each volume is shrunk or masked per hair chain.
            fitted.Clear();
            StringBuilder note = new StringBuilder();
            var byBone = new Dictionary<Transform, List<Vector3>>(16);
            // A linear search over all transforms, inactive included, returning the first exact
            // match.
            Transform Find(string boneName)
            {
                foreach (var t in root.GetComponentsInChildren<Transform>(true))
                    if (t.name == boneName) return t;
                return null;
            }
            // Merges the vertex lists of the given bones, skipping null bones and bones with no
            // vertices.
            List<Vector3> Points(params Transform[] ds)
            {
                var o = new List<Vector3>();
                foreach (var d in ds)
                    if (d != null && byBone.TryGetValue(d, out var l)) o.AddRange(l);
                return o;
            }
            // Gather the body mesh vertices by the bone with their largest weight, only to
            // place the collision volumes; the chains still react to the live pose.
            foreach (var smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                string n = smr.name;
                if (n != "Rider_Head" && n != "Rider_Anorak" && n != "Rider_Pants") continue;
                Mesh mesh = smr.sharedMesh;
                // Meshes that are not readable are skipped, since their vertices and weights
                // cannot be read on the CPU.
                if (mesh == null || !mesh.isReadable) continue;
                Vector3[] verts = mesh.vertices;
                BoneWeight[] ws = mesh.boneWeights;
                Transform[] bs = smr.bones;
                // Weights must pair one to one with vertices.
                if (ws == null || ws.Length != verts.Length || bs == null) continue;
                Matrix4x4 m = smr.transform.localToWorldMatrix;
                for (int i = 0; i < verts.Length; i++)
                {
                    var w = ws[i];
                    // Only vertices whose largest weight is at least 0.5 count, so each point
                    // belongs clearly to one bone.
                    if (w.weight0 < 0.5f || w.boneIndex0 < 0 || w.boneIndex0 >= bs.Length) continue;
                    Transform owner = bs[w.boneIndex0];
                    if (owner == null) continue;
                    // Vertices on Sec_ bones climb to the first non-Sec_ ancestor, except on hood,
                    // cord, zip pull and dread bones, which keep their points; a vertex on a
                    // Sec_Hair bone counts toward the body bone above it.
                    while (owner != null && IsSecondary(owner.name) &&
                           !owner.name.StartsWith("Sec_Hood", StringComparison.Ordinal) &&
                           !owner.name.StartsWith("Sec_Cord", StringComparison.Ordinal) &&
                           !owner.name.StartsWith("Sec_ZipPull", StringComparison.Ordinal) &&
                           !owner.name.StartsWith("Sec_Dread", StringComparison.Ordinal) &&
                           owner.parent != null) owner = owner.parent;
                    if (owner == null) continue;
                    if (!byBone.TryGetValue(owner, out var list))
                        byBone[owner] = list = new List<Vector3>();
                    // Positions come from the unskinned mesh through the renderer's transform.
                    list.Add(m.MultiplyPoint3x4(verts[i]));
                }
            }
            // With no usable mesh, fitted stays empty and UpdateColliders uses its fixed default
            // volumes.
            if (byBone.Count == 0)
            {
                ColliderReport = "v1.2 default colliders (no readable Rider_Head / Rider_Anorak / Rider_Pants mesh)";
                return;
            }

            Transform cHead = Find("Head"), cNeck = Find("Neck"), cUpper = Find("UpperChest"),
                      cChest = Find("Chest"), cSpine = Find("Spine"), cHips = Find("Hips"),
                      cSbL = Find(RigNames.Side("Shoulder", true)), cSbR = Find(RigNames.Side("Shoulder", false)),
                      cShL = Find(RigNames.Side("UpperArm", true)), cShR = Find(RigNames.Side("UpperArm", false)),
                      hoodBone = Find("Sec_Hood_01");

            // Head sphere, centred on the cluster, plus the neck and torso capsules.
            var headPts = Points(cHead);
            // More than 20 head points are needed; the centre is their mean and the radius the
            // median distance from it.
            if (cHead != null && headPts.Count > 20)
            {
                Vector3 hc = Centroid(headPts);
                AddSphere("head", cHead, hc, Median(headPts, hc, hc));
            }
            // Runs from the neck to 60% of the way to the head, with the median distance of neck
            // points to that segment as radius.
            if (cNeck != null && cHead != null) AddCapsule("neck", cNeck, cHead,
                cNeck.position, Vector3.Lerp(cNeck.position, cHead.position, 0.6f), Points(cNeck));
            // The upper chest capsule also takes the shoulder bones' points into its radius.
            if (cUpper != null && cNeck != null) AddCapsule("upper chest", cUpper, cNeck,
                cUpper.position, Vector3.Lerp(cUpper.position, cNeck.position, 0.7f), Points(cUpper, cSbL, cSbR));
            if (cChest != null && cUpper != null) AddCapsule("chest", cChest, cUpper,
                cChest.position, cUpper.position, Points(cChest));
            if (cHips != null && cSpine != null) AddCapsule("hips", cHips, cSpine,
                cHips.position, cSpine.position, Points(cHips, cSpine));
            // Shoulder spheres sit on the upper arm bones; with fewer than ten points the radius
            // falls back to 0.12 m.
            if (cShL != null) AddSphere("shoulder L", cShL, cShL.position,
                Median(Points(cSbL, cShL), cShL.position, cShL.position, 0.12f));
            if (cShR != null) AddSphere("shoulder R", cShR, cShR.position,
                Median(Points(cSbR, cShR), cShR.position, cShR.position, 0.12f));

            // The hood: a sphere centred on the hood's own vertices, on the hood chain's last bone.
            hoodCollider = -1;
            if (hoodBone != null)
            {
                // maskEnd becomes the hood chain's last bone, so the sphere follows the hood's
                // end; without a hood chain it stays on Sec_Hood_01.
                Transform maskEnd = hoodBone;
                foreach (Chain ck in chains)
                    if (ck.isHood && ck.bones.Length > 0) maskEnd = ck.bones[ck.bones.Length - 1];
                // Points of the first hood bone and of the last, the last left out when it is the
                // same bone.
                var hoodPts = Points(hoodBone, maskEnd == hoodBone ? null : maskEnd);
                if (hoodPts.Count > 50)
                {
                    Vector3 hc = Centroid(hoodPts);
                    hoodCollider = fitted.Count;
                    AddSphere("hood", maskEnd, hc, Median(hoodPts, hc, hc));
                    if (fitted.Count == hoodCollider) hoodCollider = -1; // cap reached: push no sphere
                }
                else
                {
                    // Too few hood vertices: fit the sphere to the upper chest vertices within
                    // 12 cm of the hood bone instead.
                    var cand = new List<Vector3>();
                    // 0.0144 is 12 cm squared, compared with the squared distance.
                    foreach (var p in Points(cUpper))
                        if ((p - hoodBone.position).sqrMagnitude < 0.0144f) cand.Add(p);
                    // More than ten nearby chest points and a chest bone to attach to are
                    // required.
                    if (cand.Count > 10 && cUpper != null)
                    {
                        hoodCollider = fitted.Count;
                        AddSphere("hood", cUpper, Centroid(cand), Median(cand, Centroid(cand), Centroid(cand)));
                        if (fitted.Count == hoodCollider) hoodCollider = -1;
                    }
                }
            }

            // Garment chains wear no fitted collider. For the hair chains, a collider whose
            // surface the chain's rest span would cut into is shrunk to the span, or dropped
            // for that chain when it would shrink below 60% of its fitted radius.
            for (int bt = 0; bt < chains.Count; bt++)
                chains[bt].colliderMask = chains[bt].garment != null ? 0 : -1;
            for (int b = 0; b < fitted.Count; b++)
            {
                var fc = fitted[b];
                // Keeps the fitted radius for the 60% test and the report while fc.radius may
                // shrink.
                float smooth = fc.radius;
                // Volumes are tested at their current world placement from the stored bone-local
                // points.
                Vector3 wa = fc.boneA.TransformPoint(fc.localA);
                Vector3 wb = fc.capsule ? fc.boneB.TransformPoint(fc.localB) : wa;
                // Shoulders keep a 2 cm clearance from the chains, the other volumes 3 mm.
                float gap = fc.name.StartsWith("shoulder", StringComparison.Ordinal) ? 0.02f : 0.003f;
                var wid = new List<string>();
                for (int c = 0; c < chains.Count; c++)
                {
                    var ch = chains[c];
                    if (ch.garment != null) continue;
                    float r = ch.state.param.radius;
                    float span = float.MaxValue;
                    // span is the chain's least clearance: each segment end's distance to the
                    // volume's axis, minus the chain's radius and the gap.
                    for (int k = 0; k < ch.bones.Length; k++)
                    {
                        Vector3 tip = (k + 1 < ch.bones.Length) ? ch.bones[k + 1].position
                            : ch.state.rest[ch.state.count - 1] + simOrigin;
                        span = Mathf.Min(span,
                            (tip - SpringMath.ClosestOnSegment(wa, wb, tip)).magnitude - r - gap);
                    }
                    // With fitted radius 0.10, a span of 0.07 shrinks the volume to 0.07 for all
                    // later chains, while a span of 0.05, under 0.06, masks it out for this chain
                    // only.
                    if (span >= fc.radius) continue;
                    // Clears bit b, the fitted slot, in this chain's mask.
                    if (span < 0.6f * smooth) { ch.colliderMask &= ~(1 << b); wid.Add(ch.name); }
                    else fc.radius = span;
                }
                // FittedCollider is a struct, so the shrunk copy must be written back.
                fitted[b] = fc;
                note.Append(string.Format(CultureInfo.InvariantCulture, "{0} {1} r {2:0.000} m (fit {3:0.000}){4}; ",
                    fc.name, fc.capsule ? "capsule" : "sphere", fc.radius, smooth,
                    wid.Count > 0 ? " not for " + string.Join(",", wid) : ""));
            }
            string extra = "";
            foreach (var ch in chains) if (ch.isHood) extra = "; hood chain on " + ch.parent.name + " (" + ch.bones.Length + " bones, " + (ch.garment != null ? "garment path" : "hair path") + ")";
            if (hoodCollider >= 0) extra += "; hood collider on " + fitted[hoodCollider].boneA.name;
            ColliderReport = "fitted: " + note.ToString().TrimEnd(' ', ';') + extra
                + string.Format(CultureInfo.InvariantCulture, "; chain bone axis agreement {0:0.000} ({1})",
                    BoneAxisAgreement, useBoneAxis ? "last and single bones along +Y" : "v1.2 tip guesses");
        }

        /// <summary>The fitted hood collider in world space, scaled by colliderScale, and the
        /// bone it is on. False when no hood sphere was fitted.</summary>
        public bool HoodCollider(out Vector3 centre, out float radius, out string boneName)
        {
            centre = Vector3.zero; radius = 0f; boneName = "";
            // Also checked against fitted's size, since FitColliders clears fitted before it
            // resets the index.
            if (hoodCollider < 0 || hoodCollider >= fitted.Count) return false;
            var fc = fitted[hoodCollider];
            centre = fc.boneA.TransformPoint(fc.localA);
            // A negative scale clamps to a zero radius.
            radius = fc.radius * Mathf.Max(0f, colliderScale);
            boneName = fc.boneA.name;
            return true;
        }

        /// <summary>The dread chains' simulated points in world space.</summary>
        public void DreadTips(List<Vector3> into)
        {
            into.Clear();
            foreach (Chain c in chains)
            {
                if (c.garment != null || c.name == null || !c.name.StartsWith("Dread", StringComparison.Ordinal)) continue;
                // State positions are origin-relative, so the origin is added back; dread chains
                // on the garment path are skipped.
                for (int k = 0; k < c.state.count; k++) into.Add(c.state.pos[k] + simOrigin);
            }
        }

        void AddSphere(string colliderName, Transform bone, Vector3 worldCentre, float radius)
        {
            // Drops the sphere once the cap is reached or when its radius is not above 1 cm, NaN
            // included.
            if (fitted.Count >= MaxColliders || !(radius > 0.01f)) return;
            fitted.Add(new FittedCollider { name = colliderName, boneA = bone, boneB = bone,
                localA = bone.InverseTransformPoint(worldCentre), localB = bone.InverseTransformPoint(worldCentre),
                radius = radius, capsule = false });
        }

        void AddCapsule(string colliderName, Transform boneA, Transform boneB,
                        Vector3 a, Vector3 b, List<Vector3> pts)
        {
            // Needs 20 points; the radius is the median distance of the points to segment a to b.
            if (fitted.Count >= MaxColliders || pts.Count < 20) return;
            float radius = Median(pts, a, b, 0f);
            if (!(radius > 0.01f)) return;
            fitted.Add(new FittedCollider { name = colliderName, boneA = boneA, boneB = boneA,
                localA = boneA.InverseTransformPoint(a), localB = boneA.InverseTransformPoint(b),
                radius = radius, capsule = true });
        }

        static Vector3 Centroid(List<Vector3> pts)
        {
            Vector3 s = Vector3.zero;
            for (int i = 0; i < pts.Count; i++) s += pts[i];
            // Empty input gives the zero vector.
            return pts.Count > 0 ? s / pts.Count : Vector3.zero;
        }

        static float Median(List<Vector3> pts, Vector3 a, Vector3 b, float fallback = 0f)
        {
            // Fewer than ten points return the fallback; otherwise the upper median, so with ten
            // sorted distances index 5 is returned. With a equal to b this is distance to a point.
            if (pts.Count < 10) return fallback;
            float[] d = new float[pts.Count];
            for (int i = 0; i < pts.Count; i++) d[i] = (pts[i] - SpringMath.ClosestOnSegment(a, b, pts[i])).magnitude;
            Array.Sort(d);
            return d[d.Length / 2];
        }

        /// <summary>Snap every chain onto its current posed bones at rest speed. Call after
        /// the form is applied or the skeleton is re-posed, so there is no transient.</summary>
        public void ResetState()
        {
            // Binds once on first use; if no bind has run to its end, nothing is reset.
            if (!bindAttempted) Bind();
            if (!bound) return;
            // Clears carried time, pending wind and simulated time so stepping after a reset
            // starts fresh.
            accumulator = 0f;
            pendingWind = default;
            simTime = 0;
            // Re-based on the current origin before rest points are computed, so the next Simulate
            // sees no shift.
            simOrigin = Origin();
            for (int i = 0; i < chains.Count; i++)
            {
                Chain c = chains[i];
                ComputeRest(c, c.restTo, out var anchor);
                SpringChainState s = c.state;
                s.anchor = anchor;
                for (int k = 0; k < s.count; k++) s.rest[k] = c.restTo[k];
                SpringMath.SnapToRest(s);
                c.anchorFrom = anchor;
                for (int k = 0; k < s.count; k++) c.restFrom[k] = c.restTo[k];
                // Garment substeps slerp the parent rotation from this value.
                c.parentRotFrom = c.parent.rotation;
                if (c.garment != null)
                {
                    GarmentChainState gar = c.garment;
                    // Garment angles, lagged load, lift offset and maxima return to zero, and
                    // restPrev2 is cleared.
                    for (int k = 0; k < gar.rho.Length; k++) gar.rho[k] = 0f;
                    gar.restPrev2 = null;
                    gar.loadLP = Vector3.zero;
                    gar.offset = gar.offsetRho = gar.maxRho = 0f;
                    gar.maxRhoBone = 0;
                }
                // Written once so the visible pose matches the snapped state at once.
                WriteBones(c);
            }
        }

        public void Simulate(float dt)
        {
            if (!bindAttempted) Bind();
            // Zero or negative dt does nothing, so a paused frame neither steps nor shifts the
            // origin.
            if (!bound || chains.Count == 0 || dt <= 0f) return;

            Vector3 world = Origin();
            // Old origin minus new: if the origin moves +1 m on x, every stored point gets -1 m on
            // x, leaving world positions unchanged.
            Vector3 shift = simOrigin - world;
            if (shift.sqrMagnitude > 0f)
            {
                // The origin moved: shift every spring point along so nothing teleports.
                for (int i = 0; i < chains.Count; i++)
                {
                    Chain c = chains[i];
                    SpringChainState s = c.state;
                    for (int k = 0; k < s.count; k++)
                    {
                        s.pos[k] += shift;
                        s.prev[k] += shift;
                        s.rest[k] += shift;
                        c.restFrom[k] += shift;
                    }
                    s.anchor += shift;
                    s.anchorPrev += shift;
                    c.anchorFrom += shift;
                    // restPrev2 may be null, as ResetState leaves it.
                    if (c.garment != null && c.garment.restPrev2 != null)
                        for (int k = 0; k < c.garment.restPrev2.Length; k++) c.garment.restPrev2[k] += shift;
                }
                simOrigin = world;
            }

            bool collidersReady = false;
            // Wind is taken once for the whole frame and cleared; windScale is applied again in
            // case it changed after SetWind.
            SpringWind wind = pendingWind;
            wind.scale = windScale;
            pendingWind = default;

            // Fixed 120 Hz substeps, the remainder carried to the next frame.
            int steps = SpringMath.ConsumeSubsteps(ref accumulator, dt, FixedStep, MaxSubsteps);
            // Tick counters per group; the step count is capped by MaxSubsteps, and a 20 ms frame
            // at 120 Hz runs two substeps and carries about 3.3 ms.
            long hairTicks = 0, garmentTicks = 0;
            for (int ci = 0; ci < chains.Count; ci++)
            {
                long h0 = Stopwatch.GetTimestamp();
                Chain c = chains[ci];
                SpringChainState s = c.state;
                // This frame's rest targets; substeps interpolate toward them from last frame's
                // restFrom and anchorFrom.
                ComputeRest(c, c.restTo, out var anchor);
                if (c.garment != null)
                {
                    StepGarment(c, anchor, steps, wind);
                    garmentTicks += Stopwatch.GetTimestamp() - h0;
                    continue;
                }
                // Colliders are built on the first hair chain, or after the loop when there is
                // none, so their origin-relative positions match this frame.
                if (!collidersReady) { UpdateColliders(); collidersReady = true; }

                // Broad phase once per frame:
                // extent = chain length + own radius + the anchor's travel this frame.
                float extent = c.totalLength + s.param.radius + (anchor - c.anchorFrom).magnitude + 0.02f;
                int ns = 0, nc = 0;
                for (int k = 0; k < sphereCount; k++)
                {
                    float bound2 = extent + spheres[k].radius;
                    // Fitted volumes masked out for this chain are skipped; default volumes carry
                    // -1 and always pass the mask.
                    if (sphereSrc[k] >= 0 && (c.colliderMask & (1 << sphereSrc[k])) == 0) continue;
                    if ((spheres[k].center - anchor).sqrMagnitude <= bound2 * bound2)
                        nearSpheres[ns++] = spheres[k];
                }
                for (int k = 0; k < capsuleCount; k++)
                {
                    float bound2 = extent + capsules[k].radius;
                    if (capsuleSrc[k] >= 0 && (c.colliderMask & (1 << capsuleSrc[k])) == 0) continue;
                    if ((SpringMath.ClosestOnSegment(capsules[k].a, capsules[k].b, anchor) - anchor).sqrMagnitude
                        <= bound2 * bound2) nearCapsules[nc++] = capsules[k];
                }

                Vector3 groundG = Vector3.zero;
                // The hood uses hoodAirHold when set, otherwise hairAirHold like the others;
                // either matters only while airborne.
                float grav = c.isHood && !float.IsNaN(hoodAirHold) ? hoodAirHold : hairAirHold;
                float hold = gravityHold * (airborne ? grav : 1f);
                // A hold of zero or less applies no gravity term.
                if (hold > 0f)
                {
                    // Gravity along world up blended toward the parent's bind-relative up.
                    float frame = c.isHood && !float.IsNaN(hoodHoldFrame) ? hoodHoldFrame : gravityHoldFrame;
                    Quaternion body = c.parent.rotation * c.parentBindInv;
                    Vector3 up = Vector3.Slerp(Vector3.up, body * Vector3.up,
                        Mathf.Clamp01(frame));
                    // Param gravity 0.5 with hold 1 gives a vector of length 4.905 along the
                    // blended up.
                    groundG = up * (9.81f * s.param.gravity * hold);
                }
                // An airborne hood gets an extra pull along world down.
                if (c.isHood && airborne && hoodAirGravity != 0f)
                    groundG += Vector3.down * (9.81f * s.param.gravity * hoodAirGravity);
                for (int k = 0; k < steps; k++)
                {
                    // t runs from 1/steps up to 1, so the last substep lands exactly on this
                    // frame's pose.
                    float t = (k + 1) / (float)steps;
                    s.anchor = Vector3.Lerp(c.anchorFrom, anchor, t);
                    for (int j = 0; j < s.count; j++)
                        s.rest[j] = Vector3.Lerp(c.restFrom[j], c.restTo[j], t);
                    SpringMath.Step(s, FixedStep, nearSpheres, ns, nearCapsules, nc,
                        wind, groundG, relativeVelocityScale);
                }
                // Endpoints are pinned to this frame's targets, which become the next frame's
                // starting point; with zero substeps the chain still moves to them without a
                // solver step.
                s.anchor = anchor;
                for (int j = 0; j < s.count; j++) s.rest[j] = c.restTo[j];
                c.anchorFrom = anchor;
                for (int j = 0; j < s.count; j++) c.restFrom[j] = c.restTo[j];
                c.parentRotFrom = c.parent.rotation;

                WriteBones(c);
                hairTicks += Stopwatch.GetTimestamp() - h0;
            }
            if (!collidersReady) UpdateColliders();

            // Advances only by whole substeps, keeping gust phases tied to solver time.
            simTime += steps * (double)FixedStep;
            LastHairMs = (float)(hairTicks * 1000.0 / Stopwatch.Frequency);
            LastGarmentMs = (float)(garmentTicks * 1000.0 / Stopwatch.Frequency);
        }

        /// <summary>One frame of a garment chain: the preset's hold, root inertia, roll-over,
        /// load lag and gusts feed the lift or swing solver at fixed substeps.</summary>
        void StepGarment(Chain c, Vector3 anchorTo, int steps, SpringWind wind)
        {
            GarmentChainState gar = c.garment;
            SpringChainState s = c.state;
            GarmentPreset p = gar.preset;
            Quaternion parentTo = c.parent.rotation;
            // grav is the hold multiplier, airborne using the preset's airHold; g is that minus
            // one full gravity, so grav 1 gives zero and grav 0 gives 9.81 times p.gravity
            // downward.
            float grav = gravityHold * (airborne ? p.airHold : 1f);
            Vector3 g = Vector3.up * (9.81f * p.gravity * (grav - 1f));
            bool frameHold = p.holdFrame > 0f && grav > 0f;
            // A non-finite root acceleration counts as none.
            Vector3 rootAcc = RigMath.IsFinite(rootAcceleration) ? rootAcceleration : Vector3.zero;
            Vector3 rootTerm = Vector3.zero;
            if (frameHold)
            {
                // Decays with drag over one substep and shrinks with bodyCarry: drag 2 and
                // bodyCarry 0.5 give exp(-1/3), about 0.717, times 0.5, about 0.358.
                float sj = Mathf.Exp(-p.drag * 20f * FixedStep) * (1f - Mathf.Clamp01(p.bodyCarry));
                float gamma = p.rootInertia * (airborne ? 1f - p.airFall : 1f);
                // With the numbers above, rootInertia 0.3 and a grounded chain, rootTerm is 0.058
                // times the root acceleration.
                rootTerm = rootAcc * (sj - gamma);
            }
            else if (airborne && p.airFall != 0f)
                rootTerm = rootAcc * p.airFall;
            // In frame-hold mode vg is rebuilt each substep and adds rootTerm itself; otherwise
            // this g is the load used.
            g += rootTerm;
            bool windy = wind.active;
            // Garment wind velocity is root velocity plus relative wind, zero when wind is
            // inactive.
            Vector3 ov = windy ? wind.rootVelocity + wind.relativeWind : Vector3.zero;
            for (int k = 0; k < steps; k++)
            {
                float t = (k + 1f) / steps;
                s.anchor = Vector3.Lerp(c.anchorFrom, anchorTo, t);
                for (int j = 0; j < s.count; j++)
                {
                    // restPrev holds the previous substep's rest point, and on the first substep
                    // last frame's rest.
                    gar.restPrev[j] = k == 0 ? c.restFrom[j] : s.rest[j];
                    s.rest[j] = Vector3.Lerp(c.restFrom[j], c.restTo[j], t);
                }
                // Parent rotation interpolated per substep; with a single substep the current
                // rotation is used directly.
                Quaternion tt = steps > 1 ? Quaternion.Slerp(c.parentRotFrom, parentTo, t) : parentTo;
                Vector3 vg = g;
                if (frameHold)
                {
                    // Gravity along world up blended toward the parent's bind-relative up.
                    vg = (Vector3.Slerp(Vector3.up, tt * c.parentBindInv * Vector3.up,
                        Mathf.Clamp01(p.holdFrame)) * grav - Vector3.up) * (9.81f * p.gravity) + rootTerm;
                    // Roll-over moves load from v into u: a load of 2 along v with rollOver 0.5
                    // gives cF 1, removing 1 from v and adding 1 to u, and u always gains the
                    // magnitude.
                    if (p.rollOver > 0f)
                    {
                        Vector3 hubU = tt * gar.uLocal, hubV = tt * gar.vLocal;
                        float cF = Vector3.Dot(vg, hubV) * Mathf.Clamp01(p.rollOver);
                        vg += hubU * Mathf.Abs(cF) - hubV * cF;
                    }
                    // A low-pass with time constant loadLag; at loadLag 0.05 each substep moves
                    // loadLP about 15% of the way to the new load.
                    if (p.loadLag > 0f)
                    {
                        gar.loadLP += (vg - gar.loadLP) * (1f - Mathf.Exp(-FixedStep / p.loadLag));
                        vg = gar.loadLP;
                    }
                }
                Vector3 vw = ov;
                // Gusts add a time-varying multiple of the relative wind, taking this substep's
                // end time and the chain's index.
                if (windy && p.gust != 0f)
                    vw += wind.relativeWind * (p.gust * GarmentMath.Gust(simTime + (k + 1) * (double)FixedStep, gar.index));
                // Lift chains step along their axis turned by the substep's parent rotation; the
                // others swing in the parent-rotated frame.
                if (gar.kind == GarmentKind.Lift)
                    GarmentMath.StepLift(s, gar, FixedStep, tt * gar.axisLocal, vg, vw, windy);
                else
                    GarmentMath.StepSwing(s, gar, FixedStep, tt, vg, vw, windy);
            }
            s.anchor = anchorTo;
            for (int j = 0; j < s.count; j++) s.rest[j] = c.restTo[j];
            c.anchorFrom = anchorTo;
            for (int j = 0; j < s.count; j++) c.restFrom[j] = c.restTo[j];
            c.parentRotFrom = parentTo;
            WriteBones(c);
        }

        static bool IsSecondary(string boneName)
            => boneName.StartsWith("Sec_", StringComparison.Ordinal);

        /// <summary>Sec_Hair_09 -> Hair; chain names have no separators of their own.</summary>
        static string ChainNameOf(string boneName)
        {
            // Strips Sec_ and the text after the last underscore, so Sec_Hair_09 gives Hair and
            // Sec_Hair stays Hair; callers pass only Sec_ names, which Substring requires.
            string body = boneName.Substring("Sec_".Length);
            int cut = body.LastIndexOf('_');
            return cut > 0 ? body.Substring(0, cut) : body;
        }

        Chain BuildChain(Transform first)
        {
            // A Sec_ bone with no parent forms no chain, since rest is measured from the parent.
            if (first.parent == null) return null;
            string name = ChainNameOf(first.name);

            // Walk the line down: each bone's chain-named child is the next one.
            var boneList = new List<Transform>();
            // Each step takes the first child with the same chain name; other children are
            // ignored, so at a fork only one branch joins the chain.
            for (Transform t = first; t != null;)
            {
                boneList.Add(t);
                Transform next = null;
                for (int i = 0; i < t.childCount; i++)
                {
                    Transform ch = t.GetChild(i);
                    if (IsSecondary(ch.name) && ChainNameOf(ch.name) == name) { next = ch; break; }
                }
                t = next;
            }
            int count = boneList.Count;
            // parentBindInv holds the parent's bind rotation inverted; the parent's current
            // rotation times it is the turn since bind, used to tilt gravity.
            var c = new Chain
            {
                name = name,
                parent = first.parent,
                bones = boneList.ToArray(),
                restLocalRot = new Quaternion[count],
                restLocalPos0 = first.localPosition,
                tipLocalDir = new Vector3[count],
                state = new SpringChainState(count),
                restFrom = new Vector3[count],
                restTo = new Vector3[count],
                parentBindInv = Quaternion.Inverse(first.parent.rotation),
            };

            // Rest geometry: each bone's rest rotation, and the direction and length to the
            // next bone in the bone's own frame.
            float[] lengths = new float[count];
            for (int i = 0; i < count; i++)
            {
                Transform bone = c.bones[i];
                c.restLocalRot[i] = bone.localRotation;
                if (i < count - 1)
                {
                    Vector3 seg = c.bones[i + 1].position - bone.position;
                    lengths[i] = seg.magnitude;
                    // Direction to the next bone in this bone's own frame; coincident bones fall
                    // back to +Y.
                    c.tipLocalDir[i] = lengths[i] > 1e-7f ? Quaternion.Inverse(bone.rotation) * (seg / lengths[i]) : Vector3.up;
                }
            }
            // The last bone has no child: along its own +Y when the rig's bones follow
            // that axis, else along the previous bone's direction, or for a single bone
            // away from its parent.
            int last = count - 1;
            if (useBoneAxis)
            {
                c.tipLocalDir[last] = Vector3.up;
                // The last link copies the previous length, or 0.07 m for a single bone.
                lengths[last] = count > 1 ? lengths[last - 1] : 0.07f;
            }
            else if (count > 1)
            {
                // Carries the previous bone's world tip direction into the last bone's frame.
                Vector3 dir = c.bones[last - 1].rotation * c.tipLocalDir[last - 1];
                c.tipLocalDir[last] = Quaternion.Inverse(c.bones[last].rotation) * dir;
                lengths[last] = lengths[last - 1];
            }
            else
            {
                // A single bone points away from its parent, or down when they coincide.
                Vector3 dir = c.bones[0].position - c.parent.position;
                if (dir.sqrMagnitude < 1e-10f) dir = Vector3.down;
                c.tipLocalDir[0] = Quaternion.Inverse(c.bones[0].rotation) * dir.normalized;
                lengths[0] = 0.07f;
            }
            SpringChainState s = c.state;
            for (int i = 0; i < count; i++) s.length[i] = lengths[i];
            for (int i = 0; i < count; i++) c.totalLength += lengths[i];

            // Rest needs the lengths and tip directions, so it is computed after them.
            ComputeRest(c, c.restTo, out var anchor);
            // Starts from the name's preset, then applies any remembered dread or hood override
            // and the carryPull flag.
            SpringParams p = SpringMath.PresetFor(c.name);
            if (dreadOverride && c.name != null && c.name.StartsWith("Dread", StringComparison.Ordinal))
                p = dreadParams;
            c.isHood = c.name != null && c.name.StartsWith("Hood", StringComparison.Ordinal);
            if (hoodOverride && c.isHood) p = hoodParams;
            if (otherCarryPull && !c.isHood && !c.name.StartsWith("Dread", StringComparison.Ordinal))
                p.carryPull = true;
            c.parentRotFrom = first.parent.rotation;
            SpringMath.InitFromRest(s, anchor, c.restTo, p);
            // Written again after initialisation so the measured lengths are the ones kept.
            for (int i = 0; i < count; i++) s.length[i] = lengths[i];
            // The first step's interpolation starts from this rest.
            c.anchorFrom = anchor;
            for (int i = 0; i < count; i++) c.restFrom[i] = c.restTo[i];
            return c;
        }

        /// <summary>The rest tips of a chain relative to the simulation origin: from the
        /// parent's current pose, each bone's rest rotation carries its tip direction times
        /// its length. The anchor is the first bone's rest position.</summary>
        void ComputeRest(Chain c, Vector3[] tips, out Vector3 anchor)
        {
            // acc composes the parent's world rotation with each bone's rest local rotation down
            // the chain; pos starts at the first bone's rest position relative to the origin.
            Quaternion acc = c.parent.rotation * c.restLocalRot[0];
            Vector3 pos = c.parent.TransformPoint(c.restLocalPos0) - simOrigin;
            anchor = pos;
            if (c.garment != null && c.garment.kind == GarmentKind.Lift)
            {
                // A lift rests with every link at the anchor.
                for (int k = 0; k < tips.Length; k++) tips[k] = pos;
                return;
            }
            float[] len = c.state.length;
            for (int k = 0; k < c.bones.Length; k++)
            {
                if (k > 0) acc = acc * c.restLocalRot[k];
                float L = len[k];
                // A non-positive length falls back to the live distance to the next bone, or 0.07
                // m at the chain's end.
                if (L <= 0f)
                    L = k + 1 < c.bones.Length ? (c.bones[k + 1].position - c.bones[k].position).magnitude : 0.07f;
                // With tip direction +Y, length 0.1 and identity rotations, the tip lies 0.1 m
                // above the previous point.
                pos += acc * (c.tipLocalDir[k] * L);
                tips[k] = pos;
            }
        }

        private void WriteBones(Chain c)
        {
            SpringChainState s = c.state;
            if (c.garment != null && c.garment.kind == GarmentKind.Lift)
            {
                // A lift moves the first bone along, at its rest rotation.
                c.bones[0].localRotation = c.restLocalRot[0];
                // The anchor-to-point offset is turned into the parent's local space and added to
                // the rest position.
                c.bones[0].localPosition = c.restLocalPos0
                                         + c.parent.InverseTransformVector(s.pos[0] - s.anchor);
                return;
            }
            Quaternion parentWorld = c.parent.rotation;
            Vector3 tail = s.anchor;
            // Per bone, the rest world rotation gets the smallest rotation turning its rest tip
            // direction onto the simulated segment, then is made local against the bone already
            // written above it.
            for (int k = 0; k < c.bones.Length; k++)
            {
                Transform bone = c.bones[k];
                Quaternion composite = parentWorld * c.restLocalRot[k];
                Vector3 dirRest = composite * c.tipLocalDir[k];
                Vector3 dirNow = s.pos[k] - tail;
                float dist = dirNow.magnitude;
                Quaternion nowRot = composite;
                // Zero-length or NaN segments keep the rest rotation.
                if (dist > 1e-7f && !float.IsNaN(dist))
                    nowRot = Quaternion.FromToRotation(dirRest, dirNow / dist) * composite;
                bone.localRotation = Quaternion.Inverse(parentWorld) * nowRot;
                // The next bone's parent is this bone's new rotation, and its segment starts at
                // this tip.
                parentWorld = nowRot;
                tail = s.pos[k];
            }
        }

        void UpdateColliders()
        {
            // Rebuilt every frame from current bone transforms, relative to the simulation origin.
            sphereCount = 0;
            capsuleCount = 0;
            if (fitted.Count > 0)
            {
                for (int f = 0; f < fitted.Count; f++)
                {
                    var fc = fitted[f];
                    // With a scale of zero or less no fitted volume is added, and the loop still
                    // returns before the defaults.
                    if (colliderScale <= 0f) continue;
                    float radius = fc.radius * colliderScale;
                    Vector3 wa = fc.boneA.TransformPoint(fc.localA) - simOrigin;
                    if (fc.capsule)
                    {
                        capsuleSrc[capsuleCount] = f;
                        capsules[capsuleCount++] = new SpringCapsule {
                            a = wa, b = fc.boneB.TransformPoint(fc.localB) - simOrigin, radius = radius,
                        };
                    }
                    else
                    {
                        // always marks the hood sphere when hoodAlwaysPush is on.
                        sphereSrc[sphereCount] = f;
                        spheres[sphereCount++] = new SpringSphere {
                            center = wa, radius = radius, always = f == hoodCollider && hoodAlwaysPush,
                        };
                    }
                }
                return;
            }

            // Default volumes carry source -1, so no chain mask excludes them, and they ignore
            // colliderScale.
            for (int i = 0; i < MaxColliders; i++) sphereSrc[i] = capsuleSrc[i] = -1;
            // Head sphere 9 cm along the head's +Y, radius 11.5 cm.
            if (head != null) spheres[sphereCount++] = new SpringSphere {
                center = head.position + head.up * 0.09f - simOrigin,
                radius = 0.115f,
            };
            if (neck != null && upperChest != null) capsules[capsuleCount++] = new SpringCapsule {
                a = neck.position - simOrigin, b = upperChest.position - simOrigin,
                radius = 0.07f,
            };
            if (upperChest != null && hips != null) capsules[capsuleCount++] = new SpringCapsule {
                a = upperChest.position - simOrigin, b = hips.position - simOrigin, radius = 0.16f,
            };
            if (shoulderL != null) spheres[sphereCount++] = new SpringSphere {
                center = shoulderL.position - simOrigin, radius = 0.08f,
            };
            if (shoulderR != null) spheres[sphereCount++] = new SpringSphere {
                center = shoulderR.position - simOrigin, radius = 0.08f,
            };
        }

        /// <summary>
        /// Per-chain bind data and solver state; restFrom and anchorFrom hold last frame's rest,
        /// restTo this frame's, and substeps interpolate between them.
        /// </summary>
        private sealed class Chain
        {
            public string name;
            public Transform parent;
            public Transform[] bones;
            public Quaternion[] restLocalRot;
            public Vector3 restLocalPos0;
            public Vector3[] tipLocalDir;
            public SpringChainState state;
            public Vector3[] restFrom;
            public Vector3[] restTo;
            public Vector3 anchorFrom;
            public float totalLength;
            public Quaternion parentBindInv;
            /// <summary>
            /// Non-null only for chains matched in chains.json or the hood; it selects the garment
            /// solver and a collider mask of zero.
            /// </summary>
            public GarmentChainState garment;
            public GarmentChainDef def;
            public bool isHood;
            public Quaternion parentRotFrom;
            /// <summary>
            /// Bit b enables fitted collider b for this chain; -1 enables all.
            /// </summary>
            public int colliderMask = -1;
        }

        /// <summary>
        /// A collision volume kept in bone-local coordinates and placed in world space each frame;
        /// a sphere uses only localA.
        /// </summary>
        struct FittedCollider
        {
            public string name;
            public Transform boneA, boneB;
            public Vector3 localA, localB;
            public float radius;
            public bool capsule;
        }

        /// <summary>A garment chain's live state for the overlays: what the solver is
        /// holding right now.</summary>
        public struct GarmentView
        {
            public string name;
            public GarmentKind kind;
            public Transform parent;
            public Transform[] bones;
            public Quaternion[] restLocalRot;
            public Vector3 restLocalPos0;
            public SpringChainState state;
            public GarmentChainState garment;
            public GarmentChainDef def;
            /// <summary>
            /// The simulation origin; state positions plus it give world positions.
            /// </summary>
            public Vector3 origin;
        }
    }
}
