using System;
using System.Globalization;
using System.IO;
using System.Text;
using NorvaLor.Station;
using UnityEngine;
using UnityEngine.Audio;

namespace NorvaLor.Feedback
{
    /// <summary>Ride-sound ducking and the music itself: one rule in MusicMix, the pieces from
    /// MusicPiece, decoded, levelled and turned into AudioClips. A local piece from the
    /// owner's folder is loaded a slice each frame and crossed over to once it is ready.
    /// DefaultExecutionOrder puts this after the run so readouts are read fresh. Review lap:
    /// -musicTrace writes the mixer state each frame to a CSV, and -musicLaps runs a scripted
    /// lap (ride, fall, ride, results, run it back) at startup.</summary>
    [DefaultExecutionOrder(300)]
    public sealed class GameMusic : MonoBehaviour
    {
        public static GameMusic Instance { get; private set; }
        public bool Sounds { get; private set; }
        public MusicState State { get { return Mix.State; } }
        public string LocalFolder { get; private set; }
        public double WorstLocalSliceMs { get; private set; }
        public string[] LocalRoles { get; private set; } = new string[0];

        /// <summary>The mix and one channel per voice, indexed by MusicVoice.</summary>
        public readonly MusicMix Mix = new MusicMix();
        /// <summary>
        /// Five slots, one per MusicVoice value and indexed by it; only the four roles fill theirs,
        /// so the other slots (the film's among them) stay null and every loop over chan skips
        /// nulls.
        /// </summary>
        readonly Channel[] chan = new Channel[5];
        LocalLoad[] loadsQueue = new LocalLoad[0];

        /// <summary>Overrides the mix inputs otherwise taken from the run; null when unused.</summary>
        public static Func<MusicMix.Inputs> Place;
        /// <summary>Set while a film plays; passed on to the mix.</summary>
        public static bool FilmPlaying;
        /// <summary>The film's own source, faded with the rest.</summary>
        public static AudioSource FilmSource;

        RunManager run;
        RiderController rider;
        float traceStart = -1f;

        /// <summary>One voice in the mix: the house piece and, once a local piece has arrived,
        /// a second source started from sample zero and faded the other way.</summary>
        sealed class Channel
        {
            public string Role;
            public MusicVoice Voice;
            public bool Loop;
            public AudioSource House, Local;
            public MusicPiece HousePiece;
            public LocalLoad Loading;
            public LocalLoad LocalDone;
            public bool LocalReady, Crossing;
            public float Cross;
            /// <summary>AudioSettings.dspTime when the local source was last started: the
            /// booth's clock on a local beat is (dspTime - start) mod the piece.</summary>
            public double LocalPlayDsp;
            public int Started;

            /// <summary>Seconds into the local piece, 0 when there is none playing yet.</summary>
            public double LocalTime { get { return LocalDone == null ? 0 : (AudioSettings.dspTime - LocalPlayDsp) % Math.Max(0.001, (double) LocalDone.Frames / LocalDone.Rate); } }

