using System;
using System.IO;

namespace NorvaLor.Tapes
{
    /// <summary>
    /// One run on the shelf.
    /// </summary>
    public sealed class ShelfEntry
    {
        public string Name;
        public string TapePath;
        public string FilmDir;
        public FilmState State;
        public int Cut;
        public bool Watched;
        public DateTime Made;
        public int Score;

        /// <summary>In the run's own seconds (the tape's tick, not the film's length).</summary>
        public float RunSeconds;
        /// <summary>
        /// The film's length, which can differ from RunSeconds.
        /// </summary>
        public float FilmSeconds;
        /// <summary>
        /// FilmDir must be set before this is read.
        /// </summary>
        public string FilmPath => Path.Combine(FilmDir, "FILM.mp4");
        public bool Ready => State == FilmState.Ready;

        /// <summary>
        /// Empty rather than null unless they are assigned.
        /// </summary>
        public string Best = "";
        public string Failure = "";
    }
}
