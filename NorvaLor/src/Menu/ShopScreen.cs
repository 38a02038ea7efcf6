using NorvaLor.Shop;
using NorvaLor.Tapes;
using UnityEngine;
using UnityEngine.Video;

namespace NorvaLor.Menu
{
    /// <summary>
    /// The shop's TV (ShopRoot.tvFilm): dark until the player is in the shop,
    /// then plays the first ready film on the shelf, looping and silent, on
    /// its own player and texture, which the screen's base and emission maps
    /// read. The film is picked again whenever the shelf changes.
    /// </summary>
    public sealed class ShopScreen : MonoBehaviour
    {
        public TapeShelf Shelf;

        VideoPlayer vp;
        RenderTexture rt;
        string showing; // the path on the screen, null: no film
        Renderer screen;
        Material mat;
        /// <summary>
        /// Starting at -1 makes the first Update always pick a film.
        /// </summary>
        int seenVersion = -1;

        /// <summary>
        /// The path of the film on the screen; null when there is none.
        /// </summary>
        public string Showing => showing;

        /// <summary>
        /// True while the screen is on: the player is in the shop and the film
        /// has a frame.
        /// </summary>
        public bool On => screen != null && screen.enabled;

        void Update()
        {
            var shop = ShopRoot.Instance;
            if (shop == null || shop.tvFilm == null || Shelf == null) return;
            if (screen == null)
            {
                screen = shop.tvFilm;
                // The screen stays dark until a film has a frame to show.
                screen.enabled = false;
            }

            if (Shelf.Version != seenVersion)
            {
                seenVersion = Shelf.Version;
                ShelfEntry latest = null; // the first ready entry
                foreach (var e in Shelf.Entries)
                    if (e.Ready) { latest = e; break; }
                string want = latest != null ? latest.FilmPath : null;
                // Show runs only when the path changes. A version bump that keeps the same film
                // does not restart it.
                if (want != showing) Show(want);
            }

            if (vp == null || showing == null) return;
            bool inside = ShopLook.Inside;
            // Play is called only once the film is prepared. Prepare started in Show.
            if (inside && vp.isPrepared && !vp.isPlaying) vp.Play();
            else if (!inside && vp.isPlaying) vp.Pause(); // resumes at the next walk-in
            // Waiting for frame >= 0 keeps the screen from lighting with an empty texture.
            bool on = inside && vp.isPrepared && vp.frame >= 0;
            if (screen.enabled != on) screen.enabled = on;
        }

        void Show(string path)
        {
            showing = path;
            if (path == null)
            {
                // The texture, player and material are kept for the next film.
                if (vp != null) vp.Stop();
                if (screen != null) screen.enabled = false;
                UnityEngine.Debug.Log("[Tapes] the shop's screen is dark: no film");
                return;
            }

            if (rt == null)
            {
                rt = new RenderTexture(360, 640, 0, RenderTextureFormat.ARGB32,
                    RenderTextureReadWrite.sRGB) { name = "ShopScreen" };
                rt.Create();
            }
            if (vp == null)
            {
                vp = gameObject.AddComponent<VideoPlayer>();
                vp.playOnAwake = false;
                vp.renderMode = VideoRenderMode.RenderTexture;
                vp.aspectRatio = VideoAspectRatio.FitInside;
                vp.audioOutputMode = VideoAudioOutputMode.None; // silent
                vp.isLooping = true;
                vp.skipOnDrop = true; // behind on a frame, drop the frame: hold the rate
                vp.errorReceived += (_, msg) =>
                    UnityEngine.Debug.LogWarning("[Tapes] the shop's screen: " + msg);
            }
            // Unscaled time keeps the TV running at its own rate whatever Time.timeScale is.
            vp.timeUpdateMode = Application.isBatchMode
                ? VideoTimeUpdateMode.GameTime
                : VideoTimeUpdateMode.UnscaledGameTime;
            vp.targetTexture = rt;
            vp.source = VideoSource.Url;
            vp.url = "file://" + path;
            vp.Prepare(); // now, so the film is ready at the next walk-in

            if (mat == null)
            {
                // The material is set up once. Every later film draws into the same rt, so the
                // maps stay valid.
                mat = screen.material;
                // Base and emission both read the film: a dim base and a
                // bright emission, so the screen stays lit in the dark.
                mat.SetTexture("_BaseMap", rt);
                mat.SetTexture("_EmissionMap", rt);
                mat.SetColor("_BaseColor", new Color(0.15f, 0.15f, 0.15f));
                mat.SetColor("_EmissionColor", new Color(0.85f, 0.85f, 0.85f));
                mat.EnableKeyword("_EMISSION");
            }
            UnityEngine.Debug.Log("[Tapes] the shop's screen plays " + path + " (silent, looping)");
        }

        void OnDestroy()
        {
            if (rt != null)
            {
                rt.Release();
                Destroy(rt);
            }
        }
    }
}
