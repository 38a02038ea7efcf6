/*
 * Shows a full-screen sign-in panel over the main menu while the account gate reports no signed-in
 * account, and starts a browser sign-in through that gate. Boot creates one persistent instance
 * after the first scene load and stacks it onto the menu veil. Each frame, Update decides whether
 * the screen is wanted, fades it, watches the running sign-in task and reads keys. The nested
 * Layout builds a PanelList from size, state and alpha alone. OnGUI paints that list on screen,
 * DrawOnStill paints it into captured stills, and both draw the mark texture on top afterwards.
 */
using System;
using System.Threading.Tasks;
using NorvaLor.Look;
using NorvaLor.Menu;
using NorvaLor.Online;
using NorvaLor.Online.Match;
using NorvaLor.Services;
using UnityEngine;
using UnityEngine.InputSystem;

namespace NorvaLor.Front
{
    /// <summary>
    /// A negative order runs this Update, and so the Wanted and alpha it sets, before scripts left
    /// at the default order 0 in the same frame.
    /// </summary>
    [DefaultExecutionOrder(-20)]
    public sealed class SignInScreen : MonoBehaviour
    {
        /// <summary>
        /// Boot reads the word after this flag, lowercased: "off" disables the screen, "browser",
        /// "unity" and "problem" force that state, and any other word forces Ask.
        /// </summary>
        public const string Flag        = "-signInScreen";

        public const string SignInWords = "SIGN IN WITH DISCORD";
        public const string OtherWords  = "OTHER WAYS TO SIGN IN";
        public const string NotNowWords = "NOT NOW";
        public const string BackWords   = "BACK";
        public const string BrowserWords = "FINISH SIGNING IN IN YOUR BROWSER";
        public const string WaitDiscord  = "WAITING FOR DISCORD";
        public const string WaitUnity    = "WAITING FOR YOUR UNITY ACCOUNT";
        public const string ProblemWords = "THAT DID NOT GO THROUGH — TRY AGAIN";
        public const string WhyWords     = "SIGN IN TO RIDE WITH YOUR FRIENDS AND GET ON THE BOARDS";

        /// <summary>
        /// Ask and Problem show the buttons, with Problem swapping the reason line for the error
        /// line; Browser and Unity show the waiting page, where only BACK is read.
        /// </summary>
        public enum State { Ask, Browser, Unity, Problem }

        public const float FadeIn  = 0.35f;
        public const float FadeOut = 0.30f;

        public static SignInScreen Instance { get; private set; }

        /// <summary>
        /// Changed only by Boot, Begin, Watch and Keys; it survives fading out, so the screen
        /// reopens in the state it left.
        /// </summary>
        State            state    = State.Ask;
        string           forced;                          // the flag's test hooks, never a production path
        /// <summary>
        /// Set only from the command line; WantNow then always returns false.
        /// </summary>
        bool             off;
        bool             dismissed;                       // NOT NOW, once: the menu keeps its entries
        bool             done;                            // a completed sign-in, until the menu leaves
        /// <summary>
        /// Fade level from 0 to 1, stepped in Update; the eased value is what every drawing uses.
        /// </summary>
        float            alpha;
        /// <summary>
        /// The running sign-in started by Begin; Watch clears it once it has completed.
        /// </summary>
        Task             task;
        /// <summary>
        /// Output of Layout.Build through ListFor, read right after by OnGUI and DrawOnStill to
        /// place the mark.
        /// </summary>
        Rect             markRect;
        Texture2D        mark;                            // the embedded mark, decoded once
        bool             markTried;
        readonly SignInBackdrop backdrop = new SignInBackdrop();
        /// <summary>
        /// UiClock time when the screen last turned wanted, used by Keys to ignore input for the
        /// first 0.2.
        /// </summary>
        float            shownAt   = -1f;
        /// <summary>
        /// Shared by all instances and created on first use by PaintMarkOnto.
        /// </summary>
        static Material  markMat;