            public bool Has { get { return House != null || LocalReady; } }
            /// <summary>The level of the local or the house piece.</summary>
            public float LevelDb(bool local) { return local ? LocalDone.LevelDb : HousePiece.LevelDb; }
            /// <summary>The source heard now: the house piece until the cross-over to the local
            /// one has begun, or the local one when there is no house piece.</summary>
            public AudioSource Active { get { return (!LocalReady || !(Cross > 0f)) && House != null ? House : Local; } }
            public bool ActiveHasGrid { get { return Active == Local && LocalDone != null ? LocalDone.Grid.Length > 0 : HousePiece != null && HousePiece.Grid.Length > 0; } }
            /// <summary>
            /// The 90 and 0 fallbacks match the silent clock's 90 BPM that BoothClock logs.
            /// </summary>
            public float ActiveBpm { get { return Active == Local && LocalDone != null ? LocalDone.Bpm : (HousePiece == null ? 90f : HousePiece.Bpm); } }
            public double ActiveFirstDownbeat { get { return Active == Local && LocalDone != null ? LocalDone.FirstDownbeat : (HousePiece == null ? 0d : HousePiece.FirstDownbeat); } }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // Review mode: the tape drives the rider through every state and the rule above
            // would mix music into those shots.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-tape") >= 0) return;
            RunManager r = RunManager.Instance;
            // With no run there is nothing to follow, so no GameMusic object is made at all.
            if (r == null) return;
            var go = new GameObject("GameMusic");
            var m = go.AddComponent<GameMusic>();
            // AddComponent runs Awake straight away but Start only later, so run is set before
            // Start reads it.
            m.run = r;
            string[] a = Environment.GetCommandLineArgs();
            int t = Array.IndexOf(a, "-musicTrace");
            // The trace is only switched on when a path follows the flag.
            if (t >= 0 && t + 1 < a.Length) m.tracePath = a[t + 1];
            int li = Array.IndexOf(a, "-musicLaps");
            // Laps only run in batch mode. The count defaults to 3 when the next argument is
            // missing or not a number, and is clamped to 1..20, so "-musicLaps 50" gives 20.
            if (li >= 0 && Application.isBatchMode)
            {
                var laps = go.AddComponent<MusicLaps>();
                laps.Laps = li + 1 < a.Length && int.TryParse(a[li + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int n2) ? Mathf.Clamp(n2, 1, 20) : 3;
                laps.Run = r;
            }
        }

        string tracePath;
        StreamWriter trace;
        void Trace()
        {
            if (tracePath == null) return;
            // The file is opened on the first traced frame. If it fails, tracePath is cleared so
            // the open is not retried every frame.
            if (trace == null)
            {
                try { trace = new StreamWriter(tracePath, false, new UTF8Encoding(false)); trace.WriteLine("t,run,mode,held,rider,state,rideHeard,ridePos,rideStarts,shopHeard,stingHeard,stationHeard,dipDb,pauseDb"); }
                catch (Exception e) { Debug.LogWarning("[Music] -musicTrace " + tracePath + ": " + e.Message); tracePath = null; return; }
                // The clock starts when the header is written, so the first row's t is near zero.
                traceStart = Time.realtimeSinceStartup;
            }
            CultureInfo ic = CultureInfo.InvariantCulture;
            string H(MusicVoice v) { return Mix.Heard(v).ToString("0.00", ic); }
            // The columns must match the header written above. Index 1 of Position and Starts is
            // the ride voice's slot, as in BoothClock.
            trace.WriteLine((Time.realtimeSinceStartup - traceStart).ToString("0.0000", ic) + "," + run.RunId + "," + run.Mode + "," + (run.Held ? 1 : 0) + "," + (rider != null ? rider.State.ToString() : "none") + "," + Mix.State + "," + H(MusicVoice.Ride) + "," + Mix.Position[1].ToString("0.0000", ic) + "," + Mix.Starts[1] + "," + H(MusicVoice.Shop) + "," + H(MusicVoice.Sting) + "," + H(MusicVoice.Station) + "," + Mix.LandingDb.ToString("0.00", ic) + "," + Mix.PauseDb.ToString("0.00", ic));
        }
        void CloseTrace() { if (trace != null) { trace.Flush(); trace.Dispose(); trace = null; } }

