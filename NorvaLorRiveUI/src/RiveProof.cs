/*
 * Runs a fixed sequence of coroutine checks against Rive panels and records what each one observes
 * as text and images. Start waits thirty frames, then runs each check coroutine in turn, passing
 * its yields on to Unity and catching any exception, so a failing check is logged and the next one
 * still runs. Most checks open a RiveSurface through Open, tick it, wait for the end of the frame,
 * render the main camera into a cached OffscreenCapture of the panel's size, and read the panel
 * back as RGBA bytes. They then log coverage, hashes or pixel values and write PNGs. All log lines
 * collect in one StringBuilder that is written out once at the end, after which the cached
 * captures are disposed and the player quits; Configure has to have set the output folder before
 * any check writes a file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using NorvaLor.Look;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.UI;

namespace NorvaLor.RiveUI
{
    // Runs a fixed series of checks on Rive panels, writes PNGs and riveproof.log into the configured
    // folder, and quits the player when done.
    public sealed partial class RiveProof : MonoBehaviour
    {
        /// <summary>
        /// Rive files the checks load by name through RiveSurface.ReadFile; MockupSteps opens four
        /// named artboards from the first, and the binding checks drive properties of the second.
        /// </summary>
        private const string Mockup = "keeper-hud-v01.riv";
        private const string HealthBar = "quick_start_health_bar.riv";
        /// <summary>
        /// One 60 Hz frame in seconds; every timed advance ticks in steps of this size, so 30 ticks
        /// make 0.5 s and 120 ticks make 2 s.
        /// </summary>
        private const float Step = 1f / 60f;

        /// <summary>
        /// The two panel sizes most checks use; they also key the capture cache.
        /// </summary>
        private static readonly Vector2Int Hd = new Vector2Int(1920, 1080);
        private static readonly Vector2Int Sd = new Vector2Int(1280, 720);

        /// <summary>
        /// Every Note line lands here, and it is written to riveproof.log only at the end of Start,
        /// so a run that never reaches the end leaves no log file, though the lines still reach the
        /// Unity console.
        /// </summary>
        private readonly StringBuilder log = new StringBuilder();
        /// <summary>
        /// One offscreen capture per panel size, created on first use by Capture and reused by
        /// every later check of that size; Start disposes them all after the last step.
        /// </summary>
        private readonly Dictionary<Vector2Int, OffscreenCapture> captures = new Dictionary<Vector2Int, OffscreenCapture>();
        /// <summary>
        /// Absolute output folder; null until Configure runs, and every PNG and the log are written
        /// under it.
        /// </summary>
        private string dir;
        /// <summary>
        /// Camera.main taken once after the warm-up frames; every still and every RenderPanel call
        /// renders through it.
        /// </summary>
        private Camera cam;

        /// <summary>
        /// Has to be called before any step writes a file; a relative path is resolved against the
        /// current working directory at the time of the call, and CreateDirectory leaves an
        /// existing folder as it is.
        /// </summary>
        public void Configure(string outDir)
        {
            dir = Path.GetFullPath(outDir);
            Directory.CreateDirectory(dir);
        }

        /// <summary>
        /// Appends one line to the in-memory log and echoes it to the console with a prefix, so the
        /// file and the console agree line for line.
        /// </summary>
        private void Note(string s)
        {
            log.Append(s).Append('\n');
            Debug.Log("[RiveProof] " + s);
        }

        private IEnumerator Start()
        {
            // Keeps the player updating when its window has no focus, so the frame waits below
            // still advance.
            Application.runInBackground = true;
            // Gives the scene thirty frames to settle before the camera is looked up and any check
            // runs.
            for (int i = 0; i < 30; i++)
            {
                yield return null;
            }

            cam = Camera.main;
            Note("START " + SystemInfo.graphicsDeviceType + " " + SystemInfo.graphicsDeviceName
                + " batch=" + Application.isBatchMode + " colorSpace=" + QualitySettings.activeColorSpace
                + " screen=" + Screen.width + "x" + Screen.height
                + " camera=" + (cam != null ? cam.name : "none"));

            // The checks run in this order; each is created here but does nothing until the loop
            // first calls MoveNext on it.
            IEnumerator[] steps =
            {
                Discover(), Basics(), MockupSteps(), Colour(), Fits(), Determinism(),
                Binding(), Fonts(), Failures(), Window(), NoHud(), Cost()
            };
            // A yield cannot sit inside a try that has a catch, so each step is driven by hand:
            // MoveNext runs inside the try, and the value it yields is handed to Unity outside it.
            // An exception ends only that step, is logged with its stack trace through e.ToString,
            // and the loop moves on to the next step.
            foreach (IEnumerator step in steps)
            {
                while (true)
                {
                    bool more;
                    try
                    {
                        more = step.MoveNext();
                    }
                    catch (Exception e)
                    {
                        Note("STEP FAILED " + e);
                        break;
                    }
                    if (!more)
                    {
                        break;
                    }
                    // Passes the step's own instruction, such as WaitForEndOfFrame or null,
                    // straight through, so the step gets the same timing as if Unity ran it
                    // directly.
                    yield return step.Current;
                }
            }

            Note("END");
            // The log is written before the captures are disposed and before Quit, so it is on
            // disk even if teardown throws.
            File.WriteAllText(Path.Combine(dir, "riveproof.log"), log.ToString());
            foreach (OffscreenCapture capture in captures.Values)
            {
                capture.Dispose();
            }
            Application.Quit();
        }

        // Lists each file's embedded assets, artboards, state machines, view models and enums.
        private IEnumerator Discover()
        {
            // Each file is read and parsed separately; a read or parse failure logs a line and
            // moves on to the next file.
            foreach (string name in new[] { Mockup, HealthBar })
            {
                byte[] bytes = RiveSurface.ReadFile(name, out string error);
                if (bytes == null)
                {
                    Note("DISCOVER " + name + " not read: " + error);
                    continue;
                }

                StringBuilder assets = new StringBuilder();
                // The callback sees each referenced asset while the file loads; it records the
                // asset's type, name, id and embedded byte count and returns false for every one.
                Rive.File riveFile = Rive.File.Load(bytes, new Rive.File.CustomAssetLoaderCallback(asset =>
                {
                    assets.Append(" [" + asset.AssetType + " \"" + asset.Name + "\" id=" + asset.Id
                        + " inBand=" + asset.EmbeddededBytesSize + "]");
                    return false;
                }));
                if (riveFile == null)
                {
                    Note("DISCOVER " + name + " Rive could not read it");
                    continue;
                }

                Note("DISCOVER " + name + " " + bytes.Length + " bytes, assets:" + assets);
                // Artboards are visited by index; each line lists the state machine names
                // separated by commas, the default view model or "none", and whatever TextRuns
                // finds by brute force.
                for (uint n = 0; n < riveFile.ArtboardCount; n++)
                {
                    Rive.Artboard artboard = riveFile.Artboard(n);
                    StringBuilder machines = new StringBuilder();
                    for (uint m = 0; m < artboard.StateMachineCount; m++)
                    {
                        machines.Append(m > 0 ? ", " : "").Append(artboard.StateMachineName(m));
                    }
                    Note("  artboard " + n + " \"" + artboard.Name + "\" " + artboard.Width + "x" + artboard.Height
                        + " state machines: " + machines
                        + " default view model: " + (artboard.DefaultViewModel != null ? artboard.DefaultViewModel.Name : "none")
                        + " text runs: " + TextRuns(artboard, bytes));
                }

                for (int v = 0; v < riveFile.ViewModelCount; v++)
                {
                    Rive.ViewModel viewModel = riveFile.GetViewModelAtIndex(v);
                    StringBuilder properties = new StringBuilder();
                    foreach (Rive.ViewModelPropertyData property in viewModel.Properties)
                    {
                        properties.Append(" ").Append(property.Name).Append(':').Append(property.Type);
                    }
                    Note("  view model \"" + viewModel.Name + "\" instances [" + string.Join(", ", viewModel.InstanceNames)
                        + "] properties:" + properties);
                }

                foreach (Rive.ViewModelEnumData data in riveFile.ViewModelEnums)
                {
                    Note("  enum \"" + data.Name + "\" [" + string.Join(", ", data.Values) + "]");
                }

                // The Rive file is disposed before the one-frame yield, so nothing from it is held
                // across frames.
                riveFile.Dispose();
                yield return null;
            }
        }

        // Tries every printable run in the file as a text run name and returns the ones the artboard knows.
        private static string TextRuns(Rive.Artboard artboard, byte[] bytes)
        {
            List<string> found = new List<string>();
            HashSet<string> tried = new HashSet<string>();
            // Index where the current run of printable bytes began, or -1 when the scan is not
            // inside one.
            int start = -1;
            // The loop runs one past the last byte so that a run reaching the end of the file is
            // still closed and tried, because the i < bytes.Length test fails there.
            for (int i = 0; i <= bytes.Length; i++)
            {
                // Printable ASCII is 32 to 126; any other byte ends the current run.
                if (i < bytes.Length && bytes[i] >= 32 && bytes[i] < 127)
                {
                    if (start < 0)
                    {
                        start = i;
                    }
                    continue;
                }

                // Runs of a single byte are not tried. For the bytes 'h','p',0,'x' the run "hp" is
                // tried and "x" is not.
                if (start >= 0 && i - start >= 2)
                {
                    string candidate = Encoding.ASCII.GetString(bytes, start, i - start);
                    // Each distinct string is put to the artboard only once, however often it
                    // appears in the file.
                    if (tried.Add(candidate))
                    {
                        string value = artboard.GetTextRunValue(candidate);
                        // A null value means the artboard has no text run of that name.
                        if (value != null)
                        {
                            found.Add("\"" + candidate + "\"=\"" + value + "\"");
                        }
                    }
                }
                // Reset after every non-printable byte, including one that closes a run too short
                // to try.
                start = -1;
            }
            return found.Count != 0 ? string.Join(" ", found) : "none found";
        }

        /// <summary>
        /// For HD and then SD, opens the health bar with Contain at the centre, reads the panel
        /// back after an ordinary frame with no still rendered, then takes a full ShotNow. A failed
        /// Open ends the whole step, so SD is skipped when HD cannot open.
        /// </summary>
        private IEnumerator Basics()
        {
            foreach (Vector2Int size in new[] { Hd, Sd })
            {
                RiveSurface surface = Open(HealthBar, size, null, Rive.Fit.Contain, Rive.Alignment.Center);
                if (surface == null)
                {
                    yield break;
                }
                // Tick(0) builds the first frame's drawing without advancing time.
                surface.Tick(0f);
                // Waits past the end of this frame and one more frame before reading back, so the
                // panel has been through a normal frame with no capture involved.
                yield return new WaitForEndOfFrame();
                yield return null;
                if (surface.ReadBack(out Texture2D panel))
                {
                    Note("BASICS after a plain frame (no still rendered): panel " + panel.width + "x" + panel.height + " " + Coverage(panel));
                }
                yield return new WaitForEndOfFrame();
                ShotNow(surface, "health_" + size.x);
                surface.Dispose();
                yield return null;
            }
        }

        /// <summary>
        /// For each named artboard of the mockup, takes stills at 0, 1, 3 and 6 seconds of play,
        /// then one still of the default artboard at SD. An artboard that fails to open is skipped
        /// rather than ending the step.
        /// </summary>
        private IEnumerator MockupSteps()
        {
            RiveSurface.ReadFile(Mockup, out string _);
            foreach (string artboard in new[] { "MacBook Pro 14\" - 1", "Watermark", "PrineLixBrandmark01", "PrineLixWordmark01" })
            {
                RiveSurface surface = Open(Mockup, Hd, artboard, Rive.Fit.Contain, Rive.Alignment.Center);
                if (surface == null)
                {
                    continue;
                }
                bool animate = true;
                float t = 0f;
                // Time only moves forward: each entry ticks on from the time already reached, so
                // reaching 6 s after the 3 s still takes 3 s more of ticks.
                foreach (float at in animate ? new[] { 0f, 1f, 3f, 6f } : new float[1])
                {
                    // Advances in whole steps until the target is reached; the 0.0001 margin keeps
                    // float drift from adding a tick, since sixty additions of 1/60 can land just
                    // under 1 and would otherwise take a 61st step.
                    while (t < at - 0.0001f)
                    {
                        surface.Tick(Step);
                        t += Step;
                    }
                    // At the first still no tick has run yet, so Tick(0) builds the opening frame
                    // without moving time.
                    if (at == 0f)
                    {
                        surface.Tick(0f);
                    }
                    yield return new WaitForEndOfFrame();
                    // Names end with the time to one decimal, such as mockup_watermark_t3.0.
                    ShotNow(surface, "mockup_" + Slug(artboard) + (animate ? "_t" + at.ToString("0.0", CultureInfo.InvariantCulture) : ""));
                }
                surface.Dispose();
                yield return null;
            }

            // The default artboard at the smaller size; a failure here leaves only Open's own
            // note.
            RiveSurface main = Open(Mockup, Sd, null, Rive.Fit.Contain, Rive.Alignment.Center);
            if (main != null)
            {
                main.Tick(0f);
                yield return new WaitForEndOfFrame();
                ShotNow(main, "mockup_main_1280");
                main.Dispose();
            }
        }

        /// <summary>
        /// Reads the health bar's healthColor from its view model and samples the panel at two
        /// fixed points, then sets the colour from C# and samples the same point in both the panel
        /// and the composited still.
        /// </summary>
        private IEnumerator Colour()
        {
            RiveSurface surface = Open(HealthBar, Hd, null, Rive.Fit.Contain, Rive.Alignment.Center);
            if (surface == null)
            {
                yield break;
            }
            // If the state machine has no view model instance, or the instance has no colour
            // property of this name, a dereference below throws and Start logs the step as failed.
            Rive.ViewModelInstance instance = surface.StateMachine.ViewModelInstance;
            Rive.ViewModelInstanceColorProperty colour = instance.GetColorProperty("healthColor");
            Color32 fileColour = colour.Value32;

            surface.Tick(0f);
            yield return new WaitForEndOfFrame();
            ShotNow(surface, "colour_file");
            surface.ReadBack(out Texture2D panel);
            // Pixel(700, 548) on a 1920x1080 panel reads row 1080 - 1 - 548 = 531 from the bottom,
            // at byte (531 * 1920 + 700) * 4 = 4080880.
            Note("COLOUR healthColor in the file " + fileColour + "; bar pixel (700,548 from the top) " + Pixel(panel, 700, 548)
                + "; background (960,100) " + Pixel(panel, 960, 100));

            // The new colour shows only after the Tick(0) that follows it.
            colour.Value32 = new Color32(255, 77, 0, 255);
            surface.Tick(0f);
            yield return new WaitForEndOfFrame();
            Texture2D still = ShotNow(surface, "colour_set");
            surface.ReadBack(out panel);
            // The still holds 3 bytes a pixel, so StillPixel is used on it, while Pixel reads the
            // panel at 4.
            Note("COLOUR healthColor set to 255,77,0,255 from C#: bar pixel " + Pixel(panel, 700, 548) + "; in the still " + StillPixel(still, 700, 548));
            surface.Dispose();
        }

        /// <summary>
        /// Tries every combination of file, fit and size: 2 files by 8 fit and alignment pairs by 4
        /// sizes makes 64 surfaces, each opened, ticked once, rendered, read back, logged and
        /// disposed.
        /// </summary>
        private IEnumerator Fits()
        {
            // Besides 16:9, 2560x1080 gives a wider aspect ratio and 1440x1080 a narrower one.
            Vector2Int[] sizes = { new Vector2Int(2560, 1080), new Vector2Int(1440, 1080), Hd, Sd };
            (Rive.Fit fit, Rive.Alignment align, string name)[] fits =
            {
                (Rive.Fit.Contain, Rive.Alignment.Center, "contain"),
                (Rive.Fit.Contain, Rive.Alignment.TopLeft, "contain_topleft"),
                (Rive.Fit.Contain, Rive.Alignment.BottomRight, "contain_bottomright"),
                (Rive.Fit.Cover, Rive.Alignment.Center, "cover"),
                (Rive.Fit.Fill, Rive.Alignment.Center, "fill"),
                (Rive.Fit.FitHeight, Rive.Alignment.TopRight, "fitheight_topright"),
                (Rive.Fit.None, Rive.Alignment.TopLeft, "none_topleft"),
                (Rive.Fit.Layout, Rive.Alignment.Center, "layout")
            };
            foreach (string file in new[] { HealthBar, Mockup })
            {
                // The mockup is tried on its Watermark artboard; the health bar passes null, as
                // Open does elsewhere for its default artboard.
                string artboard = file == Mockup ? "Watermark" : null;
                foreach (var f in fits)
                {
                    foreach (Vector2Int size in sizes)
                    {
                        RiveSurface surface = Open(file, size, artboard, f.fit, f.align);
                        if (surface == null)
                        {
                            continue;
                        }
                        surface.Tick(0f);
                        yield return new WaitForEndOfFrame();
                        // && binds before ||, so this keeps every Layout result plus the
                        // bottom-right Contain and top-right FitHeight results at 2560 wide; every
                        // other result is only logged.
                        bool keep = f.fit == Rive.Fit.Layout
                            || size.x == 2560 && (f.name == "contain_bottomright" || f.name == "fitheight_topright");
                        // For example fit_quick_start_health_bar_contain_2560x1080.
                        string name = "fit_" + Slug(Path.GetFileNameWithoutExtension(file)) + "_" + f.name + "_" + size.x + "x" + size.y;
                        RenderPanel(surface);
                        surface.ReadBack(out Texture2D panel);
                        // The artboard size is read from the surface after the frame, so it shows
                        // the size as it stands under the current fit.
                        Note("FIT " + name + " artboard now " + surface.Artboard.Width + "x" + surface.Artboard.Height + " " + Coverage(panel));
                        if (keep)
                        {
                            WritePanelOverGrey(panel, name);
                        }
                        surface.Dispose();
                    }
                }
            }
        }

        // Two passes over the same timeline; each step's panel is hashed and compared.
        private IEnumerator Determinism()
        {
            // One list of hashes per pass, one entry per target time, compared index by index
            // after both passes.
            List<string>[] hashes = new List<string>[2];
            // In ticks of 1/60 s these targets are reached after 1, 2, 4, 6, 9 and 15 ticks in
            // total.
            float[] times = { Step, 2f / 60f, 4f / 60f, 0.1f, 0.15f, 0.25f };
            for (int pass = 0; pass < 2; pass++)
            {
                hashes[pass] = new List<string>();
                // Each pass opens a fresh surface and applies the same inputs in the same order
                // before any time passes.
                RiveSurface surface = Open(HealthBar, Hd, null, Rive.Fit.Contain, Rive.Alignment.Center);
                if (surface == null)
                {
                    // A failed Open ends the step before the comparison below, so nothing is
                    // compared.
                    yield break;
                }
                RiveBinding binding = RiveBinding.For(surface);
                binding.NumberSlot("health").Set(10f);
                binding.Fire("gameOver");
                float t = 0f;
                surface.Tick(0f);
                foreach (float at in times)
                {
                    while (t < at - 0.0001f)
                    {
                        surface.Tick(Step);
                        t += Step;
                    }
                    yield return new WaitForEndOfFrame();
                    RenderPanel(surface);
                    surface.ReadBack(out Texture2D panel);
                    string hash = Hash(panel);
                    hashes[pass].Add(hash);
                    string time = at.ToString("0.000", CultureInfo.InvariantCulture);
                    WritePanelOverGrey(panel, "time_" + pass + "_" + time);
                    Note("TIME pass " + pass + " t=" + time + " panel md5 " + hash + " " + Coverage(panel));
                }
                surface.Dispose();
                yield return null;
            }

            // At i = 0 there is no earlier time, so that row always reports true for differing;
            // later rows compare pass 0's hashes at neighbouring times.
            for (int i = 0; i < times.Length; i++)
            {
                Note("TIME t=" + times[i].ToString("0.000", CultureInfo.InvariantCulture)
                    + " same in both passes: " + (hashes[0][i] == hashes[1][i])
                    + ", differs from the time before: " + (i == 0 || hashes[0][i] != hashes[0][i - 1]));
            }
        }

        // Values set through RiveBinding reach the picture only when the surface is ticked.
        private IEnumerator Binding()
        {
            RiveSurface surface = Open(HealthBar, Hd, null, Rive.Fit.Contain, Rive.Alignment.Center);
            if (surface == null)
            {
                yield break;
            }
            RiveBinding binding = RiveBinding.For(surface);
            // Present is logged for each slot, including a string and an enum name that the health
            // bar does not carry.
            RiveBinding.Number health = binding.NumberSlot("health");
            RiveBinding.Switch hoverYes = binding.BooleanSlot("hoverYes");
            RiveBinding.Text label = binding.StringSlot("label");
            RiveBinding.Choice mode = binding.EnumSlot("mode");
            Note("BIND slots: health " + health.Present + ", hoverYes " + hoverYes.Present + ", a string \"label\" " + label.Present
                + ", an enum \"mode\" " + mode.Present + " (the file has no string or enum property, so a string and an enum cannot be shown with it)");

            surface.Tick(0f);
            yield return new WaitForEndOfFrame();
            // Baseline hash after Tick(0), against which the unticked change is compared.
            string rest = PanelHash(surface, "bind_0_rest");

            // Set without a tick: the next hash is compared with the baseline, while the value
            // read back from the view model shows whether Set already reached Rive.
            health.Set(20f);
            yield return new WaitForEndOfFrame();
            string healthUnticked = PanelHash(surface, "bind_1_health20_untickeded");
            Note("BIND number health=20 set, not yet ticked: picture unchanged " + (healthUnticked == rest)
                + "; Rive reads back " + surface.StateMachine.ViewModelInstance.GetNumberProperty("health").Value);

            surface.Tick(0f);
            yield return new WaitForEndOfFrame();
            string healthTicked = PanelHash(surface, "bind_2_health20_tick0");
            Note("BIND after Tick(0): picture changed " + (healthTicked != healthUnticked));

            // Thirty steps of 1/60 s, half a second of play.
            for (int i = 0; i < 30; i++)
            {
                surface.Tick(Step);
            }
            yield return new WaitForEndOfFrame();
            string healthLater = PanelHash(surface, "bind_3_health20_tick0.5");
            Note("BIND after a further 0.5 s: picture changed " + (healthLater != healthTicked));
            // A second Set with the same value; its return is logged as whether it was passed to
            // Rive.
            Note("BIND health.Set(20) again passed to Rive: " + health.Set(20f) + " (unchanged values are not passed)");

            binding.Fire("gameOver");
            yield return new WaitForEndOfFrame();
            string gameOverUnticked = PanelHash(surface, "bind_4_gameover_unticked");
            Note("BIND trigger gameOver fired, not yet ticked: picture unchanged " + (gameOverUnticked == healthLater));

            surface.Tick(0f);
            yield return new WaitForEndOfFrame();
            string gameOverTicked = PanelHash(surface, "bind_5_gameover_tick0");
            Note("BIND after Tick(0): picture changed " + (gameOverTicked != gameOverUnticked));

            // Ninety steps of 1/60 s, one and a half seconds of play.
            for (int i = 0; i < 90; i++)
            {
                surface.Tick(Step);
            }
            yield return new WaitForEndOfFrame();
            string gameOverLater = PanelHash(surface, "bind_6_gameover_1.5s");
            Note("BIND after 1.5 s: picture changed " + (gameOverLater != gameOverTicked));

            // The hoverYes pictures are compared with the last gameOver picture, both right after
            // Tick(0) and after thirty more steps.
            hoverYes.Set(true);
            surface.Tick(0f);
            yield return new WaitForEndOfFrame();
            string hoverTicked = PanelHash(surface, "bind_7_hoveryes_tick0");
            for (int i = 0; i < 30; i++)
            {
                surface.Tick(Step);
            }
            yield return new WaitForEndOfFrame();
            string hoverLater = PanelHash(surface, "bind_8_hoveryes_0.5s");
            Note("BIND boolean hoverYes=true: after Tick(0) changed " + (hoverTicked != gameOverLater)
                + ", after 0.5 s changed " + (hoverLater != gameOverLater)
                + "; Rive reads back " + surface.StateMachine.ViewModelInstance.GetBooleanProperty("hoverYes").Value);
            // The state machine's InputCount is logged beside the text-run result.
            Note("BIND text runs by name: none in either test file (TextRuns found none); state machine inputs of the health bar: "
                + surface.StateMachine.InputCount());

            yield return new WaitForEndOfFrame();
            ShotNow(surface, "bind_over_game");
            surface.Dispose();
        }

        // First pass with the file's own font, second with a font override.
        private IEnumerator Fonts()
        {
            for (int pass = 0; pass < 2; pass++)
            {
                // The font settings are set just before Open and restored to enabled with no
                // override straight after, whether or not it loaded, so they apply only to this
                // load and no later check sees them. Pass 0 opens with RiveFonts disabled and no
                // override.
                RiveFonts.Enabled = pass == 1;
                RiveFonts.Override = pass == 1 ? "Helvetica Neue Bold" : null;
                RiveSurface surface = Open(HealthBar, Hd, null, Rive.Fit.Contain, Rive.Alignment.Center);
                RiveFonts.Enabled = true;
                RiveFonts.Override = null;
                if (surface == null)
                {
                    continue;
                }
                RiveBinding binding = RiveBinding.For(surface);
                // Same inputs as Determinism, then 2 s of play in 120 steps, so both stills show
                // the same moment with only the font settings changed.
                binding.NumberSlot("health").Set(10f);
                binding.Fire("gameOver");
                surface.Tick(0f);
                for (int i = 0; i < 120; i++)
                {
                    surface.Tick(Step);
                }
                yield return new WaitForEndOfFrame();
                ShotNow(surface, pass == 0 ? "font_file" : "font_helvetica_bold");
                surface.Dispose();
                yield return null;
            }
        }

        // Loads broken inputs and records what each load logs, throws and returns.
        private IEnumerator Failures()
        {
            byte[] real = RiveSurface.ReadFile(HealthBar, out string _);

            // 4096 bytes from a fixed seed, so the same broken file is written on every run, with
            // the ASCII letters RIVE over its first four bytes.
            byte[] broken = new byte[4096];
            new System.Random(7).NextBytes(broken);
            broken[0] = (byte)'R';
            broken[1] = (byte)'I';
            broken[2] = (byte)'V';
            broken[3] = (byte)'E';
            File.WriteAllBytes(Path.Combine(dir, "broken.riv"), broken);

            // If the health bar cannot be read, or is shorter than 3000 bytes, Array.Copy throws
            // here and Start logs the whole step as failed.
            byte[] truncated = new byte[3000];
            Array.Copy(real, truncated, truncated.Length);
            File.WriteAllBytes(Path.Combine(dir, "truncated.riv"), truncated);

            File.WriteAllBytes(Path.Combine(dir, "notrive.riv"), Encoding.ASCII.GetBytes("this is not a rive file"));

            (string name, Func<bool> load)[] cases =
            {
                ("missing file", () => Attempt(Path.Combine(dir, "nope.riv"), null)),
                ("not a Rive file", () => Attempt(Path.Combine(dir, "notrive.riv"), null)),
                ("RIVE header, random bytes", () => Attempt(Path.Combine(dir, "broken.riv"), null)),
                ("a real file cut at 3000 bytes", () => Attempt(Path.Combine(dir, "truncated.riv"), null)),
                ("an artboard that is not there", () => Attempt(HealthBar, "no such artboard")),
                ("the HUD layer with a missing file", () => RiveHudLayer.Start(Path.Combine(dir, "nope.riv"), Hd, null, Rive.Fit.Layout, default(Rive.Alignment?), 1.2f) != null)
            };

            // Each case runs with a log listener attached only around its own call, so messages
            // logged at any other time are not counted.
            foreach (var c in cases)
            {
                int lines = 0;
                int errors = 0;
                string text = "";
                // Counts every message, counts Error, Exception and Assert types as errors, and
                // joins the texts with " // ".
                Application.LogCallback listener = (msg, trace, type) =>
                {
                    lines++;
                    if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert)
                    {
                        errors++;
                    }
                    text = text + (text.Length > 0 ? " // " : "") + type + ": " + msg;
                };

                Application.logMessageReceived += listener;
                string escaped = "none";
                bool ok;
                try
                {
                    // An exception from the load counts as not loaded, and its type and message
                    // are recorded instead of ending the step.
                    ok = c.load();
                }
                catch (Exception e)
                {
                    ok = false;
                    escaped = e.GetType().Name + ": " + e.Message;
                }
                Application.logMessageReceived -= listener;

                // One frame is yielded after the attempt; a higher frame count afterwards shows
                // the player kept running.
                int frame = Time.frameCount;
                yield return null;
                Note("FAIL " + c.name + ": loaded=" + ok + " exception escaped=" + escaped + " log lines=" + lines
                    + " errors=" + errors + " game went on=" + (Time.frameCount > frame) + " | " + text);
            }
        }

        /// <summary>
        /// Returns true only if the file could be read, a surface created and the load reported
        /// success; any surface created is disposed whether or not the load worked. It loads with
        /// the Layout fit and no alignment, as the HUD layer case does.
        /// </summary>
        private bool Attempt(string file, string artboard)
        {
            byte[] bytes = RiveSurface.ReadFile(file, out string error);
            if (bytes == null)
            {
                // Logged as a warning, so a missing file adds a line to the case's count but not
                // an error.
                Debug.LogWarning("[RiveUI] " + file + " not loaded: " + error);
                return false;
            }
            RiveSurface surface = RiveSurface.Create("Attempt", Sd, true);
            bool loaded = surface != null
                && surface.Load(bytes, file, artboard, null, Rive.Fit.Layout, default(Rive.Alignment?), Rive.Components.LayoutScalingMode.ConstantPixelSize, true, 1f);
            surface?.Dispose();
            return loaded;
        }

        // The panel shown on screen: its canvas, image, material, UV rectangle and texture.
        private IEnumerator Window()
        {
            RiveSurface surface = Open(HealthBar, Hd, null, Rive.Fit.Layout, Rive.Alignment.Center);
            if (surface == null)
            {
                yield break;
            }
            surface.ShowOnScreen(100);
            // Three ticks, each followed by a real frame, so the panel has gone through the normal
            // player loop on screen before it is inspected.
            for (int i = 0; i < 3; i++)
            {
                surface.Tick(Step);
                yield return null;
            }
            yield return new WaitForEndOfFrame();

            RawImage image = surface.Root.GetComponent<RawImage>();
            Vector2Int size = surface.Size;
            RenderTexture texture = surface.Texture;
            // Reports the canvas render mode, whether the RawImage on the surface's root shows the
            // very texture the surface renders into, its shader and UV rectangle, and the
            // texture's size and format.
            Note("WINDOW canvas " + (surface.Canvas != null ? surface.Canvas.renderMode.ToString() : "none")
                + "; panel " + size.x + "x" + size.y
                + " (screen " + Screen.width + "x" + Screen.height
                + "); canvas image " + (image != null ? image.GetType().Name : "none")
                + " shows the panel's texture " + (image != null && image.texture != null && image.texture == surface.Texture)
                + "; material " + (image != null && image.material != null ? image.material.shader.name : "none")
                + "; uv " + (image != null ? image.uvRect.ToString() : "-")
                + "; texture " + (texture != null ? texture.width + "x" + texture.height + " " + texture.graphicsFormat : "none"));

            RenderPanel(surface);
            if (surface.ReadBack(out Texture2D panel))
            {
                Note("WINDOW panel drawn at the screen's size: " + Coverage(panel));
            }
            surface.Dispose();
        }

        // With no Rive HUD layer up, the game's own HUD draws all of it.
        private IEnumerator NoHud()
        {
            // Waits one frame after the previous check before reading the HUD state.
            yield return null;
            // Hud.RiveHudUp selects which of the two descriptions is logged.
            Note("NOHUD rive layer " + (RiveHudLayer.Instance != null ? "up" : "none")
                + "; the game's HUD " + (Hud.RiveHudUp ? "draws the debug line only" : "draws all of it"));
        }

        /// <summary>
        /// Compares two byte arrays as packed 3-byte pixels and counts pixels where any channel
        /// differs; only whole pixels present in both arrays are compared, so for lengths 7 and 6
        /// the pixels starting at bytes 0 and 3 are checked.
        /// </summary>
        private static int Differing(byte[] a, byte[] b)
        {
            int count = 0;
            for (int i = 0; i + 2 < a.Length && i + 2 < b.Length; i += 3)
            {
                if (a[i] != b[i] || a[i + 1] != b[i + 1] || a[i + 2] != b[i + 2])
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Byte-for-byte equality; arrays of different lengths never count as the same.
        /// </summary>
        private static bool Same(byte[] a, byte[] b)
        {
            if (a.Length != b.Length)
            {
                return false;
            }
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i])
                {
                    return false;
                }
            }
            return true;
        }

        // Six phases of 240 frames each; the first 40 frames of every phase are not counted.
        private IEnumerator Cost()
        {
            RiveSurface surface = Open(HealthBar, Hd, null, Rive.Fit.Contain, Rive.Alignment.Center);
            if (surface == null)
            {
                yield break;
            }
            // With DrawInTick on, each Tick also records the drawing, so the tick timings below
            // include it.
            surface.DrawInTick = true;
            RiveBinding binding = RiveBinding.For(surface);
            RiveBinding.Number health = binding.NumberSlot("health");
            System.Diagnostics.Stopwatch watch = new System.Diagnostics.Stopwatch();
            OffscreenCapture capture = Capture(Hd);
            // Keeps phase 5's 1 KB arrays referenced for the rest of the step, so none can be
            // collected mid-phase and the heap counter has a known allocation to show.
            byte[][] junk = new byte[240][];
            string[] labels =
            {
                "game alone", "ticked at rest", "a number changing every frame", "camera rendered, panel off",
                "camera rendered, panel on", "the count checked: 1 KB allocated a frame on purpose"
            };

            for (int phase = 0; phase < 6; phase++)
            {
                string label = labels[phase];
                // Phase 3 stops the panel drawing and phase 4 starts it again; the panel is left
                // drawing for phase 5.
                if (phase == 3)
                {
                    surface.Panel.StopRendering();
                }
                if (phase == 4)
                {
                    surface.Panel.StartRendering();
                }

                List<double> tick = new List<double>(240);
                long grown = 0L;
                // The heap is re-sampled every frame, so grown adds only rises between consecutive
                // frames; a drop after a collection is not subtracted.
                long heap = Profiler.GetMonoUsedSizeLong();
                int grewIn = 0;
                List<double> render = new List<double>(240);
                int collections = GC.CollectionCount(0);
                // 240 frames a phase with the first 40 dropped leaves 200 measured frames, the
                // figure the note divides by.
                for (int f = 0; f < 240; f++)
                {
                    yield return null;
                    long now = Profiler.GetMonoUsedSizeLong();
                    if (f >= 40 && now > heap)
                    {
                        grown += now - heap;
                        grewIn++;
                    }
                    heap = now;

                    // Phase 0 never ticks the surface, so its tick stats print "-".
                    if (phase >= 1)
                    {
                        watch.Restart();
                        if (phase == 2)
                        {
                            // f % 100 runs from 0 to 99, so the value changes every frame and
                            // wraps from 99 back to 0 every 100 frames.
                            health.Set(f % 100);
                        }
                        if (phase == 5)
                        {
                            // Allocated inside the timed region, so phase 5's tick time includes
                            // the allocation.
                            junk[f] = new byte[1024];
                        }
                        surface.Tick(Step);
                        watch.Stop();
                        if (f >= 40)
                        {
                            tick.Add(watch.Elapsed.TotalMilliseconds);
                        }
                    }

                    // Only phases 3 and 4 time a camera render after the frame ends; the other
                    // phases leave the render list empty and print no render stats.
                    if (phase == 3 || phase == 4)
                    {
                        yield return new WaitForEndOfFrame();
                        watch.Restart();
                        capture.Render(cam, false);
                        watch.Stop();
                        if (f >= 40)
                        {
                            render.Add(watch.Elapsed.TotalMilliseconds);
                        }
                    }
                }

                Note("COST " + label + ": tick (set + advance + record the drawing) ms " + Stats(tick)
                    + "; managed heap grew by " + grown + " bytes over 200 frames ("
                    + (grown / 200d).ToString("0", CultureInfo.InvariantCulture) + " a frame, in " + grewIn + " of them); collections "
                    + (GC.CollectionCount(0) - collections)
                    + (render.Count > 0 ? "; still rendered + read back ms " + Stats(render) : ""));
            }

            RenderTexture texture = surface.Texture;
            // At HD, 1920 * 1080 * 4 bytes is 8294400, shown as 7.9 MB beside the size the
            // Profiler reports.
            Note("COST panel texture " + (texture != null
                ? texture.width + "x" + texture.height + " " + texture.graphicsFormat + " "
                    + (texture.width * texture.height * 4 / 1048576f).ToString("0.0", CultureInfo.InvariantCulture)
                    + " MB (4 bytes a pixel); Unity counts "
                    + (Profiler.GetRuntimeMemorySizeLong(texture) / 1048576f).ToString("0.0", CultureInfo.InvariantCulture) + " MB"
                : "none"));
            surface.Dispose();
        }

        /// <summary>
        /// Creates a surface at the given size and loads the file into it with the given artboard,
        /// fit and alignment; on failure it notes why, disposes the surface and returns null. The
        /// read bytes go straight to Load even when ReadFile failed, and the note then prefers the
        /// read error over the surface's own Error.
        /// </summary>
        private RiveSurface Open(string file, Vector2Int size, string artboard, Rive.Fit fit, Rive.Alignment align)
        {
            RiveSurface surface = RiveSurface.Create("Proof", size, true);
            if (surface == null)
            {
                Note("OPEN no surface");
                return null;
            }
            if (!surface.Load(RiveSurface.ReadFile(file, out string error), file, artboard, null, fit, align, Rive.Components.LayoutScalingMode.ConstantPixelSize, true, 1f))
            {
                Note("OPEN " + file + " " + artboard + " not loaded: " + (error ?? surface.Error));
                surface.Dispose();
                return null;
            }
            return surface;
        }

        /// <summary>
        /// Returns the capture cached for this size, creating it on first request; the captures are
        /// shared across checks and Start disposes every one at the end.
        /// </summary>
        private OffscreenCapture Capture(Vector2Int size)
        {
            if (!captures.TryGetValue(size, out OffscreenCapture capture))
            {
                captures[size] = capture = new OffscreenCapture(size.x, size.y);
            }
            return capture;
        }

        // Renders the camera, lays the panel over it, writes both and counts how the pixels were combined.
        private Texture2D ShotNow(RiveSurface surface, string name)
        {
            Vector2Int size = surface.Size;
            // The still holds 3 bytes a pixel and the panel 4, as the indexing below shows; the
            // loop treats both as size.x by size.y.
            Texture2D still = Capture(size).Render(cam, false);
            // The still's bytes are copied out before the overlay, so the loop can tell which
            // pixels the overlay left alone.
            byte[] before = still.GetRawTextureData<byte>().ToArray();
            bool laid = surface.OverlayOnto(still, false);
            // The PNG is written before the panel is read back, so a failed read-back still leaves
            // the composited still on disk.
            File.WriteAllBytes(Path.Combine(dir, name + ".png"), still.EncodeToPNG());

            if (!surface.ReadBack(out Texture2D panel))
            {
                Note("SHOT " + name + " no panel picture");
                return still;
            }
            WritePanelOverGrey(panel, name + "_panel");

            NativeArray<byte> over = panel.GetRawTextureData<byte>();
            NativeArray<byte> after = still.GetRawTextureData<byte>();
            int clear = 0;
            int kept = 0;
            int solid = 0;
            int taken = 0;
            int partly = 0;
            int aboveAlpha = 0;
            // Classifies every pixel by the panel's alpha: a clear pixel should leave the still
            // unchanged, a solid one should put the panel's colour into it, and a partly covered
            // one is checked for any channel above its alpha.
            for (int p = 0, count = size.x * size.y; p < count; p++)
            {
                byte alpha = over[p * 4 + 3];
                if (alpha == 0)
                {
                    clear++;
                    if (after[p * 3] == before[p * 3] && after[p * 3 + 1] == before[p * 3 + 1] && after[p * 3 + 2] == before[p * 3 + 2])
                    {
                        kept++;
                    }
                }
                else if (alpha == 255)
                {
                    solid++;
                    if (after[p * 3] == over[p * 4] && after[p * 3 + 1] == over[p * 4 + 1] && after[p * 3 + 2] == over[p * 4 + 2])
                    {
                        taken++;
                    }
                }
                else
                {
                    partly++;
                    // In premultiplied colour no channel exceeds alpha, so any such channel marks
                    // a pixel that cannot be premultiplied.
                    if (over[p * 4] > alpha || over[p * 4 + 1] > alpha || over[p * 4 + 2] > alpha)
                    {
                        aboveAlpha++;
                    }
                }
            }
            Note("SHOT " + name + " " + size.x + "x" + size.y + " laid=" + laid + " " + Coverage(panel)
                + "; clear " + clear + " kept " + kept + "; solid " + solid + " taken " + taken
                + "; partly covered " + partly + ", of which a colour above alpha (impossible if premultiplied) " + aboveAlpha);
            // The still is returned in either case; Colour reads a pixel from it.
            return still;
        }

        /// <summary>
        /// Renders the camera into the capture for the panel's size and discards the still; callers
        /// run it after the end of the frame and before ReadBack.
        /// </summary>
        private void RenderPanel(RiveSurface surface)
        {
            Capture(surface.Size).Render(cam, false);
        }

        /// <summary>
        /// Renders, reads back, writes the panel over grey under the given name and returns its
        /// hash, so every picture a check compares is also on disk.
        /// </summary>
        private string PanelHash(RiveSurface surface, string name)
        {
            RenderPanel(surface);
            surface.ReadBack(out Texture2D panel);
            WritePanelOverGrey(panel, name);
            return Hash(panel);
        }

        /// <summary>
        /// Composites each RGBA panel pixel over mid-grey 128,128,128 with RiveOverlay.Blend into a
        /// new RGB texture, so clear, partly covered and solid areas all stay visible in the PNG;
        /// the temporary texture is destroyed after encoding.
        /// </summary>
        private void WritePanelOverGrey(Texture2D panel, string name)
        {
            NativeArray<byte> source = panel.GetRawTextureData<byte>();
            Texture2D grey = new Texture2D(panel.width, panel.height, TextureFormat.RGB24, false, false);
            // Writing through the raw data array fills the new texture's pixels directly, one
            // 3-byte pixel for each 4-byte source pixel.
            NativeArray<byte> target = grey.GetRawTextureData<byte>();
            for (int p = 0, count = panel.width * panel.height; p < count; p++)
            {
                byte r = 128;
                byte g = 128;
                byte b = 128;
                RiveOverlay.Blend(ref r, ref g, ref b, source[p * 4], source[p * 4 + 1], source[p * 4 + 2], source[p * 4 + 3]);
                target[p * 3] = r;
                target[p * 3 + 1] = g;
                target[p * 3 + 2] = b;
            }
            File.WriteAllBytes(Path.Combine(dir, name + ".png"), grey.EncodeToPNG());
            Destroy(grey);
        }

        /// <summary>
        /// MD5 of the raw pixel bytes as hex without dashes, cut to the first 16 characters, that
        /// is 64 bits; equal pixel data always gives equal strings, and the string serves only to
        /// compare panels.
        /// </summary>
        private static string Hash(Texture2D texture)
        {
            using (MD5 md5 = MD5.Create())
            {
                NativeArray<byte> data = texture.GetRawTextureData<byte>();
                return BitConverter.ToString(md5.ComputeHash(data.ToArray())).Replace("-", "").Substring(0, 16);
            }
        }

        /// <summary>
        /// Lowercases letters and digits, turns every other character into an underscore and trims
        /// underscores from both ends; "MacBook Pro 14\" - 1" becomes macbook_pro_14____1.
        /// </summary>
        private static string Slug(string s)
        {
            StringBuilder slug = new StringBuilder();
            foreach (char c in s)
            {
                slug.Append(char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : '_');
            }
            return slug.ToString().Trim('_');
        }

        /// <summary>
        /// Sorts a copy, so the caller's list keeps its order. With 200 values, p50 is sorted[100],
        /// p99 is sorted[198] and max is sorted[199]; an empty list gives "-".
        /// </summary>
        private static string Stats(List<double> values)
        {
            if (values.Count == 0)
            {
                return "-";
            }
            List<double> sorted = new List<double>(values);
            sorted.Sort();
            double sum = 0d;
            foreach (double v in sorted)
            {
                sum += v;
            }
            return string.Format(CultureInfo.InvariantCulture, "mean {0:0.###} p50 {1:0.###} p99 {2:0.###} max {3:0.###} (n {4})",
                sum / sorted.Count, sorted[sorted.Count / 2], sorted[(int)(sorted.Count * 0.99)], sorted[sorted.Count - 1], sorted.Count);
        }

        /// <summary>
        /// Reads R,G,B at 3 bytes a pixel; rows are stored from the bottom, so yFromTop is flipped
        /// to height - 1 - yFromTop.
        /// </summary>
        private static string StillPixel(Texture2D texture, int x, int yFromTop)
        {
            NativeArray<byte> data = texture.GetRawTextureData<byte>();
            int i = ((texture.height - 1 - yFromTop) * texture.width + x) * 3;
            return data[i] + "," + data[i + 1] + "," + data[i + 2];
        }

        /// <summary>
        /// Counts pixels with any alpha as drawn and those at 255 as solid, and finds the box
        /// around the drawn ones, with y counted from the bottom row. With nothing drawn the bounds
        /// keep their start values, so an empty 1920x1080 panel reports x 1920..-1 y 1080..-1.
        /// </summary>
        private static string Coverage(Texture2D texture)
        {
            NativeArray<byte> data = texture.GetRawTextureData<byte>();
            int width = texture.width;
            int height = texture.height;
            int drawn = 0;
            int solid = 0;
            int minX = width;
            int minY = height;
            int maxX = -1;
            int maxY = -1;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    byte alpha = data[(y * width + x) * 4 + 3];
                    if (alpha == 0)
                    {
                        continue;
                    }
                    drawn++;
                    if (alpha == 255)
                    {
                        solid++;
                    }
                    if (x < minX)
                    {
                        minX = x;
                    }
                    if (x > maxX)
                    {
                        maxX = x;
                    }
                    if (y < minY)
                    {
                        minY = y;
                    }
                    if (y > maxY)
                    {
                        maxY = y;
                    }
                }
            }
            return string.Format(CultureInfo.InvariantCulture, "drawn={0} solid={1} bounds x {2}..{3} y {4}..{5} (from the bottom)",
                drawn, solid, minX, maxX, minY, maxY);
        }

        /// <summary>
        /// Same row flip as StillPixel but at 4 bytes a pixel, returning R,G,B,A.
        /// </summary>
        private static string Pixel(Texture2D texture, int x, int yFromTop)
        {
            NativeArray<byte> data = texture.GetRawTextureData<byte>();
            int i = ((texture.height - 1 - yFromTop) * texture.width + x) * 4;
            return data[i] + "," + data[i + 1] + "," + data[i + 2] + "," + data[i + 3];
        }
    }
}