        public State Current { get { return state; } }
        public bool Wanted { get; private set; }         // the screen is up NOW
        /// <summary>
        /// True while fading out as well, so the veil and input gate stay held until the panel has
        /// fully faded.
        /// </summary>
        public bool Up { get { return alpha > 0.001f || Wanted; } }  // on or going: the menu cover and the input gate keep to it

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // Runs only in a game that has a RunManager, and only once, since a second call finds
            // Instance already set.
            if (RunManager.Instance == null || Instance != null) return;    // its piece only
            string[] args = Environment.GetCommandLineArgs();
            // Any of these flags leaves the build without the screen, and without the veil hook
            // below.
            foreach (string flag in new[] { "-tape", "-film", "-riglab", "-autopilot" })
                if (Array.IndexOf(args, flag) >= 0) return;     // a tape or a rig run stays clean

            GameObject go = new GameObject("Sign-in screen (U03)");
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<SignInScreen>();

            int i = Array.IndexOf(args, Flag);
            // The flag's value is the next argument; a flag given last counts as absent.
            string value = i >= 0 && i + 1 < args.Length ? args[i + 1].ToLowerInvariant() : null;
            if (value == "off") Instance.off = true;
            else if (value != null)
            {
                Instance.forced = value;
                // A forced state makes WantNow true whether or not the device is signed in, so the
                // screen can be checked without an account.
                Instance.state = value == "browser" ? State.Browser : value == "unity" ? State.Unity : value == "problem" ? State.Problem : State.Ask;
            }

            // The menu veil still reads: stacked on top of the earlier ones, never instead.
            Func<bool> prevVeil = GameFlow.Veiled;
            // The earlier veil is read first, so the menu stays veiled if either the older rule or
            // this screen says so.
            GameFlow.Veiled = () => prevVeil != null && prevVeil() || Instance != null && Instance.Up;
            Debug.Log("[SignIn] the sign-in screen is in this build"
                + (Instance.off ? " (off by the flag)" : Instance.forced != null ? " (shown by the flag: " + Instance.forced + ")" : ""));
        }

        void Start()
        {
            MenuTour.ExtraCheck prev = MenuTour.Extra;
            // The tour hook is chained like the veil: only the "signIn" check is answered here and
            // every other check goes to the previous hook.
            MenuTour.Extra = (string what, string want, out bool ok, out string said) =>
            {
                if (what == "signIn")
                {
                    // Reports the state's name, such as "Browser", while the screen is up, and
                    // "none" otherwise, so a tour can expect "none" once it has gone.
                    said = Instance == null ? "none" : Instance.Up ? Instance.state.ToString() : "none";    // no route, no lobby: NONE
                    ok = said == want;
                    return true;
                }
                if (prev != null) return prev(what, want, out ok, out said);
                ok = false;
                said = "";
                return false;
            };
        }
        void OnEnable()  { OffscreenCapture.OverlayTop += DrawOnStill; }
        void OnDisable() { OffscreenCapture.OverlayTop -= DrawOnStill; }

        void OnDestroy()
        {
            backdrop.Follow(null);
            if (Instance == this) Instance = null;
        }

        // ---------------- the screen's right to be up, and the sign-in that holds the menu ----------------

        static bool MenuUp(out Camera cam)
        {
            cam = null;
            GameFlow game = GameFlow.Instance;
            // Without a game, a model or a stage there is no camera either, and the screen stays
            // down.
            if (game == null || game.Model == null || game.Stage == null) return false;
            cam = game.Stage.Camera;
            if (Film.Intro.IntroReel.Running != null) return false;
            // Only the main menu's top route counts, and not while the intro reel runs.
            return game.Place == Place.MainMenu && game.Model.Route == MenuRoute.Main;
        }

        static bool SignedIn { get { return AccountGate.SignedIn != null && AccountGate.SignedIn(); } }   // the real check, on the device

        bool WantNow()
        {
            // Each of these flags keeps the screen down until the instance goes: a finished
            // sign-in, NOT NOW, or the off flag.
            if (off || done || dismissed) return false;
            if (forced != null) return true;            // a manual test: NOT NOW is how it ends
            // Both gate delegates must be set; with either one null the screen never shows.
            return AccountGate.Holds != null && AccountGate.SignedIn != null && !SignedIn;
        }