        void Start()
        {
            Instance = this;
            run.Restarted += OnRestart;
            run.Finished += OnFinish;
            rider = run.rider;
            if (rider != null) { rider.Landed += OnLanded; rider.Bailed += OnBail; }

            RideAudioOutput o = RideAudioOutput.Instance;
            // Every source hangs off o, so o is known to be non-null for the rest of Start.
            Sounds = RideAudioOutput.Mode == RideAudioOutput.OutputMode.Live && o != null && o.isActiveAndEnabled;
            string[] args = Environment.GetCommandLineArgs();
            LocalFolder = LocalMusic.Folder(args, Application.persistentDataPath);
            // The rule in one place: a batch run and an audio-off run never read the folder.
            string localWhy;
            bool localAllowed = LocalMusic.Allowed(Application.isBatchMode, args, out localWhy);
            // Returning here leaves chan all null, LocalRoles empty and PassThrough false. Update
            // still steps the mix and logs its states.
            if (!Sounds)
            {
                Debug.Log("[Music] " + (RideAudioOutput.Mode == RideAudioOutput.OutputMode.Off ? "-audio off" : RideAudioOutput.Mode == RideAudioOutput.OutputMode.Muted ? "an automatic run (muted)" : "no ride sound in the scene") + ": the states are followed and logged, nothing is read or played");
                Debug.Log("[Music] " + LocalMusic.Line(false, localAllowed ? "nothing plays: not a live session" : localWhy, LocalFolder, new string[0]));
                return;
            }
            string music = Path.Combine(Application.streamingAssetsPath, "Music");
            // Each role's house piece, decoded and turned into a clip, and its local piece,
            // where there is one, queued for loading.
            var localRoles = new System.Collections.Generic.List<string>();
            var loadsList = new System.Collections.Generic.List<LocalLoad>();
            // vs must line up with LocalMusic.Roles (shop, ride, sting, station), because i
            // indexes both arrays.
            MusicVoice[] vs = { MusicVoice.Shop, MusicVoice.Ride, MusicVoice.Sting, MusicVoice.Station };
            string[] roles = LocalMusic.Roles;
            for (int i = 0; i < roles.Length; i++)
            {
                string role = roles[i];
                // The sting plays once; every other role loops.
                var c = new Channel { Role = role, Voice = vs[i], Loop = role != "sting" };
                // The house piece always plays first; the local one, where allowed and
                // present, is loaded alongside.
                LocalMusic.Choice house = LocalMusic.Choose(role, LocalFolder, music, false, File.Exists);
                // house passes allowed=false, so it only ever names the app's pack and is null
                // when the pack lacks the file. pick names the folder copy when one may be read.
                LocalMusic.Choice pick = LocalMusic.Choose(role, LocalFolder, music, localAllowed, File.Exists);
                string path = house.Path;
                if (path != null)
                {
                    string why;
                    MusicPiece p = MusicPiece.Read(path, role, out why);
                    if (p == null) { Debug.LogWarning("[Music] no usable " + role + " piece at " + path + (why != null ? " (" + why + ")" : "")); }
                    else
                    {
                        // A .bespoke sidecar beside the piece marks it as the owner's.
                        p.Bespoke = File.Exists(Path.Combine(music, role + ".bespoke"));
                        c.HousePiece = p;
                        AudioClip clip = AudioClip.Create("music_" + role, p.Frames, p.Channels, p.Rate, false);
                        clip.SetData(p.Samples, 0);
                        // The clip now holds the audio; HousePiece keeps only its level, grid and
                        // beat.
                        p.Samples = null;
                        c.House = NewSource(o, clip, c.Loop);
                        Debug.Log("[Music] " + role + ": " + (p.Bespoke ? "the owner's piece" : "the house piece") + ", " + p.Rate + " Hz, " + p.Channels + " ch, " + ((float) p.Frames / p.Rate).ToString("0.000", CultureInfo.InvariantCulture) + " s, levelled " + p.LevelDb.ToString("+0.0;-0.0", CultureInfo.InvariantCulture) + " dB" + (p.Grid.Length > 0 ? " (" + p.Grid + ")" : " (no grid: loops the whole file)"));
                    }
                }
                else if (role != "station")
                    Debug.LogWarning("[Music] no " + role + " piece at " + Path.Combine(music, role + ".wav"));
                // A local piece is queued even when there is no house piece; it then becomes the
                // voice's only source once PumpLocal finishes it.
                if (pick.Local)
                {
                    localRoles.Add(role);
                    c.Loading = LocalLoad.Begin(role, pick.Path);
                    c.Loading.Loop = c.Loop;
                    loadsList.Add(c.Loading);
                }
                // Stored by voice, not by i.
                chan[(int) vs[i]] = c;
            }
            LocalRoles = localRoles.ToArray();
            loadsQueue = loadsList.ToArray();
            Debug.Log("[Music] " + LocalMusic.Line(localAllowed, localWhy, LocalFolder, LocalRoles));
            if (!SoundSettings.MusicOn) Debug.Log("[Music] MUSIC off" + (SoundSettings.MusicOffByArg ? " (-music off)" : "") + ": the shop loop, the ride beat, the station's piece and the sting are silent; a film's own sound and the ride's sound play");
            // The mix learns whether the station has a piece of its own.
            Mix.SetStationPiece(chan[(int) MusicVoice.Station].House != null);
            // Set only in a live session with channels built; OnDestroy clears it again.
            RideAudioOutput.PassThrough = true;
        }

