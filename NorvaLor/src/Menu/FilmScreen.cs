using System;
using System.Globalization;
using NorvaLor.Feedback;
using NorvaLor.Look;
using NorvaLor.Tapes;
using UnityEngine;
using UnityEngine.Video;

namespace NorvaLor.Menu
{
    /// <summary>
    /// The film on the glass: a shelf entry's video, played to a target
    /// texture and drawn over the frame, as tall as the glass less
    /// FilmBottomUnits. Its frame is also written into captured stills, and
    /// its sound goes to the music's film voice when the session sounds.
    /// </summary>
    public sealed class FilmScreen : MonoBehaviour
    {
        /// <summary>
        /// Design units kept clear at the bottom of the glass (of a 1600 x 900
        /// design when Units does not say): the film's height leaves them out.
        /// </summary>
        public const float FilmBottomUnits = 108f;

        /// <summary>
        /// The size, in design units, of the canvas the UI lays out on. Null,
        /// or under a unit high, falls back to 1600 x 900.
        /// </summary>
        public Func<UnityEngine.Vector2> Units;

        VideoPlayer vp;
        RenderTexture rt;
        AudioSource sound;
        ShelfEntry entry;
        Action ended;
        Texture2D readBack;
        float started;

        public bool Playing => entry != null;
        public ShelfEntry Entry => entry;
        public long Frame => vp != null ? vp.frame : -1;
        public bool Prepared => vp != null && vp.isPrepared;

        public void Play(ShelfEntry e, Action onEnd)
        {
            // Stopping first drops the previous entry and its end callback without logging, so a
            // replaced film never calls the old onEnd.
            Stop(say: false);
            entry = e;
            ended = onEnd;

            if (rt == null)
            {
                // Created once and reused by every later Play. Its 540 x 960 is the same 9 wide by
                // 16 high as Place's rect.
                rt = new RenderTexture(540, 960, 0, RenderTextureFormat.ARGB32,
                    RenderTextureReadWrite.sRGB)
                {
                    name = "FilmScreen",
                };
                rt.Create();
            }
            // Blank it so the last film's final frame does not show before this film's first frame
            // arrives.
            ClearRt();

            if (vp == null)
            {
                vp = gameObject.AddComponent<VideoPlayer>();
                vp.playOnAwake = false;
                vp.renderMode = VideoRenderMode.RenderTexture;
                vp.aspectRatio = VideoAspectRatio.FitInside;
                vp.skipOnDrop = true; // behind on a frame, drop the frame: hold the rate
                // These handlers are added only once, when the player is made. They go through
                // End, which ignores events that arrive after Stop.
                vp.loopPointReached += _ => End("the film ended");
                vp.errorReceived += (_, msg) =>
                {
                    UnityEngine.Debug.LogWarning("[Tapes] the film did not play: " + msg);
                    End("the film did not play");
                };
            }
            vp.targetTexture = rt;
            vp.isLooping = false;
            vp.source = VideoSource.Url;
            vp.url = "file://" + e.FilmPath;
            // The audio clock when played, game time under the batch benches.
            vp.timeUpdateMode = Application.isBatchMode
                ? VideoTimeUpdateMode.GameTime
                : VideoTimeUpdateMode.DSPTime;

            // Sound needs music that sounds and an output to hang the source on. Otherwise the
            // film plays with no audio.
            bool sound = GameMusic.Instance != null && GameMusic.Instance.Sounds
                      && RideAudioOutput.Instance != null;
            if (sound)
            {
                if (this.sound == null)
                {
                    // The AudioSource sits on the output's object and is added once, then reused.
                    this.sound = RideAudioOutput.Instance.gameObject.AddComponent<AudioSource>();
                    this.sound.playOnAwake = false;
                    this.sound.spatialBlend = 0f;
                }
                // The source starts silent, and this class never raises its volume.
                this.sound.volume = 0f;
                vp.audioOutputMode = VideoAudioOutputMode.AudioSource;
                vp.controlledAudioTrackCount = 1;
                vp.EnableAudioTrack(0, true);
                vp.SetTargetAudioSource(0, this.sound);
                GameMusic.FilmSource = this.sound;
            }
            else
            {
                vp.audioOutputMode = VideoAudioOutputMode.None;
            }
            // This is set whether or not the film has sound.
            GameMusic.FilmPlaying = true;

            started = UnityEngine.Time.unscaledTime;
            vp.Play();
            UnityEngine.Debug.Log("[Tapes] PLAY " + e.Name + ": " + e.FilmPath
                + (sound ? " with its sound on the music's film voice" : " with no sound (this session does not sound)"));
        }

        public void Stop(bool say = true)
        {
            if (entry == null) return;
            if (say) UnityEngine.Debug.Log("[Tapes] the film stopped at frame " + Frame + " ("
                + (UnityEngine.Time.unscaledTime - started).ToString("0.0",
                    NumberFormatInfo.InvariantInfo) + " s)");
            entry = null;
            ended = null;
            if (vp != null) vp.Stop();
            GameMusic.FilmPlaying = false;
            GameMusic.FilmSource = null;
            ClearRt();
        }