        void Update()
        {
            Camera cam;
            bool want = MenuUp(out cam) && WantNow();
            // Marks the rising edge only, so shownAt holds the time the screen appeared and not
            // the current frame.
            if (want && !Wanted) { shownAt = UiClock.Now; Debug.Log("[SignIn] the sign-in screen is up: " + state); }
            if (!want && Wanted)
                Debug.Log("[SignIn] the sign-in screen goes" + (done ? ": signed in" : dismissed ? ": not now" : ""));
            Wanted = want;

            float dt = UiClock.Step();
            // Fades in over FadeIn and out over FadeOut. With a step of 0.07, alpha rises by 0.2 a
            // frame and is full after five steps.
            alpha = want ? Mathf.Min(1f, alpha + dt / FadeIn) : Mathf.Max(0f, alpha - dt / FadeOut);

            // The backdrop is built and given the camera only while something is visible; Make's
            // result gates the one-time setup of its logo rectangle.
            if (alpha > 0f && backdrop.Make())
            {
                backdrop.LogoRect = (w, h) => { Rect r = Layout.Logo(new Vector2(w, h), backdrop.LogoAspect); return Layout.Float(r, h, UiClock.Now); };
                backdrop.Follow(cam);
            }
            backdrop.Alpha = Ease(alpha);
            // Once the screen is no longer wanted only the fade runs: no task watching and no
            // keys.
            if (!want) return;

            Watch();
            Keys();
        }

        /// <summary>
        /// Smoothstep easing: 0.25 becomes 0.15625, 0.5 stays 0.5, and 0 and 1 are fixed.
        /// </summary>
        static float Ease(float t) { return t * t * (3f - 2f * t); }

        void Watch()
        {
            // A forced test starts no task, so there is nothing to watch.
            if (forced != null || task == null || !task.IsCompleted) return;
            bool signed = SignedIn;             // the account, on the device: a lost or refused window never counts
            Debug.Log("[SignIn] the browser's sign-in ended: " + (signed ? "signed in" : task.IsFaulted ? "failed" : "not signed in"));
            task = null;
            // A task that finished without a signed-in account, whether faulted or not, moves to
            // Problem, where the buttons can start again.
            if (signed) done = true; else state = State.Problem;
        }

        void Begin(bool unity)
        {
            // The wait page shows before the task starts, and a forced test stops here, showing
            // the page without opening a browser.
            state = unity ? State.Unity : State.Browser;
            Debug.Log("[SignIn] " + (unity ? OtherWords + ": a Unity account" : SignInWords) + ", in the browser");
            if (forced != null) return;
            // After BACK, a task still running is kept: a new confirm shows the wait again, and
            // Watch takes that same task's outcome.
            if (task != null && !task.IsCompleted) return;       // never a second window over the first
            Func<Task> go = unity ? AccountGate.SignInUnity : AccountGate.SignIn;
            try { task = go != null ? go() : null; }
            catch (Exception e) { Debug.LogWarning("[SignIn] the sign-in did not start: " + e.Message); task = null; }
            // A null gate delegate, a throw or a null task all end in Problem.
            if (task == null) state = State.Problem;
        }

        void Keys()
        {
            // Compared with shownAt, set in Update on the frame the screen first became wanted.
            if (UiClock.Now - shownAt < 0.2f) return;            // the key that opened the menu is already up

            Keyboard kb = Keyboard.current;
            Gamepad pad = Gamepad.current;
            bool confirm = false, other = false, back = false;
            if (kb != null)
            {
                // Keyboard and pad are OR-ed, so either device can act within the same frame.
                confirm |= kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame || kb.spaceKey.wasPressedThisFrame;
                other |= kb.gKey.wasPressedThisFrame;
                back |= kb.escapeKey.wasPressedThisFrame;
            }
            if (pad != null) { confirm |= pad.buttonSouth.wasPressedThisFrame; other |= pad.buttonNorth.wasPressedThisFrame; back |= pad.buttonEast.wasPressedThisFrame; }

            // In the wait states only back is read; the task keeps running and Watch still takes
            // its result once the screen is back at Ask.
            if (state == State.Browser || state == State.Unity)
            {
                if (back)
                {
                    state = State.Ask;
                    Debug.Log("[SignIn] BACK from the browser's wait (a sign-in already finishing in the browser is still taken)");
                }
                return;
            }
            // When several keys land in one frame, confirm wins over other, and other over back.
            if (confirm) { Begin(false); return; }
            if (other) { Begin(true); return; }
            if (back)
            {
                Debug.Log("[SignIn] NOT NOW: the menu, its SIGN IN entries still there");
                // Clearing forced ends a manual test the same way as a real NOT NOW; dismissed
                // then keeps the screen down for this run.
                if (forced != null) forced = null;
                dismissed = true;
            }
        }

