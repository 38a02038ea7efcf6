using UnityEngine;

namespace NorvaLor.Local
{
    /// <summary>Relays one independently finished trigger to the local session.</summary>
    public sealed class LocalFinishRelay : MonoBehaviour
    {
        private void OnTriggerEnter(Collider other)
        {
            var session = LocalSession.Current;
            // Only colliders on a rigidbody count; the rider is looked up on that body, not on the
            // collider.
            if (session == null || other.attachedRigidbody == null) return;
            session.Crossed(other.attachedRigidbody.GetComponent<RiderController>());
        }
    }
}