        void End(string why)
        {
            if (entry == null) return; // already stopped (a stale event, a stop that called us)
            UnityEngine.Debug.Log("[Tapes] " + why + " at frame " + Frame + " ("
                + (UnityEngine.Time.unscaledTime - started).ToString("0.0",
                    NumberFormatInfo.InvariantInfo) + " s)");
            // Take the callback before Stop clears it, and invoke it afterwards. That way it can
            // start another Play without that Play being wiped.
            var after = ended;
            Stop(say: false);
            after?.Invoke();
        }

        void ClearRt()
        {
            if (rt == null) return;
            // Put the previous active texture back, since this can run in the middle of a frame's
            // rendering.
            var was = RenderTexture.active;
            RenderTexture.active = rt;
            GL.Clear(false, true, Color.black);
            RenderTexture.active = was;
        }

        /// <summary>
        /// The still hook is live only while this is enabled.
        /// </summary>
        void OnEnable() => OffscreenCapture.OverlayTop += DrawOnStill;
        void OnDisable() => OffscreenCapture.OverlayTop -= DrawOnStill;

        void OnDestroy()
        {
            if (rt != null)
            {
                rt.Release();
                Destroy(rt);
            }
            if (readBack != null) Destroy(readBack);
        }

        /// <summary>
        /// The film's rect on a canvas of w x h: as tall as the canvas less
        /// FilmBottomUnits, 9 wide to 16 high, centered.
        /// </summary>
        public Rect Place(float w, float h)
        {
            // For example, with 1600 x 900 units on a 1600 x 900 canvas: height = (900 - 108) /
            // 900 * 900 = 792 and width = 445.5. The rect starts at (577.25, 54).
            Vector2 units = Units != null ? Units() : new Vector2(1600f, 900f);
            if (units.y < 1f)
                units = new Vector2(1600f, 900f);
            float height = (units.y - FilmBottomUnits) / units.y * h;
            float width = height * 9f / 16f; // the film's width to height
            return new Rect((w - width) * 0.5f, (h - height) * 0.5f, width, height);
        }

        /// <summary>
        /// Draws the film over the frame, on repaint only.
        /// </summary>
        void OnGUI()
        {
            // OnGUI runs once per GUI event. Drawing on repaint only keeps the film from being
            // drawn more than once a frame.
            if (entry == null || rt == null || Event.current.type != EventType.Repaint) return;
            GUI.depth = -1000; // above the other GUI
            GUI.DrawTexture(Place(Screen.width, Screen.height), rt, ScaleMode.StretchToFill, alphaBlend: false);
        }

        /// <summary>
        /// Writes the film's current frame into a captured still (3 bytes a
        /// pixel), nearest-sampled into Place's rect. False when no film plays.
        /// </summary>
        bool DrawOnStill(UnityEngine.Texture2D still)
        {
            if (entry == null || rt == null) return false;
            if (readBack == null)
                readBack = new Texture2D(rt.width, rt.height, TextureFormat.RGBA32, mipChain: false, linear: false);
            var was = RenderTexture.active;
            RenderTexture.active = rt;
            // ReadPixels reads from the active render texture, so rt is made active just for the
            // read.
            readBack.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0, false);
            RenderTexture.active = was;
            var src = readBack.GetRawTextureData<Color32>();
            // The still is taken as 3 bytes a pixel, with no alpha, which is why di is multiplied
            // by 3.
            var dst = still.GetRawTextureData<byte>();
            int cw = still.width, ch = still.height;
            var place = Place(cw, ch);
            int x0 = Mathf.RoundToInt(place.x), y0 = Mathf.RoundToInt(place.y);
            int wp = Mathf.RoundToInt(place.width), hp = Mathf.RoundToInt(place.height);
            for (int j = 0; j < hp; j++)
            {
                // both textures keep their rows bottom-up: flip each
                int sj = Mathf.Clamp((int)((j + 0.5f) / hp * rt.height), 0, rt.height - 1);
                int d = ch - 1 - (y0 + j);
                // Rows of the rect that fall outside the still are skipped rather than clamped.
                if (d < 0 || d >= ch) continue;
                int srcRow = rt.height - 1 - sj;
                for (int i = 0; i < wp; i++)
                {
                    int dx = x0 + i;
                    if (dx < 0 || dx >= cw) continue;
                    // This samples the centre of each destination pixel. The clamp keeps rounding
                    // at the far edge inside the texture.
                    int si = Mathf.Clamp((int)((i + 0.5f) / wp * rt.width), 0, rt.width - 1);
                    var p = src[srcRow * rt.width + si];
                    int di = (d * cw + dx) * 3;
                    dst[di] = p.r;
                    dst[di + 1] = p.g;
                    dst[di + 2] = p.b;
                }
            }
            return true;
        }
    }
}
