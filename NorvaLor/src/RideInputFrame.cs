using UnityEngine;

namespace NorvaLor
{
    /// <summary>
    /// The ride input for one physics step (RiderInput.ConsumeFrame): analog steer, brake and trick
    /// stick, the held buttons, and press latches reported once.
    /// </summary>
    public struct RideInputFrame
    {
        public float steer;
        public float brake;
        public bool popHeld;
        public bool popPressed;
        public bool popReleased;
        public bool grabHeld;
        public bool railHeld;
        public bool butterHeld;
        public bool pushPressed;
        public Vector2 trick;
    }
}
