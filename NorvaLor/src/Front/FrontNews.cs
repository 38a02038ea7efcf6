using System;
using System.Collections;
using NorvaLor.Online;
using NorvaLor.Services;
using UnityEngine;
using UnityEngine.Networking;

namespace NorvaLor.Front
{
    /// <summary>News on the menu: one line of words that wanders along the top of
    /// the screen. The line is kept in PlayerPrefs and replaced by whatever the
    /// service says once it answers (<c>/v1/news</c>), so a player's first frame
    /// already has a line, and a new line travels without a new build.</summary>
    public static class FrontNews
    {
        /// <summary>The line until the service has answered once.</summary>
        public const string Default =
            "FROM THE CREW — welcome to what even matters. hit MULTIPLAYER, then INVITE FRIEND, and drop the link in the discord. your friends click it and land in your party. everybody READY UP and you're seshing gough together — best run in 5 minutes takes it. see you on the board.";

        const string Kept = "nk.front.news";

        static string message;
        static bool asked;

        /// <summary>The line the menu wears today: the kept one, until the service answers this process.</summary>
        public static string Message
        {
            get
            {
                // The line loads once. Null means not loaded yet, and batch mode skips PlayerPrefs
                // and uses Default.
                if (message == null)
                {
                    string got = null;
                    if (!Application.isBatchMode)
                    {
                        try
                        {
                            got = PlayerPrefs.GetString(Kept, "");
                        }
                        catch (Exception) { got = null; }
                    }
                    // An empty or unreadable kept value falls back to Default.
                    message = Clean(string.IsNullOrEmpty(got) ? Default : got);
                }
                return message;
            }
        }

        /// <summary>
        /// A null becomes empty, and line breaks become spaces, so the line stays a single row of
        /// words.
        /// </summary>
        static string Clean(string s) =>
            (s ?? "").Replace('\n', ' ').Replace('\r', ' ').Trim().ToUpperInvariant();

        /// <summary>Ask the service once per process, when the services are switched on.</summary>
        public static void Ask(MonoBehaviour host)
        {
            // `asked` is set before the services decision, so a switched-off service is never
            // asked again. A null host does not use up the attempt.
            if (asked || host == null) return;
            asked = true;
            ServicesSwitch.Decision d = ServicesSwitch.Decide(
                Environment.GetCommandLineArgs(), Application.isBatchMode, Application.isEditor);
            if (!d.On || string.IsNullOrEmpty(d.Url)) return;
            // The trailing slash is trimmed so the path never doubles it.
            host.StartCoroutine(Fetch(d.Url.TrimEnd('/') + "/v1/news"));
        }

        const int MaxChars = 600;

        static IEnumerator Fetch(string url)
        {
            using (var r = UnityWebRequest.Get(url))
            {
                // Timeout is in seconds. On failure the kept line stays for this process.
                r.timeout = 8;
                yield return r.SendWebRequest();
                if (r.result != UnityWebRequest.Result.Success)
                {
                    Debug.Log("[FrontNews] no news from the service (" + r.responseCode + "): the kept line stays");
                    yield break;
                }
                string told = null;
                try
                {
                    told = JsonUtility.FromJson<Answer>(r.downloadHandler.text)?.message;
                }
                catch (Exception) { told = null; }
                // A blank answer, or one over 600 characters, is refused whole rather than cut.
                if (string.IsNullOrWhiteSpace(told) || told.Length > MaxChars)
                {
                    Debug.Log("[FrontNews] the news answer had no message: the kept line stays");
                    yield break;
                }
                // The line changes for this process before the save, so a failed save still shows
                // it now.
                message = Clean(told);
                try
                {
                    // The raw answer is kept, and Clean runs again when it loads.
                    PlayerPrefs.SetString(Kept, told);
                    PlayerPrefs.Save();
                }
                catch (Exception) { }
                Debug.Log("[FrontNews] the news line from the service (" + told.Length + " characters)");
            }
        }

        // How fast the line wanders, in px per second: 60 at height 1080.
        public static float Speed(Vector2 size) => 60f * size.y / 1080f;

        /// <summary>The line, word by word, scrolling right to left between the side
        /// margins and repeating after a gap; words fade in and out near either
        /// margin.</summary>
        public static void Lay(PanelList list, string line, Vector2 size, float t,
                               float u, NorvaLor.Online.IPanelMeasure m)
        {
            if (string.IsNullOrEmpty(line)) return;
            int px = PanelBuild.PxFor(10f, u, m);
            float space = m.Measure(" ", px).x;
            float between = 220f * u;
            float cy = Mathf.Round(26f * u);
            // Repeated spaces leave empty words. These still advance by one space but are never
            // drawn.
            string[] words = line.Split(' ');
            float run = 0f;
            // Every word carries its trailing space. One loop is the run plus a 220u gap.
            foreach (var w in words) run += m.Measure(w, px).x + space;
            float loop = run + between;
            float left = 96f * u;
            float right = size.x - 96f * u;
            float fade = 90f * u;
            // The offset wraps within one loop, and the first copy starts a whole loop to its
            // left. Copies repeat until past the right margin, so a short line still fills the
            // strip.
            float start = right - Mathf.Repeat(t * Speed(size), loop) - loop;
            while (start < right)
            {
                float x = start;
                foreach (var w in words)
                {
                    float ww = m.Measure(w, px).x;
                    if (x + ww > left && x < right && w.Length > 0)
                    {
                        // v is the distance to the nearer margin over the fade width, smoothed
                        // below. For example, a word 45u from the left gives .5, which is an alpha
                        // of 88.
                        float v = Mathf.Clamp01(Mathf.Min((x - left) / fade, (right - (x + ww)) / fade));
                        v = v * v * (3f - 2f * v);
                        if (v > .01f)
                            FrontMenuLayout.Text(list, w, 10f, Mathf.Round(x), cy,
                                new Color32(255, 255, 255, (byte)Mathf.RoundToInt(176f * v)), false, u, m);
                    }
                    x += ww + space;
                }
                start += loop;
            }
        }

        /// <summary>The JSON body: one optional string, a new server field is ignored here.</summary>
        [Serializable]
        sealed class Answer { public string message; }
    }
}
