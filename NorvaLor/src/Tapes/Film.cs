/*
 * Declares a film encoder interface that takes RGB24 bottom-up frames and interleaved 16-bit PCM
 * audio, along with enums for failure reasons and film state.
 */
using UnityEngine;

namespace NorvaLor.Tapes
{
    public interface IFilmEncoder
    {
        string Name { get; }
        void Begin(string path, FilmFormat format);
        void Frame(byte[] rgb24BottomUp);
        void Audio(short[] pcm16Interleaved, int frames);
        void Finish();
        void Abort();
    }

    public enum FilmFailure
    {
        /// <summary>
        /// Zero means no failure, so a default value reads as None.
        /// </summary>
        None = 0,
        DoesNotHold = 1, Unreadable = 2, Other = 3,
        Render = 4, Encode = 5, Write = 6, Validate = 7, FramesOnly = 8
    }

    public enum FilmState { Waiting, Cutting, Ready, Failed, NoCutter }
}
