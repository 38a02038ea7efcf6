using UnityEngine;
using UnityEngine.InputSystem;

namespace NorvaLor.Feedback
{
    /// <summary>
    /// Pink noise, the economy filter: three one-poles (white into
    /// 25 Hz, 120 Hz, 750 Hz corners) and a dash of white.
    /// </summary>
    public struct PinkNoise
    {
        /// <summary>
        /// The three filter states start at zero, so the first samples rise from silence. The
        /// struct is held by value, so copying it copies its state.
        /// </summary>
        float b0, b1, b2;

        public float Step(float white)
        {
            b0 = 0.99765f * b0 + white * 0.0990460f;
            b1 = 0.96300f * b1 + white * 0.2965164f;
            b2 = 0.57000f * b2 + white * 1.0526913f;
            return (b0 + b1 + b2 + white * 0.1848f) * 0.25f;
        }
    }

    /// <summary>
    /// The glide: the board's hiss on the snow. Pink noise, low passed at the
    /// band's top (two Butterworth stages, the corner moving with a slow
    /// block-rate drift) and high passed at glideLowHz the same way, with a
    /// crackle of grains (the crystals underneath) and a slow level flutter.
    /// </summary>
    public sealed class GlideVoice
    {
        AudioRng rng;
        PinkNoise pink;
        // Two biquads in series per side: -24 dB/oct below glideLowHz and
        // above the block's top.
        Svf hp1, hp2, lp1, lp2;
        Grain grain;
        NoiseNorm norm;
        Drift flutter;
        Drift tone;
        readonly RideAudioTuning t;
        float fs;
        float chance;
        float level;

        public GlideVoice(RideAudioTuning tuning, float sampleRate, float blockRate, uint seed)
        {
            t = tuning;
            fs = sampleRate;
            rng = new AudioRng(seed);

            grain.Init(1.5f, 4f, 10f, 0.4f, fs);
            norm.Init(0.4f, fs, 0.01f);
            flutter.Init(0.15f, 0.6f, blockRate, ref rng);
            tone.Init(0.3f, 1.2f, blockRate, ref rng);

            // 0.541 and 1.307 are the stage Qs of a fourth-order Butterworth, together a flat -24
            // dB/oct edge. They are set only here, so glideLowHz stays fixed for this voice's
            // life.
            hp1.Set(t.glideLowHz, 0.541f, fs);
            hp2.Set(t.glideLowHz, 1.307f, fs);
        }

        /// <summary>
        /// Once per control block: the band's top and the grain rate.
        /// </summary>
        public void Block(float topHz, float grainRate)
        {
            float a = topHz * (1f + t.glideToneDrift * tone.Step(ref rng));
            lp1.Set(a, 0.541f, fs);
            lp2.Set(a, 1.307f, fs);
            // Grains a second become a chance per sample: 220 at 48 kHz is about 0.0046.
            chance = grainRate / fs;

            level = 1f + t.glideFlutter * flutter.Step(ref rng);

            norm.Update();
            hp1.Flush();
            hp2.Flush();
            lp1.Flush();
            lp2.Flush();
            grain.Flush();
        }

        public float Tick()
        {
            float n = lp2.LowPass(lp1.LowPass(pink.Step(rng.Noise())));
            float a = hp2.HighPass(hp1.HighPass(n));
            float b = 0.7f + 0.55f * grain.Step(ref rng, chance);
            return norm.Step(a * b) * level;
        }
    }

    public sealed class CarveVoice
    {
        AudioRng rng;
        // The chatter's cycles and their wobble draw from their own stream, so
        // the carve's noise does not depend on how many cycles have passed.
        AudioRng cycles;
        Svf bp1, bp2;
        Grain grain;
        NoiseNorm norm;
        readonly RideAudioTuning t;
        float fs;
        float phase, depth, rate;
        // Amplitude chatter: its trough gets a level of its own at the cycle's
        // start, and its rate wanders, so the growl reads as irregular
        // scratching.
        float cycle = 1f;
        float wobble = 1f;

        public CarveVoice(RideAudioTuning tuning, float sampleRate, uint seed)
        {
            t = tuning;
            fs = sampleRate;
            rng = new AudioRng(seed);
            // This is the same XOR as in ClothVoice, so a carve and a cloth built on one seed draw
            // identical cycle values.
            cycles = new AudioRng(seed ^ 388821u);
            grain.Init(2f, 5f, 12f, 0.5f, fs);
            norm.Init(0.4f, fs, 0.01f);
        }

        /// <summary>
        /// The chatter's phase, 0..1.
        /// </summary>
        public float GrowlPhase
        {
            get { return phase; }
        }

        /// <summary>
        /// Once per control block. growl 0..1, growlHz in Hz.
        /// </summary>
        public void Block(float hz, float growl, float growlHz)
        {
            // Two band passes 6 % either side of hz widen the peak: 1880 and 2120 Hz for a 2000 Hz
            // centre.
            bp1.Set(hz * 0.94f, t.carveQ, fs);
            bp2.Set(hz * 1.06f, t.carveQ, fs);
            depth = Mathf.Clamp01(growl);
            rate = growlHz;

            norm.Update();
            bp1.Flush();
            bp2.Flush();
            grain.Flush();
        }

