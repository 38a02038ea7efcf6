namespace NorvaLor.Feedback
{
    /// <summary>
    /// What the sound model asks of the engine for one frame: each layer's gain (linear, RMS)
    /// and the tone inputs the voices follow; recorded (1 = the recorded snow sounds) and
    /// master (1 = on, 0 = the pause fade).
    /// </summary>
    public struct RideAudioFrame
    {
        public float glideGain, carveGain, scrapeGain, ploughGain, windGain, clothGain, railGain, pressGain, streetGain;
        public float glideTopHz, glideGrainRate;
        public float carveHz, carveGrowl, carveGrowlHz, carvePan;
        public float scrapeTopHz, scrapeGrainRate;
        public float windWhistle, windWhistleHz;
        public float clothRateHz;
        public float railPitch;
        public float recorded;
        public float master;
    }
}
