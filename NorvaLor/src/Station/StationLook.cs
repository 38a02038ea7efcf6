using System;
using System.Diagnostics;
using System.Text;
using NorvaLor.Look;
using NorvaLor.Services.Boards;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace NorvaLor.Station {
    /// <summary>
    /// The weather switch for the inside.
    ///
    /// While the player is on the platform this rig takes everything over -- the street ambience, the
    /// rider lights, the haze and the post volume -- and puts it back exactly as it was on leaving.
    /// Nothing it touches is permanent.
    /// </summary>
    public static class StationLook {
        /// <summary>What the last wake cost and its parts.</summary>
        public static double LastEnterMs;
        public static string LastEnterParts = "";

        static StationRoot root;
        static StationLookTuning tuning;
        static StationLook.Saved saved;
        /// <summary>When the local clock started, in game time.</summary>
        static double enterTime;
        /// <summary>The score clock, fed by <see cref="MusicTime"/>. While it keeps being fed it wins over
        /// the local clock.</summary>
        static double musicSeconds, musicDownbeat;
        /// <summary>
        /// Starting at negative infinity keeps the score clock stale until the first report, so the
        /// local clock drives the beat from the start.
        /// </summary>
        static double musicAt = double.NegativeInfinity;
        static float musicBpm = 90f;

        /// <summary>Is the platform look on.</summary>
        public static bool Inside { get; private set; }

        /// <summary>
        /// Game time while frames are being captured at a fixed step, so a recording keeps the beat
        /// frame-exact. Otherwise unscaled time, so pausing or slowing the game does not stall the
        /// lamps or the train.
        /// </summary>
        static double Now => Time.captureDeltaTime > 0f ? Time.timeAsDouble : Time.unscaledTimeAsDouble;

        /// <summary>
        /// "I have been standing here for loopSeconds already" — sits anywhere in the cycle without waiting.
        /// </summary>
        public static void TrainAt(float loopSeconds) { enterTime = Now - loopSeconds; }

        public static StationLookTuning Tuning => tuning;
        public static StationRoot Bound => root;

        static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");
        static readonly int StrengthId = Shader.PropertyToID("_Strength");
        static readonly int PeriodId = Shader.PropertyToID("_Period");
        static readonly int C0 = Shader.PropertyToID("_C0"), C1 = Shader.PropertyToID("_C1"), C2 = Shader.PropertyToID("_C2"), C3 = Shader.PropertyToID("_C3");

        /// <summary>The footage's own signal colours. cool/warm/white/cool.</summary>
        public static readonly Color[] Glow = {
            new Color(0.22f, 0.48f, 1.0f), new Color(1.0f, 0.84f, 0.62f),
            new Color(1.0f, 0.92f, 0.78f), new Color(0.22f, 0.48f, 1.0f)
        };

        /// <summary>
        /// Clears Inside without restoring anything, and Leave returns early while Inside is false.
        /// This is why Enter only rebinds while outside.
        /// </summary>
        public static void Bind(StationRoot r) {
            root   = r;
            Inside = false;
            if (r == null) { return; }
            // The profile is built once and kept across rebinds. Colour and bloom start without
            // overrides; Apply switches them on.
            if (profile == null) {
                profile           = ScriptableObject.CreateInstance<VolumeProfile>();
                profile.name      = "Station look";
                dof               = profile.Add<DepthOfField>(overrides: true);
                colour            = profile.Add<ColorAdjustments>(overrides: false);
                bloom             = profile.Add<Bloom>(overrides: false);
            }
            // The volume stays off until Enter and goes off again on Leave.
            if (r.volume != null) { r.volume.sharedProfile = profile; r.volume.isGlobal = true; r.volume.priority = 11f; r.volume.weight = 1f; r.volume.enabled = false; }
        }

        // ----- the score, when there is one -----

        /// <summary>
        /// Called whenever a music player reports its position.
        ///
        /// While the reports keep coming, the beat runs off the score, not the local clock.
        /// StationRoot.beatOverride, when set, still wins.
        /// </summary>
        public static void MusicTime(double seconds, float bpm = 90f, double firstDownbeat = 0d) {
            // A bpm of zero or less falls back to 90.
            musicSeconds = seconds; musicBpm = bpm > 0 ? bpm : 90f; musicDownbeat = firstDownbeat; musicAt = Now;
        }

        public static double Beats {
            get {
                // A negative override means none.
                if (root != null && root.beatOverride >= 0) { return root.beatOverride; }
                double n = Now;
                // The score wins only if it reported within the last half second, and it is
                // carried forward by the time since that report. A report of 12.0 s read 0.2 s
                // later gives 12.2 s. With no reports the beat falls back to the local clock at 90
                // bpm from the entry time.
                if (n - musicAt < 0.5) { return StationClock.Beats(musicSeconds + (n - musicAt), musicBpm, musicDownbeat); }
                return StationClock.Beats(n - enterTime, 90f, 0d);
            }
        }

        public static void Enter() {
            // Pick the newer root when we're off the one that was bound.
            if (!Inside && StationRoot.Instance != null && root != StationRoot.Instance) { Bind(StationRoot.Instance); }
            if (Inside || root == null) { return; }
            var mood = StreetLookConfig.Tuning != null ? StreetLookConfig.Tuning.mood : LookMood.Home;
            // Reloaded on every entry, following the street's mood; Home when there is no street
            // tuning.
            tuning = StationLookTuning.ForMood(mood, Application.streamingAssetsPath);

            // ----- what we are about to take over, so it can all be put back -----
            saved.ambientMode      = RenderSettings.ambientMode;
            saved.sky              = RenderSettings.ambientSkyColor;
            saved.equator          = RenderSettings.ambientEquatorColor;
            saved.ground           = RenderSettings.ambientGroundColor;
            saved.ambientIntensity = RenderSettings.ambientIntensity;
            saved.reflection       = RenderSettings.reflectionIntensity;
            saved.fog              = RenderSettings.fog;
            saved.fogMode          = RenderSettings.fogMode;
            saved.fogColour        = RenderSettings.fogColor;
            saved.fogDensity       = RenderSettings.fogDensity;
            if (root.sun != null)       { saved.sunIntensity = root.sun.intensity; }
            if (root.riderKey != null)  { saved.keyRot = root.riderKey.transform.rotation; saved.keyColour = root.riderKey.color; saved.keyIntensity = root.riderKey.intensity; }
            if (root.riderRim != null)  { saved.rimRot = root.riderRim.transform.rotation; saved.rimColour = root.riderRim.color; saved.rimIntensity = root.riderRim.intensity; }
            // Read before the snow is stopped below, so Leave knows whether a prewarm was begun
            // that it must finish.
            saved.snowing = root.snowfall != null && root.snowfall.isPlaying;
            var sw  = Stopwatch.StartNew();
            StationWarm.Abort();
            StationWarm.BeforeWake(root);
            double abort = sw.Elapsed.TotalMilliseconds;

            if (root.interior != null)  { root.interior.SetActive(true); }
            double interior = sw.Elapsed.TotalMilliseconds;

            // The snow field: prewarmed if it was falling, otherwise off.
            if (root.snowfall != null) {
                if (saved.snowing) { SnowPrewarm.Begin(root.snowfall); }
                else               { root.snowfall.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); }
            }

            if (root.volume != null) { root.volume.enabled = true; }
            // The local clock starts 3 s in, so the 40 s train loop is already moving on the first
            // frame and the beat is 3 s along.
            enterTime = Now - 3.0;         // start the train so it is not frozen waiting for a click
            Inside    = true;
            // Subscribed once per entry. Enter returns early while inside, so the handler is never
            // added twice; Leave removes it.
            StationRecords.Changed += Redraw;

            Redraw();
            double board = sw.Elapsed.TotalMilliseconds;

            // Must come after Inside is set: Apply does nothing while outside.
            Apply(tuning);
            double look = sw.Elapsed.TotalMilliseconds;

            // The train and the lanterns need to be running from the first frame, not from the next one.
            Tick();
            StationWarm.AfterWake(root);
            LastEnterMs = sw.Elapsed.TotalMilliseconds;
            // Each part is the difference between two running readings of the stopwatch.
            LastEnterParts = "abort " + abort.ToString("0.0") + " ms, inside on " + (interior - abort).ToString("0.0") + " ms, board " + (board - interior).ToString("0.0") + " ms, look " + (look - board).ToString("0.0") + " ms, first tick " + (LastEnterMs - look).ToString("0.0") + " ms";
            Debug.Log($"[Station] look: on the platform ({mood}); the wake's own code {LastEnterMs:0.0} ms ({LastEnterParts}; warm-up done before: {StationWarm.Warmed})");
        }

        public static void Redraw() {
            if (root == null || root.boardMaterial == null) { return; }
            // The platform's own board if the scene has one.
            if (BoardsOnStation.Draw(root.boardMaterial)) { return; }
            int[] pos;
            var rows  = StationRecords.Shared.BoardRows(8, out pos);
            var board = StationBoard.Draw(rows, root.boardMaterial.GetTexture("_EmissionMap") as Texture2D, pos);
            var sb    = new StringBuilder();
            // House rows are marked with a space, the others with " >".
            for (int i = 0; i < rows.Count; i++) { sb.Append(i > 0 ? "; " : "").Append(pos[i]).Append(rows[i].house ? " " : " >").Append(rows[i].name).Append(' ').Append(rows[i].score); }
            Debug.Log("[Station] the board: " + sb);
            // The image is the board, so the lit glass behind it carries it too.
            root.boardMaterial.SetTexture("_EmissionMap", board);
            root.boardMaterial.SetTexture("_BaseMap", board);
        }

        public static void Leave() {
            if (!Inside) { return; }
            Inside = false;
            // Cleared before anything is restored, so Apply and Tick stop writing from here on.
            StationRecords.Changed -= Redraw;

            if (root != null) {
                if (root.interior != null) { root.interior.SetActive(false); }
                if (root.volume != null)   { root.volume.enabled = false; }
                if (root.sun != null)      { root.sun.intensity = saved.sunIntensity; }
                if (root.riderKey != null) { root.riderKey.transform.rotation = saved.keyRot; root.riderKey.color = saved.keyColour; root.riderKey.intensity = saved.keyIntensity; }
                if (root.riderRim != null) { root.riderRim.transform.rotation = saved.rimRot; root.riderRim.color = saved.rimColour; root.riderRim.intensity = saved.rimIntensity; }
                // The snow field belongs to this look; put back exactly as it was on entry.
                if (root.snowfall != null && saved.snowing) { SnowPrewarm.Finish(); }
            }

            // Restored even without a root, since Enter took them over in every case.
            RenderSettings.ambientMode           = saved.ambientMode;
            RenderSettings.ambientSkyColor       = saved.sky;
            RenderSettings.ambientEquatorColor   = saved.equator;
            RenderSettings.ambientGroundColor    = saved.ground;
            RenderSettings.ambientIntensity      = saved.ambientIntensity;
            RenderSettings.reflectionIntensity   = saved.reflection;
            RenderSettings.fog                   = saved.fog;
            RenderSettings.fogMode               = saved.fogMode;
            RenderSettings.fogColor              = saved.fogColour;
            RenderSettings.fogDensity            = saved.fogDensity;

            // Runs after the render settings are restored, so the street look has the last word
            // over them.
            if (root != null && root.streetLook != null) { root.streetLook.Apply(); }
            Debug.Log("[Station] look: back on the street");
        }

        /// <summary>
        /// Apply a tuning to the platform. Does nothing while we are not inside.
        /// </summary>
        public static void Apply(StationLookTuning t) {
            // The tuning is kept only when it is applied; outside, it is ignored.
            if (!Inside || root == null || t == null) { return; }
            tuning = t;

            // ----- light -----
            float amb = Mathf.Max(0f, t.stationAmbientIntensity);
            RenderSettings.ambientMode         = AmbientMode.Trilight;
            RenderSettings.ambientSkyColor     = new Color(t.stationAmbientSkyR, t.stationAmbientSkyG, t.stationAmbientSkyB) * amb;
            RenderSettings.ambientEquatorColor = new Color(t.stationAmbientEquatorR, t.stationAmbientEquatorG, t.stationAmbientEquatorB) * amb;
            RenderSettings.ambientGroundColor  = new Color(t.stationAmbientGroundR, t.stationAmbientGroundG, t.stationAmbientGroundB) * amb;
            RenderSettings.reflectionIntensity = Mathf.Clamp01(t.stationReflection);
            // Haze is off when its density is zero or less.
            RenderSettings.fog                 = t.stationHazeDensity > 0f;
            RenderSettings.fogMode             = FogMode.ExponentialSquared;
            RenderSettings.fogColor            = new Color(t.stationHazeR, t.stationHazeG, t.stationHazeB);
            RenderSettings.fogDensity          = Mathf.Max(0f, t.stationHazeDensity);
            // Scaled from the sun as saved on entry, not from its current value, so applying a
            // tuning again never compounds the dimming.
            if (root.sun != null)      { root.sun.intensity = saved.sunIntensity * Mathf.Max(0f, t.stationSunKeep); }
            if (root.riderKey != null) { root.riderKey.color = new Color(t.stationKeyR, t.stationKeyG, t.stationKeyB); root.riderKey.intensity = Mathf.Max(0f, t.stationKeyIntensity); }
            if (root.riderRim != null) { root.riderRim.color = new Color(t.stationRimR, t.stationRimG, t.stationRimB); root.riderRim.intensity = Mathf.Max(0f, t.stationRimIntensity); }

            // ----- the key and the rim -----
            AimRiderLights();

            // ----- the tube hall -----
            var tube = StreetLookMath.Kelvin(t.stationTubeKelvin);
            foreach (var l in root.tubeLights) {
                if (l == null) { continue; }
                l.color     = tube;
                l.intensity = Mathf.Max(0f, t.stationTubeIntensity);
                l.range     = Mathf.Max(0.1f, t.stationTubeRange);
            }
            foreach (var l in root.signLights) {
                if (l == null) { continue; }
                l.intensity = Mathf.Max(0f, t.stationSignLight);
                l.range     = Mathf.Max(0.1f, t.stationSignRange);
            }

            if (root.riderLamp != null) { root.riderLamp.color = tube; root.riderLamp.intensity = Mathf.Max(0f, t.stationRiderLamp); }
            foreach (var l in root.boothLamps) { if (l != null) { l.range = Mathf.Max(0.1f, t.stationBoothRange); } }
            foreach (var l in root.headlights) { if (l != null) { l.intensity = Mathf.Max(0f, t.stationHeadlight); } }

            // ----- the frieze -----
            foreach (var m in root.glowMaterials) {
                if (m == null) { continue; }
                m.SetColor(C0, Glow[0]); m.SetColor(C1, Glow[1]); m.SetColor(C2, Glow[2]); m.SetColor(C3, Glow[3]);
                m.SetFloat(StrengthId, Mathf.Max(0f, t.stationGlowStrength));
                m.SetFloat(PeriodId,   Mathf.Max(0f, t.stationGlowDrift));
            }

            // Runs after the main tuning and overwrites its ambient colours, haze density, tube
            // lights and rider lamp colour.
            if (root.layout != null && root.layout.light != null && root.layout.light.on && BlockoutOn) {
                Blockout(root.layout.light, t);
            }

            // ----- the picture -----
            if (colour != null) { colour.active = true; colour.postExposure.Override(t.stationExposure); }
            if (bloom != null)  { bloom.active = true;  bloom.intensity.Override(Mathf.Max(0f, t.stationBloomIntensity)); bloom.threshold.Override(Mathf.Max(0f, t.stationBloomThreshold)); }

            // ----- the near focus -----
            if (dof != null) { dof.active = true; dof.mode.Override(DepthOfFieldMode.Gaussian); dof.gaussianMaxRadius.Override(1f); dof.highQualitySampling.Override(true); }
            SetShot(shot);
        }

        /// <summary>
        /// -stationBlockoutLight off turns the blockout light off. Default on.
        /// </summary>
        public static bool BlockoutOn {
            get {
                if (blockoutArg == null) {
                    string[] args = Environment.GetCommandLineArgs();
                    int i = Array.IndexOf(args, "-stationBlockoutLight");
                    // Read once and cached. Only "off" right after the flag, in any case, turns
                    // the light off; the flag given last with no value leaves it on.
                    blockoutArg = i >= 0 && i + 1 < args.Length && args[i + 1].ToLowerInvariant() == "off" ? "off" : "on";
                }
                return blockoutArg != "off";
            }
        }
        static string blockoutArg;

        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

        /// <summary>
        /// The blockout's one light on top of the tuning.
        /// </summary>
        static void Blockout(StationLayout.BlockoutLight b, StationLookTuning t) {
            // The grey is added after scaling, so the ambient keeps a floor even when the scale is
            // zero. With ambientGrey 0.1 and s 0, every ambient band is 0.1 grey.
            float s = Mathf.Max(0f, t.stationAmbientIntensity) * Mathf.Max(0f, b.ambientScale);
            Color grey = new Color(b.ambientGrey, b.ambientGrey, b.ambientGrey);
            RenderSettings.ambientSkyColor     = new Color(t.stationAmbientSkyR, t.stationAmbientSkyG, t.stationAmbientSkyB) * s + grey;
            RenderSettings.ambientEquatorColor = new Color(t.stationAmbientEquatorR, t.stationAmbientEquatorG, t.stationAmbientEquatorB) * s + grey;
            RenderSettings.ambientGroundColor  = new Color(t.stationAmbientGroundR, t.stationAmbientGroundG, t.stationAmbientGroundB) * s + grey;

            RenderSettings.fogDensity = Mathf.Max(0f, t.stationHazeDensity) * Mathf.Max(0f, b.hazeScale);

            var tube = StreetLookMath.Kelvin(b.tubeKelvin > 0 ? b.tubeKelvin : t.stationTubeKelvin);
            foreach (var l in root.tubeLights) {
                if (l == null) { continue; }
                l.color     = tube;
                float scale = 1f;
                if (b.tubeVary > 0f) {
                    Vector3 p = l.transform.localPosition;
                    // A fixed hash of the light's local position, in [0, 1). Each tube keeps the
                    // same variation on every Apply. With tubeVary 0.2 the scale falls between 0.8
                    // and 1.2.
                    float h = Mathf.Abs(Mathf.Sin(p.x * 12.9898f + p.z * 78.233f) * 43758.547f) % 1f;
                    scale = 1f + b.tubeVary * (h * 2f - 1f);
                }
                if (b.wallRow > 0f || b.innerRow > 0f) {
                    Vector3 p = l.transform.localPosition;
                    // The pool replaces the varied scale outright, matching within 0.3 in x and in
                    // z (poolAt.y holds z). Tubes at x below -5 take wallRow, those below 7 take
                    // innerRow, and those at 7 or beyond keep their scale.
                    if (b.poolScale > 0f && Mathf.Abs(p.x - b.poolAt.x) < 0.3f && Mathf.Abs(p.z - b.poolAt.y) < 0.3f) { scale = b.poolScale; }
                    else if (p.x < -5f) { scale *= b.wallRow > 0f ? b.wallRow : 1f; }
                    else if (p.x < 7f)  { scale *= b.innerRow > 0f ? b.innerRow : 1f; }
                }
                l.intensity = Mathf.Max(0f, t.stationTubeIntensity) * Mathf.Max(0f, b.tubeScale) * scale;
                // A tubeRange of zero keeps the range Apply set.
                if (b.tubeRange > 0f) { l.range = b.tubeRange; }
            }
            if (root.riderLamp != null) { root.riderLamp.color = tube; }

            // The surfaces: the interior's grey materials, by name.
            if (root.interior == null) { return; }
            foreach (var r in root.interior.GetComponentsInChildren<Renderer>(true)) {
                // These are shared materials, so every renderer using one of them changes with it.
                var mats = r.sharedMaterials;
                foreach (var m in mats) {
                    if (m == null || !m.HasProperty(BaseColorId)) { continue; }
                    // The first matching prefix wins. Names that match none, or a grey of zero,
                    // leave the material alone.
                    float g = m.name.StartsWith("GreyFloor",    StringComparison.Ordinal) ? b.floorGrey
                            : m.name.StartsWith("GreyWall",     StringComparison.Ordinal) ? b.wallGrey
                            : m.name.StartsWith("GreyCeiling",  StringComparison.Ordinal) ? b.ceilingGrey
                            : m.name.StartsWith("GreySolid",    StringComparison.Ordinal) ? b.solidGrey
                            : 0f;
                    // The blue runs 2% above red and green.
                    if (g > 0f) { m.SetColor(BaseColorId, new Color(g, g, g * 1.02f)); }
                }
            }
        }

        /// <summary>
        /// While we are inside.
        /// </summary>
        public static void Tick() {
            if (!Inside || root == null || tuning == null) { return; }
            double beats = Beats;

            // ----- the booth lamps: the footage's own blue blink -----
            float pulse = StationClock.Pulse(beats, tuning.stationBoothPulse, tuning.stationBoothDecay);
            int bars = (int)Math.Floor(beats / 4.0); // one lamp leads per four beats
            for (int i = 0; i < root.boothLamps.Length; i++) {
                var l = root.boothLamps[i];
                if (l == null) { continue; }
                // The leading lamp is floor(beats / 4) modulo the lamp count. At beat 13 with
                // three lamps, lamp 0 leads at 1.25 and the others run at 0.85. With no lamps the
                // loop body never runs.
                float phase = bars % root.boothLamps.Length == i ? 1.25f : 0.85f;
                l.intensity = Mathf.Max(0f, tuning.stationBoothIntensity) * pulse * phase;
                if (i < root.boothColours.Length) { l.color = root.boothColours[i]; }
            }

            // ----- the big screen: glowing on the pulse, scrolling with the beat -----
            if (root.ledMaterial != null) {
                // The screen sits at 55% of its glow with pulse at 0 and at full glow with pulse
                // at 1.
                float glow = Mathf.Max(0f, tuning.stationLedGlow) * (0.55f + 0.45f * pulse);
                root.ledMaterial.SetColor(EmissionId, Color.white * glow);
                // One full scroll every 16 beats. The emission map gets the same offset, so the
                // glow stays on the picture.
                root.ledMaterial.mainTextureOffset = new Vector2((float)((beats / 16.0) % 1.0), 0f);
                root.ledMaterial.SetTextureOffset("_EmissionMap", new Vector2((float)((beats / 16.0) % 1.0), 0f));
            }
            if (root.boothBeamMaterial != null) {
                root.boothBeamMaterial.SetColor(EmissionId, Color.white * (0.35f + 0.65f * pulse) * 0.6f);
            }

            // ----- the people opposite -----
            foreach (var m in root.crowd) {
                if (m.head == null) { continue; }
                // A head's nod scales with its depth: depth times stationNod, over 5.
                m.head.localRotation = Quaternion.Euler(StationClock.Nod(beats, m.depth * Mathf.Max(0f, tuning.stationNod) / 5f, m.lag), 0f, 0f);
            }

            TrainTick();
        }

        static Quaternion pageRest = Quaternion.identity;
        static float pageAngle;
        static Transform pageFor;

        /// <summary>
        /// Drive the train, its doors and lights, and the newspaper page off the platform's own clock.
        /// </summary>
        static void TrainTick() {
            if (root.train == null) { return; }
            // A 40 s loop counted from the entry time. A trainTimeOverride of zero or more pins
            // it.
            float t   = root.trainTimeOverride >= 0 ? root.trainTimeOverride : (float)((Now - enterTime) % 40.0);
            bool  run = StationClock.Train(t, out float shift, out float doors, out float swing);

            // The newspaper page lifts with the train's speed.
            if (root.newspaperPage != null) {
                // The rest pose is taken again whenever the page transform changes, so the lift is
                // always relative to it and never accumulates.
                if (pageFor != root.newspaperPage) { pageFor = root.newspaperPage; pageRest = pageFor.localRotation; pageAngle = 0f; }
                // Speed is the train's shift over the last 0.1 s of the loop. A shift of 5.0
                // against 4.1 is 9 per second, which lifts the page to the full 12 degrees.
                StationClock.Train(t - 0.1f, out float prev, out _, out _);
                float speed = run ? Mathf.Abs(shift - prev) / 0.1f : 0f;
                float target = 12f * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(speed / 9f));
                // Eases towards the target at a rate that does not depend on frame rate: at 60 fps
                // each frame closes about 4% of the gap.
                pageAngle = Mathf.Lerp(pageAngle, target, 1f - Mathf.Exp(-Mathf.Max(0f, Time.unscaledDeltaTime) * 2.5f));
                root.newspaperPage.localRotation = pageRest * Quaternion.Euler(0f, 0f, pageAngle);
            }

            // SetActive is called only on a change, not every frame.
            if (root.train.gameObject.activeSelf != run) { root.train.gameObject.SetActive(run); }
            if (!run) { return; }

            var p = root.train.position; p.z = root.trainStopZ + shift; root.train.position = p;
            for (int i = 0; i < root.doors.Length; i++) {
                var d = root.doors[i]; if (d == null) { continue; }
                // Doors with no sign entry open in the positive direction; travel scales with how
                // far the doors are open.
                var dp = d.localPosition; dp.z = (i < root.doorSign.Length ? root.doorSign[i] : 1f) * root.doorTravel * doors; d.localPosition = dp;
            }
            foreach (var l in root.headlights) { if (l != null) { l.transform.localRotation = Quaternion.Euler(4f, -swing, 0f); } }
            // Car lights run from 35% with the doors shut to full with them open.
            float amber = 0.35f + 0.65f * doors;
            foreach (var l in root.carLights) { if (l != null) { l.intensity = Mathf.Max(0f, tuning.stationCarLight) * amber; } }
            if (root.trainLitMaterial != null) {
                // The car's own warm glow, brighter with the doors open.
                root.trainLitMaterial.SetColor(EmissionId, new Color(1.0f, 0.86f, 0.66f) * Mathf.Max(0f, tuning.stationCarGlow) * (0.7f + 0.3f * doors));
            }
        }

        /// <summary>
        /// Aim the key and the rim off the camera's yaw, by tuning.
        /// </summary>
        static void AimRiderLights() {
            if (tuning == null || root == null) { return; }
            if (root.riderKey != null) { root.riderKey.transform.rotation = Quaternion.Euler(tuning.stationKeyPitch, cameraYaw + tuning.stationKeyYaw, 0f); }
            // The rim comes across the frame from the key.
            if (root.riderRim != null) { root.riderRim.transform.rotation = Quaternion.Euler(tuning.stationRimPitch, cameraYaw + 180f + tuning.stationRimYaw, 0f); }
        }

        /// <summary>
        /// Follow the rider: take the camera's yaw for the rider lights and carry the travelling lamp along.
        /// </summary>
        public static void FollowRider(Vector3 ground, float camYaw) {
            if (root == null) { return; }
            // The rider's yaw, whether or not we are entered.
            cameraYaw = camYaw;
            if (Inside) { AimRiderLights(); }
            if (root.riderLamp != null) {
                // Home is taken only on the first move after an EndFollow, so it stays where the
                // scene placed the lamp.
                if (!lampMoved) { lampHome = root.riderLamp.transform.position; lampMoved = true; }
                // The lamp sits above the rider and behind, offset to one side, turned with the
                // camera.
                root.riderLamp.transform.position = ground + Quaternion.Euler(0f, camYaw, 0f) * new Vector3(-0.6f, 2.6f, -1.1f);
            }
        }

        /// <summary>Put the travelling lamp back where the station scene has it.</summary>
        public static void EndFollow() {
            if (root != null && root.riderLamp != null && lampMoved) { root.riderLamp.transform.position = lampHome; }
            lampMoved = false;
        }
        static Vector3 lampHome;
        static bool lampMoved;
        /// <summary>The yaw the rider lights are aimed along.</summary>
        static float cameraYaw;

        // ----- the take selector -----

        /// <summary>Which of the takes is looked through. Main when nothing has been chosen.</summary>
        public static StationShotKind Shot => shot;
        static StationShotKind shot = StationShotKind.Main;

        /// <summary>
        /// Switch the look to one of the takes: the rider lights are aimed along its view and the focus
        /// set to its distance.
        /// </summary>
        public static void SetShot(StationShotKind kind) {
            shot = kind;
            // The choice is kept even when the take cannot be framed, so the next Apply, which
            // calls SetShot, uses it.
            if (root == null || !root.Frame(kind, out Vector3 camPos, out Vector3 aim, out _, out float focus)) { return; }

            Vector3 flat = aim - camPos;
            flat.y = 0f;
            // A view straight up or down has no yaw, so the last yaw is kept instead.
            if (flat.sqrMagnitude > 1e-6f) { cameraYaw = Quaternion.LookRotation(flat).eulerAngles.y; }

            // The yaw is stored even outside; the Apply on entry aims the lights with it.
            if (!Inside) { return; }

            AimRiderLights();

            SetFocus(focus);
        }

        /// <summary>
        /// The focus range, published into the look's existing DOF override rather than a new one.
        /// </summary>
        public static void SetFocus(float distance) {
            if (dof == null || tuning == null) { return; }
            // Focus is at least 0.2. With focus 2, start 0.5 and end 0.3, the blur runs from 2.5
            // to 2.6: the end stays 0.1 past the start for any non-negative start.
            float d = Mathf.Max(0.2f, distance);
            dof.gaussianStart.Override(d + Mathf.Max(0f, tuning.stationDofStart));
            dof.gaussianEnd  .Override(d + Mathf.Max(tuning.stationDofStart + 0.1f, tuning.stationDofEnd));
        }

        /// <summary>The profile the platform's own post volume is built on, and the overrides it holds.</summary>
        static VolumeProfile profile;
        static ColorAdjustments colour;
        static Bloom bloom;
        static DepthOfField dof;

        /// <summary>Everything the look takes over, as it was on entry.</summary>
        struct Saved {
            public AmbientMode ambientMode;
            public Color sky;
            public Color equator;
            public Color ground;
            public float ambientIntensity;
            public float reflection;
            public bool fog;
            public FogMode fogMode;
            public Color fogColour;
            public float fogDensity;
            public float sunIntensity;
            public Quaternion keyRot;
            public Quaternion rimRot;
            public Color keyColour;
            public Color rimColour;
            public float keyIntensity;
            public float rimIntensity;
            public bool snowing;
        }
    }
}