        static AudioSource NewSource(RideAudioOutput o, AudioClip clip, bool loop)
        {
            AudioSource s = o.gameObject.AddComponent<AudioSource>();
            s.clip = clip;
            s.loop = loop;
            s.playOnAwake = false;
            s.spatialBlend = 0;
            // The source stays silent until UpdateChannel sets a volume, and it never starts on
            // its own.
            s.volume = 0;
            s.bypassListenerEffects = false;
            return s;
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            foreach (Channel c in chan) if (c != null && c.Loading != null) c.Loading.Cancel();
            if (run != null) { run.Restarted -= OnRestart; run.Finished -= OnFinish; }
            if (rider != null) { rider.Landed -= OnLanded; rider.Bailed -= OnBail; }
            RideAudioOutput.PassThrough = false;
            // Back to unity gain so the ride sound is not left ducked once the music is gone.
            RideAudioOutput.RideSoundGain = 1f;
            CloseTrace();
        }

        /// <summary>
        /// Closing here flushes the CSV on quit.
        /// </summary>
        void OnApplicationQuit() { CloseTrace(); }

        void OnRestart()
        {
            // A restart while the run is held does not start the music again.
            if (!run.Held) Mix.RunStarted();
        }
        void OnFinish() { Mix.Finished(); }
        void OnLanded(LandingQuality q) { if (q != LandingQuality.Bail) Mix.Landed(); } // a bail has its own event
        void OnBail(BailReason r) { Mix.Bailed(); }

        /// <summary>Pump the first local piece still loading, a bounded slice each frame; once
        /// it is done, give its voice a second source, or log why it is skipped.</summary>
        void PumpLocal()
        {
            foreach (Channel c in chan)
            {
                if (c == null || c.Loading == null) continue;
                LocalLoad done = c.Loading;
                bool pending = done.Pump();
                if (done.WorstSliceMs > WorstLocalSliceMs) WorstLocalSliceMs = done.WorstSliceMs;
                // Only the first channel still loading is pumped, so local pieces load one after
                // another in role order, one slice per frame.
                if (pending) return;
                // Loading is cleared on failure as well, so a failed load is never pumped again.
                c.Loading = null;
                if (done.Failed)
                {
                    Debug.Log("[Music] " + c.Role + ": the local piece " + done.Path + " is skipped (" + done.Why + "); " + (c.House != null ? "the house piece stays" : "nothing plays for it"));
                    return;
                }
                c.LocalDone = done;
                c.Local = NewSource(RideAudioOutput.Instance, done.Clip, c.Loop);
                c.LocalReady = true;
                // The station now has a piece of its own.
                if (c.Voice == MusicVoice.Station) Mix.SetStationPiece(true);
                Debug.Log("[Music] " + c.Role + ": the local piece is ready, " + done.Rate + " Hz, " + done.Channels + " ch, " + ((float) done.Frames / done.Rate).ToString("0.000", CultureInfo.InvariantCulture) + " s, levelled " + done.LevelDb.ToString("+0.0;-0.0", CultureInfo.InvariantCulture) + " dB" + (done.Grid.Length > 0 ? " (" + done.Grid + ")" : " (no grid)") + "; read and decoded off the main thread in " + done.DecodeMs.ToString("0") + " ms, the main thread's part " + done.TotalMs.ToString("0.00", CultureInfo.InvariantCulture) + " ms (worst " + done.WorstSliceMs.ToString("0.00", CultureInfo.InvariantCulture) + " ms)");
                return;
            }
        }

