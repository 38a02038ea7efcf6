// Stand-in for UnityEngine.AudioListener: the ears. The stand-in device pulls OnAudioFilterRead(float[], int) from the scripts on an enabled listener's object at 48 kHz stereo as the game clock advances (in blocks of 1024 frames, at the end of each frame) and discards what they write.
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class AudioListener : Behaviour
    {
        internal static readonly List<AudioListener> listeners = new List<AudioListener>();
        static long s_Pulled;
        static bool s_Hooked;

        public static bool pause { get; set; }
        public static float volume { get; set; } = 1f;

        internal override void StandInAdded()
        {
            listeners.Add(this);
            if (s_Hooked) return;
            s_Hooked = true;
            StandIn.PlayerLoopRunner.EndOfFrame += Pull;
        }
        internal override void StandInDestroyed() => listeners.Remove(this);

        internal static double DspTime => (double)s_Pulled / AudioSettings.outputSampleRate;

        static void Pull()
        {
            const int Block = 1024;
            long owed = (long)(Time.unscaledTimeAsDouble * AudioSettings.outputSampleRate);
            var buffer = new float[Block * 2];
            while (owed - s_Pulled >= Block)
            {
                s_Pulled += Block;
                foreach (AudioListener l in listeners.ToArray())
                {
                    if (!l.isActiveAndEnabled) continue;
                    foreach (MonoBehaviour b in l.GetComponents<MonoBehaviour>())
                    {
                        if (!b.isActiveAndEnabled) continue;
                        MethodInfo m = b.GetType().GetMethod("OnAudioFilterRead", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(float[]), typeof(int) }, null);
                        if (m == null) continue;
                        System.Array.Clear(buffer, 0, buffer.Length);
                        try { m.Invoke(b, BindingFlags.DoNotWrapExceptions, null, new object[] { buffer, 2 }, null); }
                        catch (System.Exception e) { Debug.LogException(e, b); }
                    }
                }
            }
        }
    }
}
