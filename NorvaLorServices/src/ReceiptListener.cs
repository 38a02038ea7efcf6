using NorvaLor.Contracts;
using NorvaLor.Online;
using NorvaLor.Tapes;
using UnityEngine;

namespace NorvaLor.Services
{
    /// <summary>
    /// Listens to a RunManager and, when a run finishes, makes its receipt from what the run
    /// says (ReceiptHook.Assembler gives the course and challenge) and hands it to ReceiptHook.
    /// </summary>
    public static class ReceiptListener
    {
        public static void Attach(RunManager runs)
        {
            // The best combo is the most one bank paid this run.
            int best = 0;
            runs.Restarted += delegate { best = 0; };
            runs.tracker.Scorer.PointsBanked += delegate(int points) { if (points > best) best = points; };
            runs.Finished += delegate { ReceiptHook.Record(Of(runs, best)); };
        }

        public static RunReceipt Of(RunManager runs, int bestCombo)
        {
            RunReceipt a = ReceiptHook.Assembler;
            return new RunReceipt
            {
                RunId = runs.RunKey,
                CourseId = a.CourseId,
                ChallengeId = a.ChallengeId,
                FunctionalLayoutVersion = a.FunctionalLayoutVersion,
                FunctionalLayoutHash = HexFormat.Hex16(OnlineCompat.CourseHash()),
                RulesVersion = a.RulesVersion,
                RulesHash = HexFormat.Hex16(OnlineCompat.RulesHash(runs)),
                BuildId = OnlineCompat.BuildId(),
                ElapsedMs = Mathf.RoundToInt(runs.RunTime * 1000f),
                Clock = a.Clock,
                BankedScore = runs.FinalScore,
                BestCombo = bestCombo,
                // A local round's run has no finish line.
                Finished = !runs.LocalRound,
                Bailed = runs.BailedThisRun,
                Flags = new ReceiptFlags
                {
                    Editor = Application.isEditor,
                    Batch = Application.isBatchMode,
                    Autopilot = Autopilot.Active,
                    Replay = TapePlayer.Active,
                },
            };
        }
    }
}
