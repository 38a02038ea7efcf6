// Stand-in for UnityEngine.AudioSettings: the stand-in audio device: 48 kHz stereo, 1024-frame buffers; dspTime counts what the device has pulled.
namespace UnityEngine
{
    /// <summary>
    /// driverCapabilities is fixed at Stereo and GetDSPBufferSize always reports 4 buffers, where
    /// Unity reports the output device's values.
    /// </summary>
    public static class AudioSettings
    {
        public delegate void AudioConfigurationChangeHandler(bool deviceWasChanged);
        public static event AudioConfigurationChangeHandler OnAudioConfigurationChanged;

        static AudioConfiguration s_Config = new AudioConfiguration { speakerMode = AudioSpeakerMode.Stereo, dspBufferSize = 1024, sampleRate = 48000, numRealVoices = 32, numVirtualVoices = 512 };

        public static int outputSampleRate => s_Config.sampleRate;
        public static double dspTime => AudioListener.DspTime;
        public static AudioSpeakerMode speakerMode => s_Config.speakerMode;
        public static AudioSpeakerMode driverCapabilities => AudioSpeakerMode.Stereo;
        public static AudioConfiguration GetConfiguration() => s_Config;
        public static bool Reset(AudioConfiguration config)
        {
            s_Config = config;
            if (s_Config.sampleRate <= 0) s_Config.sampleRate = 48000;
            OnAudioConfigurationChanged?.Invoke(false);
            return true;
        }
        public static void GetDSPBufferSize(out int bufferLength, out int numBuffers) { bufferLength = s_Config.dspBufferSize; numBuffers = 4; }
    }
}
