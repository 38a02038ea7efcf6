// Stand-in for UnityEngine.Rigidbody: a body the physics stand-in moves at each fixed step: gravity, forces
// (the four ForceModes), damping, constraints, integration of velocity and angular velocity, and the contact
// response against the scene's colliders (Physics.Step). Kinematic bodies move only by MovePosition/MoveRotation.
using System;

namespace UnityEngine
{
    public class Rigidbody : Component
    {
        internal Vector3 m_Force, m_Torque;
        internal Vector3? m_MovePosition;
        internal Quaternion? m_MoveRotation;
        bool m_Sleeping;

        public Vector3 linearVelocity { get; set; }
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
        public RigidbodyConstraints constraints { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public float maxAngularVelocity { get; set; } = 50f;
        public float maxDepenetrationVelocity { get; set; } = 1e32f;
        public float sleepThreshold { get; set; } = 0.005f;
        public int solverIterations { get; set; } = 6;
        public int solverVelocityIterations { get; set; } = 1;
        /// <summary>
        /// Stays at zero unless set; Unity works the centre of mass out from the attached
        /// colliders.
        /// </summary>
        public Vector3 centerOfMass { get; set; }
        /// <summary>
        /// Stays at one on each axis unless set, with no regard to the colliders or mass, whereas
        /// Unity computes the tensor from the colliders.
        /// </summary>
        public Vector3 inertiaTensor { get; set; } = Vector3.one;
        public Quaternion inertiaTensorRotation { get; set; } = Quaternion.identity;
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        internal override void StandInAdded() => Physics.bodies.Add(this);
        internal override void StandInDestroyed() => Physics.bodies.Remove(this);

        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            m_Sleeping = false;
            switch (mode)
            {
                case ForceMode.Force: m_Force += force; break;
                case ForceMode.Acceleration: m_Force += force * mass; break;
                case ForceMode.Impulse: linearVelocity += force / mass; break;
                case ForceMode.VelocityChange: linearVelocity += force; break;
            }
        }
        public void AddTorque(Vector3 torque) => AddTorque(torque, ForceMode.Force);
        public void AddTorque(Vector3 torque, ForceMode mode)
        {
            // Unlike AddForce, this does not clear m_Sleeping, so on a sleeping body Integrate
            // drops the torque at the next step; Unity wakes the body.
            if (isKinematic) return;
            switch (mode)
            {
                case ForceMode.Force: m_Torque += torque; break;
                case ForceMode.Acceleration: m_Torque += torque * mass; break;
                // Divides an angular impulse by mass, where Unity scales it by the inverse inertia
                // tensor.
                case ForceMode.Impulse: angularVelocity += torque / mass; break;
                case ForceMode.VelocityChange: angularVelocity += torque; break;
            }
        }

        public void MovePosition(Vector3 position) => m_MovePosition = position;
        public void MoveRotation(Quaternion rot) => m_MoveRotation = rot;
        public void Sleep() { m_Sleeping = true; linearVelocity = Vector3.zero; angularVelocity = Vector3.zero; }
        public bool IsSleeping() => m_Sleeping;

        // One step of dt: forces and gravity into velocity, damping, constraints, then the pose moves.
        internal void Integrate(float dt)
        {
            Transform t = transform;
            if (isKinematic)
            {
                if (m_MovePosition.HasValue) t.position = m_MovePosition.Value;
                if (m_MoveRotation.HasValue) t.rotation = m_MoveRotation.Value;
                m_MovePosition = null; m_MoveRotation = null;
                return;
            }
            if (m_MovePosition.HasValue) { t.position = m_MovePosition.Value; m_MovePosition = null; }
            if (m_MoveRotation.HasValue) { t.rotation = m_MoveRotation.Value; m_MoveRotation = null; }
            if (m_Sleeping) { m_Force = m_Torque = Vector3.zero; return; }
            Vector3 v = linearVelocity + m_Force / mass * dt;
            if (useGravity) v += Physics.gravity * dt;
            v *= Math.Max(0f, 1f - linearDamping * dt);
            Vector3 w = angularVelocity + new Vector3(m_Torque.x / Math.Max(1e-6f, inertiaTensor.x), m_Torque.y / Math.Max(1e-6f, inertiaTensor.y), m_Torque.z / Math.Max(1e-6f, inertiaTensor.z)) * dt;
            w *= Math.Max(0f, 1f - angularDamping * dt);
            if (w.magnitude > maxAngularVelocity) w = w.normalized * maxAngularVelocity;
            m_Force = m_Torque = Vector3.zero;
            RigidbodyConstraints c = constraints;
            if ((c & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0f;
            if ((c & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0f;
            if ((c & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0f;
            if ((c & RigidbodyConstraints.FreezeRotationX) != 0) w.x = 0f;
            if ((c & RigidbodyConstraints.FreezeRotationY) != 0) w.y = 0f;
            if ((c & RigidbodyConstraints.FreezeRotationZ) != 0) w.z = 0f;
            linearVelocity = v;
            angularVelocity = w;
            t.position += v * dt;
            float angle = w.magnitude * dt;
            if (angle > 1e-9f) t.rotation = Quaternion.AngleAxis(angle * Mathf.Rad2Deg, w.normalized) * t.rotation;
        }
    }
}