        void Update()
        {
            // With no override, a held run counts as none of riding, paused or results. film is
            // always taken from FilmPlaying, even under Place.
            MusicMix.Inputs f = Place != null ? Place() : new MusicMix.Inputs { riding = !run.Held && run.Mode == RunMode.Riding, paused = !run.Held && run.Mode == RunMode.Paused, results = !run.Held && run.Mode == RunMode.Results };
            f.film = FilmPlaying;
            Mix.MusicOn = SoundSettings.MusicOn;
            // The pump runs before Step, and the channels, booth and trace read the mix after it,
            // so all of them see this frame's levels.
            if (Sounds) PumpLocal();
            Mix.Step(Time.unscaledDeltaTime, f);
            string said = Mix.TakeSaid();
            if (said != null) Debug.Log("[Music] " + said + " | heard " + Levels());
            Trace();
            BoothClock();
            // With sound off, -80 dB makes every channel quiet.
            float trim = SoundSettings.On ? SoundSettings.VolumeDb : -80f;
            // The ride sound is ducked by the mix; RideAudioOutput applies the gain.
            float rg = Mix.RideSoundDuckNow < 0 ? Mathf.Pow(10, Mix.RideSoundDuckNow / 20f) : 1f;
            RideAudioOutput.RideSoundGain = rg;
            if (Sounds)
            {
                foreach (Channel c in chan) if (c != null) UpdateChannel(c, trim);
                // The little film's own sound, faded the same way.
                if (FilmSource != null)
                {
                    float h = Mix.Heard(MusicVoice.Film);
                    // Film level plus trim in dB; for example -6 + -6 = -12 dB gives a volume of
                    // about 0.25.
                    FilmSource.volume = h <= -79.99f || trim <= -80 ? 0f : Mathf.Clamp01(Mathf.Pow(10f, (h + trim) / 20f));
                }
            }
        }

        /// <summary>Start the local piece from sample zero, optionally stopping it first, and
        /// note the DSP time it started at.</summary>
        static void PlayLocal(Channel c, bool stopFirst)
        {
            c.LocalDone.Rewind();
            if (stopFirst) c.Local.Stop();
            c.Local.timeSamples = 0;
            c.Local.Play();
            // Taken right after Play; LocalTime counts from this moment.
            c.LocalPlayDsp = AudioSettings.dspTime;
        }
        void UpdateChannel(Channel c, float vol)
        {
            int i = (int) c.Voice;
            float heard = Mix.Heard(c.Voice);
            bool quiet = heard <= -79.99f || vol <= -80f;
            // The cross-over is decided once: after that, Cross is 1 or Crossing is set.
            if (c.LocalReady && c.Cross < 1f && !c.Crossing)
            {
                bool take = c.House != null && c.House.isPlaying;
                // Only a house piece that is playing and audible is faded over. The sting never
                // cross-fades: it waits until its house piece stops and then switches outright.
                if (take && !quiet && c.Voice != MusicVoice.Sting) { c.Crossing = true; PlayLocal(c, true); Debug.Log("[Music] " + c.Role + ": crossing over from the house piece to the local piece in " + 0.5f + " s"); }
                else if (!take) c.Cross = 1f; // the house piece is not playing: switch outright
            }
            if (c.Crossing)
            {
                // Unscaled time, so a paused game does not stall the fade. At 60 fps each frame
                // adds about 0.033, so the fade takes about 30 frames.
                c.Cross = Mathf.Min(1f, c.Cross + Time.unscaledDeltaTime / 0.5f);
                if (c.Cross >= 1f) { c.Crossing = false; if (c.House != null) c.House.Stop(); }
            }
            // Starts counts each new start the mix gives this voice; any change since the last
            // frame means it must begin again.
            if (Mix.Starts[i] != c.Started)
            {
                c.Started = Mix.Starts[i];
                // A new start of this voice: both sources stop and the right one restarts from zero.
                if (c.House != null) c.House.Stop();
                if (c.Local != null) c.Local.Stop();
                bool local = c.LocalReady && (c.Cross >= 1f || c.House == null);
                // When a fade is under way, both sources restart from zero together so they stay
                // aligned until the fade ends.
                if (c.Crossing) { c.House.timeSamples = 0; c.House.Play(); PlayLocal(c, false); }
                else if (local) PlayLocal(c, false);
                else if (c.House != null) { c.House.timeSamples = 0; c.House.Play(); }
            }
            // Equal-power cross-fade: the local piece rises along a sine, the house piece falls
            // along a cosine.
            float fh = c.Cross >= 1 ? 1f : c.Cross <= 0 ? 0f : Mathf.Sin(c.Cross * Mathf.PI * 0.5f);
            // fh scales the local source and fl the house source. At Cross 0.5 both are about
            // 0.707, so their powers still sum to 1.
            float fl = c.Cross >= 1 ? 0f : c.Cross <= 0 ? 1f : Mathf.Cos(c.Cross * Mathf.PI * 0.5f);
            // Mix level, piece levelling and trim all add in dB. For example -10 - 3 + 0 = -13 dB
            // gives about 0.22; Clamp01 caps any positive sum at 1.
            if (c.House != null) c.House.volume = quiet ? 0f : Mathf.Clamp01(Mathf.Pow(10f, (heard + c.HousePiece.LevelDb + vol) / 20f) * fl);
            if (c.Local != null) c.Local.volume = quiet ? 0f : Mathf.Clamp01(Mathf.Pow(10f, (heard + c.LocalDone.LevelDb + vol) / 20f) * fh);
            // Once a voice other than the sting is silent and meant to stay so, its sources stop.
            if (quiet && c.Voice != MusicVoice.Sting && Mix.Target[i] <= -80)
            {
                if (c.House != null && c.House.isPlaying) c.House.Stop();
                if (c.Local != null && c.Local.isPlaying) c.Local.Stop();
            }
        }

