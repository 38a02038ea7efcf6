/*
 * Renders the film's title card and end card as numbered JPEG frames when the program is launched
 * with the flag followed by an output directory. A static hook that runs before the first scene
 * loads reads the command line and creates the component. The component's Start coroutine then
 * draws every frame into one reused RGB byte buffer. Each frame is an ink background, then the
 * card's layout, then an edge fade, and it is encoded to JPEG. The program quits once the last
 * frame is written.
 */
using System;
using System.Globalization;
using System.IO;
using NorvaLor.Look;
using NorvaLor.Tapes;
using UnityEngine;

namespace NorvaLor.Scenes
{
    /// <summary>
    /// Renders the film's title and end card frames as numbered JPEGs into the directory
    /// given after the flag, then quits.
    /// </summary>
    public sealed class SceneCards : MonoBehaviour
    {
        public const string Flag = "-sceneCards";

        /// <summary>
        /// 3 * 60 frames, which is three seconds if played at 60 fps; EndFrames gives four.
        /// </summary>
        public const int TitleFrames = 3 * 60;

        public const int EndFrames = 4 * 60;

        private string dir;
        private Vector2Int size = new Vector2Int(1920, 1080);

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Boot()
        {
            string[] args = Environment.GetCommandLineArgs();
            int at = Array.IndexOf(args, Flag);
            // Nothing happens unless the flag is present and followed by a value, which is taken
            // as the directory.
            if (at < 0 || at + 1 >= args.Length) return;
            RunManager.StartHeld = true;
            var card = new GameObject("SceneCards").AddComponent<SceneCards>();
            card.dir = args[at + 1];
            // The -sceneSize value goes through ParseSize with the current 1920x1080 as the
            // fallback.
            card.size = LookViews.ParseSize(TapeBoot.Arg(args, "-sceneSize"), card.size);
        }

        private System.Collections.IEnumerator Start()
        {
            Directory.CreateDirectory(dir);
            // Lets one frame pass after creating the directory before rendering starts.
            yield return null;

            var titles = new FilmTitles();
            int w = size.x, h = size.y;
            var tex = new Texture2D(w, h, TextureFormat.RGB24, false);
            // Three bytes per pixel, matching RGB24 with no mipmaps, so LoadRawTextureData
            // receives exactly one full image.
            var buf = new byte[w * h * 3];

            int total = TitleFrames + EndFrames;
            for (int i = 0; i < total; i++)
            {
                bool title = i < TitleFrames;
                // f restarts at 0 for the end card, so both cards' files are numbered from
                // title_00000 and end_00000.
                int f = title ? i : i - TitleFrames;
                // Clearing on every frame keeps drawings from the previous frame out of this one.
                Array.Clear(buf, 0, buf.Length);
                // the background is ink
                FilmTitles.Fill(buf, w, h, 0, 0, w, h, FilmTitles.Ink, 1);
                if (title) Title(titles, buf, w, h, f);
                else End(titles, buf, w, h, f);
                // a short fade from and to ink at both ends of each card
                float edge = Mathf.Min(f, (title ? TitleFrames : EndFrames) - 1 - f) / (float)FadeFrames;
                if (edge < 1)
                    FilmTitles.Fill(buf, w, h, 0, 0, w, h, FilmTitles.Ink, 1 - Mathf.Clamp01(edge));
                tex.LoadRawTextureData(buf);
                tex.Apply(updateMipmaps: false);
                File.WriteAllBytes(Path.Combine(dir, (title ? "title_" : "end_")
                    + f.ToString("00000", CultureInfo.InvariantCulture) + ".jpg"), tex.EncodeToJPG(95));
            }

            Debug.Log("[SceneCards] " + total + " frames in " + dir);
            Application.Quit(0);
        }

        /// <summary>
        /// 15 frames of fade at each end of each card.
        /// </summary>
        private const int FadeFrames = 15;

        private static void Title(FilmTitles t, byte[] px, int W, int H, int f)
        {
            // Sizes are fractions of the height. At H=1080 the wordmark height is 324 and the text
            // size is 43, from 43.2 rounded.
            int cap = Mathf.RoundToInt(H * 0.3f);
            int inter = Mathf.RoundToInt(H * 0.04f);
            int wordmarkWide = Mathf.RoundToInt(cap * FilmTitles.TitleAspect);
            // Called with the size and the text before TapeBand and Text draw with that size.
            t.Prepare(inter, "A GAME FOR SNOWBOARDERS GOUGH ST. SAN FRANCISCO");
            FilmTitles.Title(px, W, H, (W - wordmarkWide) / 2,
                Mathf.RoundToInt(H * 0.2f), wordmarkWide, FilmTitles.Paper, 1f);
            // The last argument grows by 5 per frame, so the band changes over the card's frames.
            t.TapeBand(px, W, H, Mathf.RoundToInt(H * 0.56f), Mathf.RoundToInt(H * 0.08f),
                "A GAME FOR SNOWBOARDERS", inter, f * 5);
            string place = "GOUGH ST.  SAN FRANCISCO";
            // The third Measure argument matches tracking, so centring uses the same width that Text
            // draws.
            t.Text(px, W, H, place, inter, (W - t.Measure(place, inter, 3)) / 2,
                Mathf.RoundToInt(H * 0.75f), FilmTitles.Paper, tracking: 3);
        }

        private static void End(FilmTitles t, byte[] px, int W, int H, int f)
        {
            // At H=1080 the values are 259, 43 and 38, from 259.2, 43.2 and 37.8 rounded.
            int bold = Mathf.RoundToInt(H * 0.24f);
            int interTall = Mathf.RoundToInt(H * 0.04f);
            int interHead = Mathf.RoundToInt(H * 0.035f);
            int wordmarkWide = Mathf.RoundToInt(bold * FilmTitles.TitleAspect);
            t.Prepare(interTall, "A GAME FOR SNOWBOARDERS");
            t.Prepare(interHead, "WHAT EVEN MATTERS? ONE STREET. ONE RUN. DROP IN.");
            FilmTitles.Title(px, W, H, (W - wordmarkWide) / 2,
                Mathf.RoundToInt(H * 0.16f), wordmarkWide, FilmTitles.Paper, 1f);
            string to = "A GAME FOR SNOWBOARDERS";
            // Placed below the wordmark: 173 + 259 + 76 = 508 at H=1080. It is centred with a
            // measured width that uses the same tracking of 6 that Text draws with.
            t.Text(px, W, H, to, interTall, (W - t.Measure(to, interTall, 6)) / 2,
                Mathf.RoundToInt(H * 0.16f) + bold + Mathf.RoundToInt(H * 0.07f),
                FilmTitles.Paper, tracking: 6);
            t.TapeBand(px, W, H, Mathf.RoundToInt(H * 0.62f), Mathf.RoundToInt(H * 0.07f),
                "WHAT EVEN MATTERS?", interHead, f * 4);
            string end = "ONE STREET. ONE RUN. DROP IN.";
            t.Text(px, W, H, end, interHead, (W - t.Measure(end, interHead, 3)) / 2,
                Mathf.RoundToInt(H * 0.82f), FilmTitles.Paper, tracking: 3);
        }
    }
}
