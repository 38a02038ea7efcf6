using System.Collections.Generic;

namespace NorvaLor.Feedback
{
    /// <summary>An area's check in the feedback lab: it sees every scenario's frames at every rate, then adds its own gate rows.</summary>
    public interface IFeedbackLabProbe
    {
        /// <summary>The report's area name ("Spray", "Tracks").</summary>
        string Area { get; }

        void Scenario(string name, int fps, List<RideFeedbackInput> frames, string outDir);

        void Gates(List<FeedbackLab.Row> rows);
    }
}