        /// <summary>The clock the station's lamps and the crowd's nods keep: the beat of the
        /// piece the station follows while it is heard, otherwise the silent clock at 90 BPM.
        /// Said once per change, naming which beat and why, never every frame.</summary>
        string boothSaid;
        void BoothClock()
        {
            if (Mix.State == MusicState.Station)
            {
                // Whose beat the station learns from now, decided once in the mix, not here.
                Channel senderC = chan[Mix.StationOwn ? 4 : 1];
                AudioSource sender = senderC?.Active;
                bool follow = senderC != null && sender != null && MusicMix.BoothFollowsMusic(Mix.State, Sounds, SoundSettings.On, Mix.Heard(senderC.Voice), sender.isPlaying, senderC.ActiveHasGrid);
                string akey = Mix.StationOwn ? "the station's own piece" : "the ride beat";
                // The local piece's time comes from the DSP clock; the house piece's comes from
                // its sample position. Max(1, …) keeps a zero frequency from dividing by zero.
                if (follow) StationLook.MusicTime(sender == senderC.Local ? senderC.LocalTime : (double) sender.timeSamples / Mathf.Max(1, sender.clip.frequency), senderC.ActiveBpm, senderC.ActiveFirstDownbeat);
                // Logged only when the line changes.
                string kept = follow ? akey + "'s own time (" + senderC.ActiveBpm.ToString("0.#", CultureInfo.InvariantCulture) + " BPM, first downbeat " + senderC.ActiveFirstDownbeat.ToString("0.000", CultureInfo.InvariantCulture) + " s)" : "the station's silent clock at " + 90f.ToString("0", CultureInfo.InvariantCulture) + " BPM (" + (!Sounds ? "nothing plays: not a live session" : !SoundSettings.On ? "SOUND off" : !SoundSettings.MusicOn ? "MUSIC off" : (senderC != null && senderC.Active != null && !senderC.ActiveHasGrid ? akey + " has no grid" : "the beat not heard")) + ")";
                if (kept != boothSaid) { boothSaid = kept; Debug.Log("[Music] the booth's lamps and the crowd's nods on " + kept); }
            }
            else boothSaid = null;
        }

