using System;

namespace NorvaLor.Feedback
{
    /// <summary>
    /// The music's one rule: from where the game is (Inputs) to a target level per voice, each
    /// voice's heard level gliding toward its target, the ride beat's dip on a landing, the
    /// pause's dip over everything, and how far the ride sound is ducked under the music. Levels
    /// are dB, -80 = off. Starts counts each time a voice must begin again from its top.
    /// </summary>
    public sealed class MusicMix
    {
        public const float Off = -80f;
        /// <summary>dB a second a voice rises and falls.</summary>
        public const float RiseDbPerSecond = 40f, FallDbPerSecond = 60f;
        /// <summary>The ride beat's dip on a landing and how fast it comes back.</summary>
        public const float LandingDip = -4f, LandingBackDbPerSecond = 8f;
        /// <summary>Everything under a pause.</summary>
        public const float PauseDip = -12f;
        /// <summary>The ride sound under the results, and under a menu, the station or a film.</summary>
        public const float ResultsDuck = -12f, MenuDuck = -80f;

        public struct Inputs
        {
            public bool menu, station, riding, paused, results, film;
            /// <summary>Metres from the station's booth; NaN when not at the station.</summary>
            public float boothDistance;
        }

        const int Voices = 5;
        public MusicState State { get; private set; } = MusicState.Quiet;
        public readonly float[] Target = new float[Voices];
        public readonly float[] Position = new float[Voices];
        public readonly int[] Starts = new int[Voices];
        readonly float[] level = new float[Voices];
        public float LandingDb { get; private set; }
        public float PauseDb { get; private set; }
        public float RideSoundDuckDb { get; private set; }
        public float RideSoundDuckNow { get; private set; }
        public bool MusicOn = true;
        /// <summary>The station has a piece of its own; else it plays the ride beat.</summary>
        public bool StationOwn { get; private set; }
        bool fallen, stingDue;
        string said;

        public MusicMix()
        {
            for (int v = 0; v < Voices; v++) level[v] = Target[v] = Off;
        }

        public float Heard(MusicVoice v)
        {
            float db = level[(int)v] + PauseDb + (v == MusicVoice.Ride ? LandingDb : 0f);
            return level[(int)v] <= Off ? Off : Math.Max(Off, db);
        }

        public void SetStationPiece(bool own) { StationOwn = own; }

        /// <summary>A run (re)starts: the ride beat from its top (a silent beat begins there at its next Step).</summary>
        public void RunStarted() { fallen = false; if (level[(int)MusicVoice.Ride] > Off) Starts[(int)MusicVoice.Ride]++; Position[(int)MusicVoice.Ride] = 0f; }

        /// <summary>The run's end: the sting, once.</summary>
        public void Finished() { stingDue = true; }

        public void Landed() { LandingDb = LandingDip; }

        /// <summary>A fall: the ride beat goes until the next run.</summary>
        public void Bailed() { fallen = true; }

        /// <summary>The line for the log when the state changed this step, once; else null.</summary>
        public string TakeSaid() { string s = said; said = null; return s; }

        public void Step(float dt, Inputs f)
        {
            dt = Math.Max(0f, dt);
            var was = State;
            State = f.film ? MusicState.Film : f.station ? MusicState.Station : f.menu ? MusicState.Menu
                  : f.results ? MusicState.Results : f.paused ? MusicState.Paused : f.riding ? MusicState.Riding : MusicState.Quiet;
            if (State != was) said = was + " -> " + State;

            for (int v = 0; v < Voices; v++) Target[v] = Off;
            switch (State)
            {
                case MusicState.Menu: Target[(int)MusicVoice.Shop] = 0f; break;
                case MusicState.Station:
                    // Quieter with the distance from the booth: 6 dB a doubling past 2 m, down to -30 dB.
                    float d = float.IsNaN(f.boothDistance) ? 0f : Math.Max(0f, f.boothDistance);
                    float near = -Math.Min(30f, 6f * (float)Math.Log(Math.Max(1f, d / 2f), 2.0));
                    Target[(int)(StationOwn ? MusicVoice.Station : MusicVoice.Ride)] = near;
                    break;
                case MusicState.Riding:
                case MusicState.Paused:
                    if (!fallen) Target[(int)MusicVoice.Ride] = 0f;
                    break;
                case MusicState.Film: Target[(int)MusicVoice.Film] = 0f; break;
            }
            if (stingDue) { stingDue = false; Starts[(int)MusicVoice.Sting]++; Position[(int)MusicVoice.Sting] = 0f; level[(int)MusicVoice.Sting] = 0f; }
            if (State == MusicState.Results) Target[(int)MusicVoice.Sting] = 0f;
            if (!MusicOn)
                for (int v = 0; v < Voices; v++) if (v != (int)MusicVoice.Film) Target[v] = Off;

            for (int v = 0; v < Voices; v++)
            {
                // A silent voice that is asked for again begins at its top.
                if (level[v] <= Off && Target[v] > Off && v != (int)MusicVoice.Sting) { Starts[v]++; Position[v] = 0f; }
                level[v] = level[v] < Target[v] ? Math.Min(Target[v], level[v] + RiseDbPerSecond * dt) : Math.Max(Target[v], level[v] - FallDbPerSecond * dt);
                if (level[v] > Off) Position[v] += dt;
            }
            LandingDb = Math.Min(0f, LandingDb + LandingBackDbPerSecond * dt);
            float pauseAim = State == MusicState.Paused ? PauseDip : 0f;
            PauseDb = PauseDb < pauseAim ? Math.Min(pauseAim, PauseDb + RiseDbPerSecond * dt) : Math.Max(pauseAim, PauseDb - FallDbPerSecond * dt);

            RideSoundDuckDb = State == MusicState.Results ? ResultsDuck
                            : State == MusicState.Menu || State == MusicState.Station || State == MusicState.Film ? MenuDuck : 0f;
            RideSoundDuckNow = RideSoundDuckNow < RideSoundDuckDb ? Math.Min(RideSoundDuckDb, RideSoundDuckNow + RiseDbPerSecond * dt)
                             : Math.Max(RideSoundDuckDb, RideSoundDuckNow - FallDbPerSecond * dt);
        }

        /// <summary>The station's lamps and crowd keep the music's beat only at the station, in a live session with the sound on, while the piece is heard, playing and has a beat grid.</summary>
        public static bool BoothFollowsMusic(MusicState state, bool sounds, bool soundOn, float heardDb, bool playing, bool hasGrid)
        {
            return state == MusicState.Station && sounds && soundOn && heardDb > Off + 0.01f && playing && hasGrid;
        }
    }
}