        // ---------------- the panel ----------------

        ControlFamily Family()
        {
            // The online panel's family wins when it exists, then the binder's prompt family; with
            // neither, keyboard glyphs are drawn.
            if (OnlinePanel.Instance != null) return OnlinePanel.Family;
            GameFlow game = GameFlow.Instance;
            return game != null && game.Binder != null ? game.Binder.PromptFamily : ControlFamily.Keyboard;
        }

        // The panel's list at the current size, or null with nothing to show; the mark's place comes back in markRect.
        public PanelList ListFor(Vector2 size)
        {
            // Written as a negated test so that a NaN alpha also draws nothing.
            if (!(alpha > 0.001f)) return null;
            PanelFont font = PanelFont.Get();
            if (font == null) return null;
            // Cycles 0 to 3 twice a second: at 1.7 it is 3, and at 2.1 it wraps to 0.
            int dots = (int)(UiClock.Now * 2f) % 4;     // the wait, once every half second, never a hard frame count
            Texture2D t = Mark();
            // A mark aspect of 0 tells Button to keep the words whole and leave no room for the
            // mark.
            return Layout.Build(size, state, Family(), Ease(alpha), dots, backdrop.LogoAspect, t != null ? t.width / (float)t.height : 0f, font, out markRect);
        }

        bool DrawOnStill(Texture2D still)
        {
            PanelList list = ListFor(new Vector2(still.width, still.height));
            // Returns false when there is nothing to show or the painter refuses, leaving the
            // still unchanged.
            if (list == null || !PanelPainter.OntoStill(still, list)) return false;
            // The mark is not a panel item: it is painted after, into the still.
            if (markRect.width > 0f && Mark() != null) PaintMarkOnto(still, markRect, mark, Ease(alpha));
            return true;
        }

