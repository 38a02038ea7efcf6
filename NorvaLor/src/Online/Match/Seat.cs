/*
 * Tracks one seat in a match: whether it is occupied, the player card and ready flag, the latest
 * score preview, the last snapshot sequence, a keeper id and a lap board holding the best finished
 * run. Clear resets everything, while ClearBoard and ClearPreview reset only their own parts.
 */
namespace NorvaLor.Online.Match
{
    public sealed class Seat
    {
        public bool Present;
        public PlayerCard Card;
        public bool Ready;
        public bool HasPreview;
        public int PreviewScore;
        public int PreviewElapsedMs;
        public bool HaveSnap;
        public uint LastSnap;

        public int Laps;
        public bool HasBest;
        public bool BestClean;
        public int BestScore;
        public int BestElapsedMs;

        public void Clear()
        {
            Present = false;
            Card = null;
            Ready = false;
            this.KeeperId = "";
            ClearPreview();
            HaveSnap = false;
            LastSnap = 0;
            ClearBoard();
        }

        public void ClearBoard()
        {
            Laps = 0;
            HasBest = false;
            BestClean = false;
            BestScore = 0;
            BestElapsedMs = 0;
        }

        /// <summary>
        /// Lap numbers must rise strictly; a repeated or older lap returns false and changes
        /// nothing. A finished lap replaces the best on a higher score, or on an equal score with
        /// less time. With a best of 500 at 40,000 ms, 500 at 38,000 replaces it and 500 at 41,000
        /// does not. An unfinished lap advances Laps only.
        /// </summary>
        public bool TakeLap(int lapNo, bool finished, bool clean, int score, int elapsedMs)
        {
            if (lapNo <= Laps)
            {
                return false;
            }
            Laps = lapNo;
            if (finished && (!HasBest || score > BestScore || (score == BestScore && elapsedMs < BestElapsedMs)))
            {
                HasBest = true;
                BestClean = clean;
                BestScore = score;
                BestElapsedMs = elapsedMs;
            }
            return true;
        }

        /// <summary>
        /// A seat with no finished lap reports Finished false with zero score and time; NoResult is
        /// never set here.
        /// </summary>
        public ResultEntry BoardEntry(byte place)
        {
            return new ResultEntry
            {
                Place = place,
                Finished = HasBest,
                Clean = HasBest && BestClean,
                Score = HasBest ? BestScore : 0,
                ElapsedMs = HasBest ? BestElapsedMs : 0
            };
        }

        public void ClearPreview()
        {
            HasPreview = false;
            PreviewScore = 0;
            PreviewElapsedMs = 0;
        }

        public string KeeperId = "";
    }
}
