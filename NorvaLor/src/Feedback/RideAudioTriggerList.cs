namespace NorvaLor.Feedback
{
    /// <summary>
    /// The shots one model step triggers, in a fixed array so a step allocates nothing:
    /// RideAudioModel.Step fills items[Count++].
    /// </summary>
    public sealed class RideAudioTriggerList
    {
        public int Count;
        public readonly RideAudioTrigger[] items = new RideAudioTrigger[32];
    }
}
