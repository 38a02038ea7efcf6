using System;
using System.Globalization;

namespace NorvaLor.Contracts
{
    /// <summary>
    /// Well-formedness checks shared by every record. The character sets mirror what
    /// the path rules accept, so a value that passes here is safe in a file name or a URL.
    /// </summary>
    public static class ContractIds
    {
        /// <summary>Longest segment a path can carry (its file-name rule).</summary>
        public const int MaxIdChars = 64;

        // --- reference ids ----------------------------------------------------------

        public static bool IsGearId(string s)
        {
            // A two-segment id, or a three-segment one whose gear kind comes first.
            return Dotted(s, null, 2) ||
                   Dotted(s, null, 3) && (s.StartsWith("headphones.", StringComparison.Ordinal) ||
                                          s.StartsWith("beanie.", StringComparison.Ordinal) ||
                                          s.StartsWith("gloves.", StringComparison.Ordinal));
        }

        /// <summary>"rider." followed by at least two digits and nothing else.</summary>
        public static bool IsRiderId(string s)
        {
            // 8 is the six characters of "rider." plus the two digits every rider id must have at
            // least.
            if (s == null || s.Length < 8 || s.Length > MaxIdChars || !s.StartsWith("rider.", StringComparison.Ordinal))
            {
                return false;
            }

            // Starts just past "rider.", so "rider.07" passes and "rider.7a" or "rider.-1" do not.
            for (int i = 6; i < s.Length; i++)
            {
                if (s[i] < '0' || s[i] > '9')
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Exactly "course." and one segment, such as "course.forest-morning".
        /// </summary>
        public static bool IsCourseId(string s)
        {
            return Dotted(s, "course", 2);
        }

        /// <summary>
        /// Three segments, the middle one naming the course: "challenge.forest-morning.feed".
        /// </summary>
        public static bool IsChallengeId(string s)
        {
            return Dotted(s, "challenge", 3);
        }

        /// <summary>
        /// Any lowercase-letter kind followed by exactly one segment.
        /// </summary>
        public static bool IsFeatureId(string s)
        {
            return Dotted(s, null, 2);
        }

        public static bool IsTrackId(string s)
        {
            return Dotted(s, "track", 2);
        }

        public static bool IsRuleId(string s)
        {
            return Dotted(s, "rule", 2);
        }

        public static bool IsEventId(string s)
        {
            return Dotted(s, "event", 2);
        }

        public static bool IsPrefabId(string s)
        {
            return Dotted(s, "prefab", 2);
        }

        public static bool IsEvidenceId(string s)
        {
            return Dotted(s, "evidence", 2);
        }

        /// <summary>
        /// Run, round, grant and receipt ids share one shape: exactly 32 lowercase hex characters.
        /// Uppercase hex is refused, so each id has one spelling.
        /// </summary>
        public static bool IsRunId(string s)
        {
            return IsHex(s, 32);
        }

        public static bool IsRoundId(string s)
        {
            return IsHex(s, 32);
        }

        public static bool IsGrantId(string s)
        {
            return IsHex(s, 32);
        }

        public static bool IsReceiptId(string s)
        {
            return IsHex(s, 32);
        }

        /// <summary>
        /// A local player id: short, with no internal structure.
        /// It is one segment, so no dot.
        /// </summary>
        public static bool IsPlayerId(string s)
        {
            if (string.IsNullOrEmpty(s) || s.Length > MaxIdChars)
            {
                return false;
            }

            foreach (char c in s)
            {
                // Unlike the dotted ids, uppercase is allowed, so "Ab" and "ab" are two different
                // ids wherever they are compared ordinally.
                if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '_'))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A build identity: letters, digits, '.', '-', '_' and '+'.
        /// </summary>
        public static bool IsBuildId(string s)
        {
            // Forty, not MaxIdChars: a build id has its own limit.
            if (string.IsNullOrEmpty(s) || s.Length > 40)
            {
                return false;
            }

            foreach (char c in s)
            {
                if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') ||
                      c == '.' || c == '-' || c == '_' || c == '+'))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A lowercase, dotless token: "shiny", "evidence-green". The building block of
        /// every traits vector.
        /// </summary>
        public static bool IsToken(string s, int maxChars = 32)
        {
            // The null and length checks come first because Segment reads s[0] and the last
            // character.
            return s != null && s.Length > 0 && s.Length <= maxChars && Segment(s);
        }

        /// <summary>A game-material file name: "GearMaterial.mat", "PvP_Child.prefab".</summary>
        public static bool IsFileName(string s)
        {
            // A leading dot is refused, so neither "." nor ".." nor a name starting with a dot
            // passes.
            if (string.IsNullOrEmpty(s) || s.Length > MaxIdChars || s[0] == '.')
            {
                return false;
            }

            foreach (char c in s)
            {
                if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') ||
                      c == '.' || c == '-' || c == '_'))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>Hex of exact length(s), lowercase. Used for run, round and grant ids.</summary>
        public static bool IsHex(string s, params int[] lengths)
        {
            if (s == null)
            {
                return false;
            }

            bool rightLength = false;
            // With no lengths given, nothing matches and the answer is false.
            foreach (int length in lengths)
            {
                if (s.Length == length)
                {
                    rightLength = true;
                    break;
                }
            }

            if (!rightLength)
            {
                return false;
            }

            foreach (char c in s)
            {
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A stable hash in this project: lowercase hex, 16 or 64 characters.
        /// </summary>
        public static bool IsHash(string s)
        {
            // 64 is the length Sha256Hex produces, so a full SHA-256 digest passes.
            return IsHex(s, 16, 64);
        }

        /// <summary>A test id: the part after the first dot (or the whole id) starts with "test-".</summary>
        public static bool IsTestId(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return false;
            }

            const string marker = "test-";
            // Only the first dot counts: "challenge.test-a.b" is a test id, "course.a.test-b" is
            // not, and "test-x" with no dot is.
            int dot = s.IndexOf('.');
            return (dot < 0 ? s : s.Substring(dot + 1)).StartsWith(marker, StringComparison.Ordinal);
        }

        // --- challenges and courses -------------------------------------------------

        /// <summary>
        /// The course a challenge belongs to, or null when the id is not a well-formed
        /// challenge id. "challenge.forest-morning.feed" and "course.forest-morning" name
        /// the same course, so the mapping is the name, never a prefix.
        /// </summary>
        public static string CourseNameOfChallenge(string challengeId)
        {
            if (!IsChallengeId(challengeId))
            {
                return null;
            }

            // IsChallengeId has already proved exactly three segments, so index 1 exists.
            return challengeId.Split('.')[1];
        }

        /// <summary>True when the challenge is a challenge of that course.</summary>
        public static bool ChallengeBelongsTo(string challengeId, string courseId)
        {
            if (!IsCourseId(courseId))
            {
                return false;
            }

            string named = CourseNameOfChallenge(challengeId);
            // The whole id is compared, so "course.forest" does not claim
            // "challenge.forest-morning.feed".
            return named != null && string.Equals(courseId, "course." + named, StringComparison.Ordinal);
        }

        /// <summary>
        /// The value a finisher is ranked on, spelled out:
        ///
        ///     course.forest-morning/L4/challenge.forest-morning.feed/R1/S0
        ///
        /// The course is the first segment, and the challenge is its own segment.
        /// </summary>
        public static string LeaderboardKey(string courseId, int functionalLayoutVersion,
            string challengeId, int rulesVersion, int season)
        {
            // The shape of each id is checked before the relationship, so the message names the
            // field that is actually malformed.
            if (!IsCourseId(courseId))
            {
                throw new ContractException("courseId", $"\"{courseId}\" is not a well-formed course id");
            }

            if (!IsChallengeId(challengeId))
            {
                throw new ContractException("challengeId", $"\"{challengeId}\" is not a well-formed challenge id");
            }

            if (!ChallengeBelongsTo(challengeId, courseId))
            {
                throw new ContractException("challengeId", $"\"{challengeId}\" is not a challenge of {courseId}");
            }

            if (functionalLayoutVersion < 1)
            {
                throw new ContractException("functionalLayoutVersion", "must be 1 or more");
            }

            if (rulesVersion < 1)
            {
                throw new ContractException("rulesVersion", "must be 1 or more");
            }

            if (season < 0)
            {
                throw new ContractException("season", "must be 0 or more");
            }

            // Invariant culture keeps the digits ASCII on every machine, and no padding is added,
            // so one set of values has one key.
            return courseId +
                   "/L" + functionalLayoutVersion.ToString(CultureInfo.InvariantCulture) +
                   "/" + challengeId +
                   "/R" + rulesVersion.ToString(CultureInfo.InvariantCulture) +
                   "/S" + season.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>The exact inverse of <see cref="LeaderboardKey"/>, or false.</summary>
        public static bool TryParseLeaderboardKey(string key, out string courseId, out int layout,
            out string challengeId, out int rules, out int season)
        {
            courseId = challengeId = null;
            layout = rules = season = 0;
            if (key == null)
            {
                return false;
            }

            // No id may hold a '/', so a well-formed key always splits into exactly five parts.
            string[] p = key.Split('/');
            if (p.Length != 5 || !IsCourseId(p[0]) || !IsChallengeId(p[2]))
            {
                return false;
            }

            if (!TryNum(p[1], 'L', out layout) || !TryNum(p[3], 'R', out rules) || !TryNum(p[4], 'S', out season))
            {
                return false;
            }

            // Written without padding, exactly once, in the order they are stated.
            courseId = p[0];
            challengeId = p[2];
            try
            {
                // Rebuilding the key and comparing refuses what parses but is not the canonical
                // spelling: "L0" throws and so gives false, as does a challenge of another course.
                return LeaderboardKey(courseId, layout, challengeId, rules, season) == key;
            }
            catch (ContractException)
            {
                return false;
            }
        }

        private static bool TryNum(string s, char prefix, out int v)
        {
            v = 0;
            // "L" with no digits is refused here, before the digit loop.
            if (s.Length < 2 || s[0] != prefix)
            {
                return false;
            }

            for (int i = 1; i < s.Length; i++)
            {
                if (s[i] < '0' || s[i] > '9')
                {
                    return false;
                }
            }

            if (s.Length > 2 && s[1] == '0')
            {
                return false; // "L04" is the same value and not the same key
            }

            // NumberStyles.None refuses signs and spaces; TryParse gives false on overflow, so
            // "L99999999999" is refused.
            return int.TryParse(s.Substring(1), NumberStyles.None, CultureInfo.InvariantCulture, out v);
        }

        // --- internals --------------------------------------------------------------

        private static bool Dotted(string s, string prefix, int segments)
        {
            if (string.IsNullOrEmpty(s) || s.Length > MaxIdChars)
            {
                return false;
            }

            // An empty segment, from "a..b" or a trailing dot, fails Segment below.
            string[] parts = s.Split('.');
            if (parts.Length != segments)
            {
                return false;
            }

            if (prefix != null)
            {
                if (parts[0] != prefix)
                {
                    return false;
                }
            }
            else if (parts[0].Length == 0)
            {
                return false;
            }
            else
            {
                // The kind segment may hold lowercase letters only, with no digits or '-'.
                foreach (char c in parts[0])
                {
                    if (c < 'a' || c > 'z')
                    {
                        return false;
                    }
                }
            }

            for (int i = 1; i < parts.Length; i++)
            {
                if (!Segment(parts[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A lowercase segment: letters, digits, '-' inside, no leading, trailing or doubled
        /// '-'.
        /// </summary>
        private static bool Segment(string s)
        {
            if (s.Length == 0 || s[0] == '-' || s[s.Length - 1] == '-')
            {
                return false;
            }

            char previous = '-';
            foreach (char c in s)
            {
                bool letter = c >= 'a' && c <= 'z';
                bool digit = c >= '0' && c <= '9';
                if (c == '-')
                {
                    // Refuses a doubled '-', as in "a--b".
                    if (previous == '-')
                    {
                        return false;
                    }
                }
                else if (!letter && !digit)
                {
                    return false;
                }

                previous = c;
            }

            return true;
        }
    }
}
