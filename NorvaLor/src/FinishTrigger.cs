using UnityEngine;

namespace NorvaLor
{
    // Place a trigger collider at the end of the main line. Entering it with the rider's
    // Rigidbody reports the finish to the run manager.
    public class FinishTrigger : MonoBehaviour
    {
        void OnTriggerEnter(Collider other)
        {
            // attachedRigidbody reaches the rider's body from any child collider; colliders
            // without a RiderController are ignored.
            var rb = other.attachedRigidbody;
            if (rb == null || rb.GetComponent<RiderController>() == null) return;
            RunManager.Instance?.NotifyFinish();
        }
    }
}