        /// <summary>
        /// One sample. The chatter's phase runs whether or not it is heard, so
        /// the growl picks up where it left off.
        /// </summary>
        public float Tick()
        {
            float n = bp2.BandPass(bp1.BandPass(rng.Noise()));
            // The grain rate here is a fixed 120 a second, not a tuning value.
            float g = 0.75f + 0.5f * grain.Step(ref rng, 120f / fs);

            // At 10 Hz and 48 kHz, one sample advances the phase by about 0.00021. The wobble
            // stretches or shortens each cycle by up to 8 %.
            phase += rate * wobble / fs;
            if (phase >= 1f)
            {
                phase -= 1f;

                // Each cycle gets its own depth and length, so the chatter is
                // not perfectly regular.
                cycle = cycles.Range(0.45f, 1f);
                wobble = cycles.Range(0.92f, 1.08f);
            }

            // At depth 0 the factor would be exactly 1, so the cosine is skipped.
            if (depth > 0f)
            {
                // commas is 0 at the cycle's ends and 1 at its middle. With depth 0.75 and cycle 1
                // the gain runs 0.25 to 1.75 and averages 1; with cycle 0.45 it peaks at 0.925.
                float commas = 0.5f - 0.5f * Mathf.Cos(2f * Mathf.PI * phase);
                g *= 1f - depth + depth * 2f * commas * cycle;
            }

            return norm.Step(n * g);
        }
    }

    public sealed class ScrapeVoice
    {
        AudioRng rng;
        // Two biquads in series for the scrape's top; the plough has a band of
        // its own.
        Svf hp, lp, lp2;
        Svf pBp, pLp, pHp;
        Grain grain;
        Grain clumps;
        NoiseNorm norm;
        NoiseNorm pNorm;
        Drift pWander;
        readonly RideAudioTuning t;
        float fs;
        float chance;

        public ScrapeVoice(RideAudioTuning tuning, float sampleRate, float blockRate, uint seed)
        {
            t = tuning;
            fs = sampleRate;
            rng = new AudioRng(seed);

            grain.Init(1f, 3f, 8f, 0.25f, fs);
            clumps.Init(8f, 20f, 45f, 3f, fs);
            norm.Init(0.4f, fs, 0.01f);
            pNorm.Init(0.4f, fs, 0.01f);
            pWander.Init(0.2f, 0.8f, blockRate, ref rng);

            hp.Set(t.scrapeLowHz, 0.707f, fs);
            // The plough's high pass sits at 0.8 × ploughLowHz, 240 Hz with the defaults, and is
            // set only here.
            pHp.Set(0.8f * t.ploughLowHz, 0.707f, fs);
        }

        /// <summary>
        /// Once per control block. topHz in Hz, grainRate in grains per second.
        /// Sets both bands, the scrape's and the plough's; the caller mixes
        /// TickScrape and TickPlough.
        /// </summary>
        public void Block(float topHz, float grainRate)
        {
            lp.Set(topHz, 0.541f, fs);
            lp2.Set(topHz, 1.307f, fs);
            chance = grainRate / fs;

            // The plough's centre: the geometric middle of its band, wandering
            // slowly.
            float center = Mathf.Sqrt(t.ploughLowHz * t.ploughHighHz) * (1f + 0.15f * pWander.Step(ref rng));
            pBp.Set(center, 0.9f, fs);
            pLp.Set(t.ploughHighHz, 0.707f, fs);

            norm.Update();
            pNorm.Update();
            hp.Flush();
            lp.Flush();
            lp2.Flush();
            pBp.Flush();
            pLp.Flush();
            pHp.Flush();
            grain.Flush();
            clumps.Flush();
        }

        /// <summary>
        /// One sample of the scrape's own band: the skid's fine grain.
        /// </summary>
        public float TickScrape()
        {
            float n = lp2.LowPass(lp.LowPass(hp.HighPass(rng.Noise())));
            float g = 0.25f + 1.1f * grain.Step(ref rng, chance);
            return norm.Step(n * g);
        }

        /// <summary>
        /// One sample of the ploughed body: a band pass in the plough band, low
        /// passed at ploughHighHz and high passed under ploughLowHz, with clumps.
        /// </summary>
        public float TickPlough()
        {
            float n = pHp.HighPass(pLp.LowPass(pBp.BandPass(rng.Noise())));
            // Clumps come at a fixed 45 a second.
            float g = 0.4f + 0.9f * clumps.Step(ref rng, 45f / fs);
            return pNorm.Step(n * g);
        }
    }

    /// <summary>
    /// The wind: a body band between windBodyLowHz and windBodyHighHz and a
    /// narrow whistle band pass, each side on its own noise, the two split by
    /// whistleShare. The gusts and the whistle's wander are slow drifts.
    /// </summary>
    public sealed class WindVoice
    {
        AudioRng rng;
        Svf hpL, lpL;
        Svf hpR, lpR;
        Svf wL, wR;
        NoiseNorm nbL, nbR;
        NoiseNorm nwL, nwR;
        Drift gust;
        Drift wander;
        readonly RideAudioTuning t;
        float fs;
        float gain;
        float aBody, aWhistle;