        Texture2D Mark()
        {
            // markTried limits loading to one attempt; after a failure this returns null for the
            // rest of the run.
            if (mark != null || markTried) return mark;
            markTried = true;
            TextAsset png = Resources.Load<TextAsset>("DiscordMark");
            Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, true)
            {
                name = "DiscordMark", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear,
                hideFlags = HideFlags.HideAndDontSave,
            };
            // The 2-by-2 texture is only a start size; LoadImage resizes it to the image.
            if (png == null || !ImageConversion.LoadImage(t, png.bytes, false))
            {
                Destroy(t);
                Debug.LogWarning("[SignIn] Discord's mark is missing: the button has words only");
                return null;
            }
            // Builds the mipmaps for trilinear filtering, then drops the CPU copy.
            t.Apply(true, true);
            return mark = t;
        }

        static void PaintMarkOnto(Texture2D still, Rect r, Texture2D tex, float a)
        {
            if (markMat == null)
            {
                Shader sh = Shader.Find("UI/Default");
                // Falls back to a second built-in shader; if neither exists, the mark is simply
                // not painted.
                if (sh == null) sh = Shader.Find("Sprites/Default");
                if (sh == null) return;
                markMat = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
            }
            RenderTexture rt = RenderTexture.GetTemporary(still.width, still.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            RenderTexture prev = RenderTexture.active;
            try
            {
                // Uploads the still's CPU pixels first, so the blit copies the panel already
                // painted into it.
                still.Apply(false);
                Graphics.Blit(still, rt);
                RenderTexture.active = rt;
                GL.PushMatrix();
                // Pixel space with y pointing down, matching the top-left rectangle that Layout
                // returns.
                GL.LoadPixelMatrix(0, rt.width, rt.height, 0);
                markMat.mainTexture = tex;
                markMat.SetPass(0);
                GL.Begin(GL.QUADS);
                GL.Color(new Color(1, 1, 1, a));
                // The v coordinates run from 1 at the top edge to 0 at the bottom, so the mark
                // appears upright in this y-down space.
                GL.TexCoord2(0, 1); GL.Vertex3(r.xMin, r.yMin, 0);
                GL.TexCoord2(1, 1); GL.Vertex3(r.xMax, r.yMin, 0);
                GL.TexCoord2(1, 0); GL.Vertex3(r.xMax, r.yMax, 0);
                GL.TexCoord2(0, 0); GL.Vertex3(r.xMin, r.yMax, 0);
                GL.End();
                GL.PopMatrix();
                // Copies the composite back from the active render texture into the still's CPU
                // pixels.
                still.ReadPixels(new Rect(0, 0, still.width, still.height), 0, 0, false);
            }
            finally
            {
                // Restores the previous target and returns the pooled texture even when drawing
                // throws.
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
            }
        }

        void OnGUI()
        {
            // Builds and paints only on repaint events, once per GUI frame.
            if (Event.current.type != EventType.Repaint) return;
            PanelList list = ListFor(new Vector2(Screen.width, Screen.height));
            if (list == null) return;
            // A negative depth draws over GUI scripts with a higher depth.
            GUI.depth = -900;
            PanelPainter.PaintGui(list);
            if (markRect.width > 0f && Mark() != null)
            {
                Color c = GUI.color;
                GUI.color = new Color(1, 1, 1, Ease(alpha));
                // Drawn after the panel so the mark sits above the button's block.
                GUI.DrawTexture(markRect, mark);
                GUI.color = c;
            }
        }

        // The pure half: the arrangement, the size, the placement, the glyphs. It builds a PanelList, never an image,
        // and stays off Unity's objects.
        public static class Layout
        {
            public static readonly Color32 Ink   = PanelBuild.Ink;
            public static readonly Color32 Paper = PanelBuild.Paper;
            public static readonly Color32 Tape  = new Color32(0xFF, 0xE5, 0x00, 0xFF);
            public static readonly Color32 Soft  = new Color32(0xFF, 0xFF, 0xFF, 0xB8);

            /// <summary>
            /// Layout is measured in units of a 900-high screen: at 1080 high, one unit is 1.2
            /// pixels.
            /// </summary>
            public static float Unit(Vector2 size) { return size.y / 900f; }

            // The logo sits in the upper half: narrow and short phones fit it height-first, never squeezed flat.
            public static Rect Logo(Vector2 size, float aspect)
            {
                // At 1920 by 1080 with aspect 2, the logo is 648 by 324 at (636, 270). At 720 by
                // 1600 the width cap of 446.4 applies, and the height becomes 223.2.
                float h = size.y * 0.30f, w = h * aspect;
                if (w > size.x * 0.62f) { w = size.x * 0.62f; h = w / aspect; }
                return new Rect(Mathf.Round(size.x * 0.5f - w * 0.5f), Mathf.Round(size.y * 0.40f - h * 0.5f), Mathf.Round(w), Mathf.Round(h));
            }

            // The logo breathes within its bounds and floats on slow sines: never shaken.
            public static Rect Float(Rect r, float screenH, float t)
            {
                // At a height of 1080 the drift is about ±3.24 pixels, and the pulse scales the
                // size by ±0.6% around the drifted centre.
                float drift = Mathf.Sin(t * 2f * Mathf.PI / 5.6f) * 0.003f * screenH;      // up and down, 5.6 s
                float pulse = 1f + 0.006f * Mathf.Sin(t * 2f * Mathf.PI / 8.3f + 1.1f);    // breath, 8.3 s
                Vector2 c = r.center + new Vector2(0f, drift);
                return new Rect(c.x - r.width * pulse * 0.5f, c.y - r.height * pulse * 0.5f, r.width * pulse, r.height * pulse);
            }

            /// <summary>
            /// Scales the colour's own alpha: Soft's 184 at 0.5 becomes 92.
            /// </summary>
            static Color32 A(Color32 c, float a) { return new Color32(c.r, c.g, c.b, (byte)Mathf.RoundToInt(c.a * Mathf.Clamp01(a))); }

            public static PanelList Build(Vector2 size, State s, ControlFamily f, float alpha, int dots,
                                          float aspect, float markAspect, IPanelMeasure m, out Rect mark)
            {
                // The list is tagged with the state, such as "signIn.Problem".
                PanelList list = new PanelList { State = "signIn." + s };
                mark = Rect.zero;
                float u = Unit(size);
                Rect logo = Logo(size, aspect);
                // The panel stacks downward from 40 units below the logo, with y advanced after
                // each row.
                float y = logo.yMax + 40f * u;
                float cx = size.x * 0.5f;
                if (s != State.Browser && s != State.Unity)
                {
                    Rect main = Button(list, FlowKeys.Word(FlowKey.Confirm, f), SignInWords, f, cx, y, 58f, 17f, u, alpha, m, markAspect, out mark);
                    y = main.yMax + 16f * u;
                    if (s == State.Problem) { Line(list, ProblemWords, 11.5f, cx, y, Tape, u, alpha, m); y += 26f * u; }
                    else { Line(list, WhyWords, 10.5f, cx, y, Soft, u, alpha, m); y += 26f * u; }
                    y += 10f * u;
                    Pair(list, new[] { FlowKeys.Word(FlowKey.Ready, f), FlowKeys.Word(FlowKey.Back, f) }, new[] { OtherWords, NotNowWords }, f, cx, y, u, alpha, m);
                }
                else
                {
                    Line(list, BrowserWords, 19f, cx, y + 6f * u, Paper, u, alpha, m);
                    y += 46f * u;
                    // Dots and trailing spaces always total three characters, so the string's
                    // length never changes as the dots cycle.
                    string wait = (s == State.Unity ? WaitUnity : WaitDiscord) + new string('.', dots) + new string(' ', 3 - Mathf.Min(3, dots));
                    Line(list, wait, 11.5f, cx, y, Soft, u, alpha, m);
                    y += 38f * u;
                    Pair(list, new[] { FlowKeys.Word(FlowKey.Back, f) }, new[] { BackWords }, f, cx, y, u, alpha, m);
                }
                return list;
            }

            // A button: an ink block, a paper rule, the key's glyph and its words.
            // With a mark to show, the mark sits before the last word.
            public static Rect Button(PanelList list, string key, string words, ControlFamily f, float cx, float top, float high, float cap, float u, float alpha,
                                      IPanelMeasure m, float markAspect, out Rect mark)
            {
                int px = PanelBuild.PxFor(cap, u, m);
                ButtonIcon[] icons = ButtonIcons.Parse(key, f);
                // The glyph size is capped at 8 units below the button's height, so it never
                // touches the edges.
                float h = Mathf.Round(high * u), gw = Mathf.Round(Mathf.Min(PanelIcons.High(m.Cap(px)) * 1.15f, h - 8f * u));
                float padX = Mathf.Round(22f * u), gap = Mathf.Round(14f * u);
                // Only a space after the first character splits the words: "SIGN IN WITH DISCORD"
                // gives "SIGN IN WITH", then the mark, then "DISCORD".
                int space = markAspect > 0f ? words.LastIndexOf(' ') : -1;      // the last space: the mark goes before the last word
                string head = space > 0 ? words.Substring(0, space) : words;
                string tail = space > 0 ? words.Substring(space + 1) : "";
                float markH = Mathf.Round(m.Cap(px) * 1.3f), markW = Mathf.Round(markH * markAspect), sp = Mathf.Round(px * 0.32f);
                float iw = PanelIcons.Width(icons, gw, px, m);
                // Reserves a gap, the mark's width and a gap between the two parts of the words.
                float tw = m.Measure(head, px).x + (space > 0 ? sp + markW + sp + m.Measure(tail, px).x : 0f);
                // The right padding is 15% wider than the left.
                float bw = Mathf.Round(padX + iw + gap + tw + padX * 1.15f);
                Rect r = new Rect(Mathf.Round(cx - bw * 0.5f), Mathf.Round(top), bw, h);

                // The block's index; the outline, glyphs and labels name it through On, while the
                // block itself has -1.
                int mk = list.Items.Count;
                list.Items.Add(new PanelItem { Kind = PanelKind.Block, R = r, Colour = A(Ink, alpha * 0.92f), On = -1 });
                float line = Mathf.Max(1f, Mathf.Round(1.5f * u));
                // The block and outline take alpha here, and Fade then runs only from the next
                // item on, so each item is faded exactly once.
                list.Items.Add(new PanelItem { Kind = PanelKind.Outline, R = r, Colour = A(Paper, alpha), Line = line, On = mk });

                int from = list.Items.Count;
                float x = PanelIcons.Lay(list, icons, r.x + padX, r.center.y, gw, px, line, m, 0, mk);
                float end = Label(list, head, px, r, x + gap, r.center.y, Paper, mk, m);
                mark = Rect.zero;
                if (space > 0)
                {
                    // The mark is centred on the button's middle line and its rectangle is
                    // returned, not added to the list.
                    mark = new Rect(Mathf.Round(end + sp), Mathf.Round(r.center.y - markH * 0.5f), markW, markH);
                    Label(list, tail, px, r, mark.xMax + sp, r.center.y, Paper, mk, m);
                }
                Fade(list, from, alpha);
                return r;
            }

            // A row: each key's glyph and the word after it, centred as a whole.
            public static void Pair(PanelList list, string[] keys, string[] words, ControlFamily f, float cx, float cy, float u, float alpha, IPanelMeasure m)
            {
                int px = PanelBuild.PxFor(11.5f, u, m);
                float gw = Mathf.Round(PanelIcons.High(m.Cap(px)));
                float gap = Mathf.Round(9f * u), step = Mathf.Round(44f * u), line = Mathf.Max(1f, Mathf.Round(1.2f * u));
                ButtonIcon[][] icons = new ButtonIcon[keys.Length][];
                float total = 0f;
                // The first pass sums each entry's width, with a step between entries, so the row
                // can be centred before any item is added.
                for (int k = 0; k < keys.Length; k++)
                {
                    icons[k] = ButtonIcons.Parse(keys[k], f);
                    // words must have at least as many entries as keys, since the same index reads
                    // both.
                    total += PanelIcons.Width(icons[k], gw, px, m) + gap + m.Measure(words[k], px).x + (k > 0 ? step : 0f);
                }
                float x = Mathf.Round(cx - total * 0.5f);
                int from = list.Items.Count;
                for (int k = 0; k < keys.Length; k++)
                {
                    if (k > 0) x += step;
                    float at = PanelIcons.Lay(list, icons[k], x, cy, gw, px, line, m, 0, -1);
                    Rect box = new Rect(at, cy - gw * 0.5f, m.Measure(words[k], px).x + gap + 4f, gw);
                    x = Label(list, words[k], px, box, at + gap, cy, Soft, -1, m);
                }
                Fade(list, from, alpha);
            }

            public static void Line(PanelList list, string words, float cap, float cx, float cy, Color32 c, float u, float alpha, IPanelMeasure m)
            {
                int px = PanelBuild.PxFor(cap, u, m);
                float w = m.Measure(words, px).x;
                // The label's box is the measured width with two pixels each side, and twice the
                // pixel size high.
                Rect box = new Rect(cx - w * 0.5f - 2f, cy - px, w + 4f, px * 2f);
                int from = list.Items.Count;
                Label(list, words, px, box, cx - w * 0.5f, cy, c, -1, m);
                Fade(list, from, alpha);
            }

            static float Label(PanelList list, string text, int px, Rect box, float x, float cy, Color32 c, int on, IPanelMeasure m)
            {
                Vector3 size = m.Measure(text, px);
                // Putting the baseline half a cap height below cy centres the capitals on cy.
                float baseline = Mathf.Round(cy + m.Cap(px) * 0.5f);
                x = Mathf.Round(x);
                list.Items.Add(new PanelItem
                {
                    Kind = PanelKind.Label, R = box, Text = text, Px = px, X = x, Baseline = baseline,
                    Colour = c, On = on, Ink = new Rect(x, baseline - size.y, size.x, size.y + size.z),
                });
                // Returns the right edge so that callers can place the next piece after it.
                return x + size.x;
            }

            // The reveal: alpha scales every item's colour.
            static void Fade(PanelList list, int from, float alpha)
            {
                // Only items added from the given index are touched, so earlier items keep their
                // colours.
                for (int k = from; k < list.Items.Count; k++)
                {
                    PanelItem it = list.Items[k];
                    it.Colour = A(it.Colour, alpha);
                    list.Items[k] = it;
                }
            }
        }
    }
}
