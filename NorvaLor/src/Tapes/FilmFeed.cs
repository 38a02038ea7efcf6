using NorvaLor.Feedback;

namespace NorvaLor.Tapes
{
    // Hands the renderer the values the board screen shows, sample for sample. That is what a
    // running film replays once per frame.
    public sealed class FilmFeed : IRideFeedbackSource
    {
        RideFeedbackInput current;

        public RideFeedbackInput Current => current;

        /// <summary>
        /// Current keeps the last value set; before any Set it holds the default.
        /// </summary>
        public void Set(in RideFeedbackInput f) => current = f;
    }
}
