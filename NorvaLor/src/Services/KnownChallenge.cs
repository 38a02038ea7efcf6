namespace NorvaLor.Services
{
    /// <summary>A challenge the service ranks: its course and the functional layout versions it runs on.</summary>
    public sealed class KnownChallenge
    {
        public readonly string CourseId;
        public readonly string ChallengeId;
        public readonly int[] LayoutVersions;

        public KnownChallenge(string courseId, string challengeId, int[] layoutVersions)
        {
            CourseId = courseId;
            ChallengeId = challengeId;
            LayoutVersions = layoutVersions;
        }
    }
}
