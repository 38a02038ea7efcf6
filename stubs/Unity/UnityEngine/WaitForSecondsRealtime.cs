// Stand-in for UnityEngine.WaitForSecondsRealtime: a coroutine waits this many seconds of wall-clock time.
namespace UnityEngine
{
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double until = -1;
        public float waitTime { get; set; }

        public WaitForSecondsRealtime(float time) { waitTime = time; }

        public override bool keepWaiting
        {
            get
            {
                if (until < 0) until = Time.realtimeSinceStartupAsDouble + waitTime;
                bool wait = Time.realtimeSinceStartupAsDouble < until;
                if (!wait) until = -1;
                return wait;
            }
        }

        public override void Reset() { until = -1; }
    }
}
