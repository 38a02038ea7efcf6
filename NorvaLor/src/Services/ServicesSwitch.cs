using System;
using System.Text;

namespace NorvaLor.Services
{
    /// <summary>
    /// Where a game looks for the services, if anywhere. A player's own start (no switches)
    /// reaches the default service; a batch run, the editor and a start with any other switch
    /// stay off unless asked:
    ///
    ///   -services off
    ///   -services on [-servicesUrl https://HOST]
    ///
    /// A batch run or the editor asking for the services must name its own -servicesUrl.
    /// </summary>
    public static class ServicesSwitch
    {
        public static readonly string DefaultUrl = Environment.GetEnvironmentVariable("NORVALOR_SERVICES_URL") ?? "https://api.service.example";   // a setting: the code's own default unless it names the server

        public sealed class Decision
        {
            public bool On;
            public bool SignInRequired;
            public string Url = "";
            public string Why = "";
        }

        public static bool SignInRequiredFor(string[] args, bool servicesOn, bool batch, bool editor)
        {
            // With the services off, sign-in is never required.
            if (!servicesOn)
                return false;
            string v = After(args ?? new string[0], "-signIn");
            if (v == "required")
                return true;
            // Any value other than "required", even an empty one, turns sign-in off. With no
            // -signIn, sign-in is required only outside a batch run and the editor.
            if (v != null)
                return false;
            return !batch && !editor;
        }

        public static Decision Decide(string[] args, bool batch, bool editor)
        {
            args = args ?? new string[0];
            string asked = After(args, "-services");
            string url = After(args, "-servicesUrl");
            bool urlGiven = url != null;
            // The URL is checked first, so a malformed -servicesUrl turns the services off even
            // with "-services on".
            if (urlGiven && !ValidUrl(url))
                return Off("-servicesUrl must be https://HOST with no trailing slash");
            // The values are case-sensitive: "On" is refused.
            if (asked != null && asked != "on" && asked != "off")
                return Off("-services takes on or off");
            if (asked == "off")
                return Off("-services off");
            if (asked == "on")
            {
                if ((batch || editor) && !urlGiven)
                    return Off("-services on in a batch run or the editor needs its own -servicesUrl (the real service is never reached by an automatic run)");
                return new Decision { On = true, Url = urlGiven ? url : DefaultUrl, Why = "-services on", SignInRequired = SignInRequiredFor(args, true, batch, editor) };
            }
            if (batch)
                return Off("a batch run");
            if (editor)
                return Off("the editor");
            // Any other switch (a -psn_ argument excepted) means a scripted or continued
            // launch, not a player's own start.
            for (int i = 1; i < args.Length; i++)
            {
                string a = args[i];
                if (!string.IsNullOrEmpty(a) && a[0] == '-' && !a.StartsWith("-psn_", StringComparison.Ordinal))
                    return Off("started with a switch (" + a + "): not a player's own start");
            }
            return new Decision { On = true, Url = DefaultUrl, Why = "a player's own start", SignInRequired = true };
        }

        private static Decision Off(string why)
        {
            return new Decision { On = false, Why = why };
        }

        private static string After(string[] a, string name)
        {
            // Only the first occurrence counts. A switch given last yields "", not null, so it
            // counts as given, with an empty value.
            int i = Array.IndexOf(a, name);
            if (i >= 0)
                return i + 1 < a.Length ? a[i + 1] : "";
            return null;
        }

        public static bool ValidUrl(string u)
        {
            return !string.IsNullOrEmpty(u) && u.StartsWith("https://", StringComparison.Ordinal) &&
                   u.Length > "https://".Length && !u.EndsWith("/", StringComparison.Ordinal) && u.IndexOf(' ') < 0;
        }

        /// <summary>
        /// Derives a course id from a place id: lowercase, replace every non-alphanumeric run
        /// with '-', trim leading and trailing '-', truncate to 40 characters, prefix "course."
        /// For an empty result (all-punctuation, non-ASCII) falls back to "unnamed". An empty
        /// input falls back by sky: course.gough for a day place, course.gough-night for a night's.
        /// </summary>
        public static string CourseOf(string placeId, bool goughNight)
        {
            if (string.IsNullOrEmpty(placeId))
                return goughNight ? "course.gough-night" : "course.gough";

            var sb = new StringBuilder();
            foreach (char c in placeId)
            {
                // Non-ASCII letters fall outside a-z and become separators.
                char lower = char.ToLowerInvariant(c);
                if ((lower >= 'a' && lower <= 'z') || (lower >= '0' && lower <= '9'))
                    sb.Append(lower);
                else if (sb.Length > 0 && sb[sb.Length - 1] != '-')  // collapse runs
                    sb.Append('-');
            }

            // Trim leading and trailing '-'
            string result = sb.ToString().Trim('-');

            // Truncate to 40 characters
            if (result.Length > 40)
                result = result.Substring(0, 40).Trim('-');

            // Fallback for empty results
            if (result.Length == 0)
                result = "unnamed";

            return "course." + result;
        }

        /// <summary>
        /// Derives a challenge id from the course id: "challenge.{course-slug}.open" (no layout
        /// number: the one challenge per course spans every layout).
        /// </summary>
        public static string ChallengeOf(string courseId)
        {
            // Assumes a "course." prefix without checking it. A shorter string throws. For
            // example, "course.gough" gives "challenge.gough.open".
            string slug = courseId.Substring("course.".Length);
            return "challenge." + slug + ".open";
        }
    }
}