        public string Levels()
        {
            CultureInfo ic = CultureInfo.InvariantCulture;
            // At -79.99 dB or below a voice is shown as off.
            string L(MusicVoice v) { float db = Mix.Heard(v); return db <= -79.99f ? "off" : db.ToString("0.0", ic); }
            return "shop " + L(MusicVoice.Shop) + ", ride " + L(MusicVoice.Ride) + ", sting " + L(MusicVoice.Sting) + ", film " + L(MusicVoice.Film) + ", station " + L(MusicVoice.Station) + " dB; ride sound duck " + Mix.RideSoundDuckDb.ToString("0", ic) + " dB; volume " + SoundSettings.Volume + " (" + SoundSettings.VolumeDb.ToString("0", ic) + " dB), sound " + (SoundSettings.On ? "on" : "off") + ", music " + (SoundSettings.MusicOn ? "on" : "off") + (Sounds ? "" : " (nothing plays: not a live session)");
        }
    }

    /// <summary>Review only (-musicLaps N): each lap rides and falls, then restarts, pauses and
    /// restarts, or shows the results and runs it back; the first lap also pauses and resumes.
    /// Uses the same actions a finger would.</summary>
    public sealed class MusicLaps : MonoBehaviour
    {
        public int Laps = 3;
        public RunManager Run;
        System.Collections.IEnumerator Start()
        {
            var wait = new WaitForSecondsRealtime(0.25f);
            while (Run == null || Run.Held || Run.Mode != RunMode.Riding || Run.rider == null) yield return wait;
            Debug.Log("[MusicLaps] " + Laps + " laps: ride 3 s, fall, then restart or the results and run it back");
            for (int lap = 1; lap <= Laps; lap++)
            {
                // Lap 1 is 1.5 + 1.5 s of riding around a 1 s pause, about 3 s of ride as on the
                // other laps.
                yield return new WaitForSecondsRealtime(lap == 1 ? 1.5f : 3f); // ~3 s of ride, once with a pause under it
                if (lap == 1) { Run.OnlinePause(); Debug.Log("[MusicLaps] lap 1: pause"); yield return new WaitForSecondsRealtime(1.0f); Run.Resume(); Debug.Log("[MusicLaps] lap 1: resume"); yield return new WaitForSecondsRealtime(1.5f); }
                Run.rider.Bail(BailReason.Crash);
                Debug.Log("[MusicLaps] lap " + lap + ": a fall (run " + Run.RunId + ")");
                yield return new WaitForSecondsRealtime(1.5f);
                // Even laps show the results, laps 3, 7, … pause after the fall, and the rest
                // restart straight away. Three laps give restart, results, pause.
                if (lap % 2 == 0)
                {
                    // Let the results show for a while, then run it back.
                    Run.NotifyFinish();
                    float until = Time.realtimeSinceStartup + 3f;
                    while (Run.Mode != RunMode.Results && Time.realtimeSinceStartup < until) yield return null;
                    Debug.Log("[MusicLaps] lap " + lap + ": " + (Run.Mode == RunMode.Results ? "the results" : "no results came (mode " + Run.Mode + ")"));
                    yield return new WaitForSecondsRealtime(5.1f);
                    Run.Restart();
                    Debug.Log("[MusicLaps] lap " + lap + ": run it back (run " + Run.RunId + ")");
                }
                else if (lap % 4 == 3)
                {
                    // Laps 3, 7, ...: a pause after the fall, then a restart from it.
                    Run.OnlinePause();
                    Debug.Log("[MusicLaps] lap " + lap + ": pause after the fall");
                    yield return new WaitForSecondsRealtime(0.8f);
                    Run.Restart();
                    Debug.Log("[MusicLaps] lap " + lap + ": RESTART from the pause (run " + Run.RunId + ")");
                }
                else
                {
                    Run.Restart();
                    Debug.Log("[MusicLaps] lap " + lap + ": restart (run " + Run.RunId + ")");
                }
            }
            yield return new WaitForSecondsRealtime(3f);
            Debug.Log("[MusicLaps] done");
            // Close the trace before quitting.
            if (GameMusic.Instance != null) GameMusic.Instance.SendMessage("CloseTrace", SendMessageOptions.DontRequireReceiver);
            Application.Quit();
        }
    }
}