        public WindVoice(RideAudioTuning tuning, float sampleRate, float blockRate, uint seed)
        {
            t = tuning;
            fs = sampleRate;
            rng = new AudioRng(seed);

            nbL.Init(0.4f, fs, 0.01f);
            nbR.Init(0.4f, fs, 0.01f);
            nwL.Init(0.4f, fs, 0.01f);
            nwR.Init(0.4f, fs, 0.01f);

            // Max keeps a zero rate from dividing. The defaults give 1 and about 3.3.
            gust.Init(1f / Mathf.Max(0.05f, t.windGustHzMax), 1f / Mathf.Max(0.05f, t.windGustHzMin), blockRate, ref rng);
            wander.Init(0.4f, 1.5f, blockRate, ref rng);

            hpL.Set(t.windBodyLowHz, 0.707f, fs);
            hpR.Set(t.windBodyLowHz, 0.707f, fs);
            lpL.Set(t.windBodyHighHz, 0.707f, fs);
            lpR.Set(t.windBodyHighHz, 0.707f, fs);
        }

        /// <summary>
        /// Once per control block. whistleShare 0..1 (0 standing, 1 fully
        /// tucked-fast), whistleHz in Hz.
        /// </summary>
        public void Block(float whistleShare, float whistleHz)
        {
            float swell = gust.Step(ref rng);
            gain = AudioMath.DbToGain(t.windGustDb * swell);

            float hz = whistleHz * (1f + 0.12f * wander.Step(ref rng));
            // A 2000 Hz whistle sits at 1940 Hz on the left and 2060 Hz on the right.
            wL.Set(hz * 0.97f, t.windWhistleQ, fs);
            wR.Set(hz * 1.03f, t.windWhistleQ, fs);

            float s = Mathf.Clamp01(whistleShare);
            // The square roots keep body² + whistle² at 1 before the swell term, so the share
            // changes the colour, not the loudness. The whistle also rises with the gust.
            aWhistle = Mathf.Sqrt(s) * (0.8f + 0.2f * (swell + 1f));
            aBody = Mathf.Sqrt(1f - s);

            nbL.Update();
            nbR.Update();
            nwL.Update();
            nwR.Update();
            hpL.Flush();
            lpL.Flush();
            hpR.Flush();
            lpR.Flush();
            wL.Flush();
            wR.Flush();
        }

        public void Tick(out float l, out float r)
        {
            // Each sample takes four noise draws in a fixed order. Reordering them changes every
            // channel's output for a given seed.
            float bl = nbL.Step(lpL.LowPass(hpL.HighPass(rng.Noise())));
            float br = nbR.Step(lpR.LowPass(hpR.HighPass(rng.Noise())));
            float wl = nwL.Step(wL.BandPass(rng.Noise()));
            float wr = nwR.Step(wR.BandPass(rng.Noise()));

            l = (aBody * bl + aWhistle * wl) * gain;
            r = (aBody * br + aWhistle * wr) * gain;
        }
    }

    /// <summary>
    /// The anorak's flapping: noise band passed at clothHz, pulsed at the
    /// flap rate.
    /// </summary>
    public sealed class ClothVoice
    {
        AudioRng rng;
        AudioRng cycles;
        Svf bp;
        NoiseNorm norm;
        /// <summary>
        /// This class keeps no tuning reference: clothHz is read once, in the constructor.
        /// </summary>
        float fs;
        float phase;
        float rate;
        // Each flap gets its own depth and length, so the flapping is not one
        // steady tremolo.
        float cycle = 1f;
        float jitter = 1f;

        public ClothVoice(RideAudioTuning tuning, float sampleRate, uint seed)
        {
            fs = sampleRate;
            rng = new AudioRng(seed);
            cycles = new AudioRng(seed ^ 388821u);
            norm.Init(0.4f, fs, 0.01f);
            bp.Set(tuning.clothHz, 0.8f, fs);
        }

        public void Block(float rateHz)
        {
            rate = rateHz;
            norm.Update();
            bp.Flush();
        }

        public float Tick()
        {
            phase += rate * jitter / fs;
            if (phase >= 1f)
            {
                phase -= 1f;

                // A new depth and length for the next flap.
                cycle = cycles.Range(0.3f, 1f);
                jitter = cycles.Range(0.85f, 1.15f);
            }

            // The envelope is sin⁴(π·phase): 0 at each flap's edges and 1 at its middle. The 0.12
            // floor keeps the cloth from dropping out; a flap with cycle 0.3 peaks at 0.42.
            float h = Mathf.Sin(Mathf.PI * phase);
            h *= h;
            float gain = 0.12f + cycle * h * h;

            return norm.Step(bp.BandPass(rng.Noise()) * gain);
        }
    }
}
