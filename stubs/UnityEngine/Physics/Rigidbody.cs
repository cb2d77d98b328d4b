// Stand-in for the Unity engine (UnityEngine.Rigidbody, ForceMode): integrates forces, torques, gravity and velocities in each fixed step; no contact solving.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    public class Rigidbody : Component
    {
        // Motion is runtime state: an instantiated copy starts at rest, as in Unity.
        [NonSerialized] Vector3 m_Velocity, m_AngularVelocity, m_DeltaV, m_DeltaW;
        [NonSerialized] Vector3? m_MovePosition;
        [NonSerialized] Quaternion? m_MoveRotation;
        [NonSerialized] float m_StillTime;   // how long it has been almost at rest; it sleeps after 0.4 s

        const float AngularDrag = 0.05f, MaxAngularVelocity = 7f, SleepEnergy = 0.005f, SleepDelay = 0.4f;

        public Rigidbody() { Physics.Hook(); }

        public float mass { get; set; } = 1f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public Vector3 centerOfMass { get; set; }
        // Per-axis inertia in the body's own axes; unit unless the caller sets it.
        public Vector3 inertiaTensor { get; set; } = Vector3.one;

        public Vector3 velocity { get { return m_Velocity; } set { m_Velocity = value; m_StillTime = 0f; } }
        public Vector3 angularVelocity { get { return m_AngularVelocity; } set { m_AngularVelocity = value; m_StillTime = 0f; } }

        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }

        // The centre of the attached colliders' bounds, in local space (zero without colliders).
        public void ResetCenterOfMass()
        {
            Collider[] cols = GetComponentsInChildren<Collider>().Where(c => c.attachedRigidbody == this).ToArray();
            if (cols.Length == 0) { centerOfMass = Vector3.zero; return; }
            Bounds b = cols[0].bounds;
            foreach (Collider c in cols) b.Encapsulate(c.bounds);
            centerOfMass = transform.InverseTransformPoint(b.center);
        }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            m_DeltaV += Change(force, mode, mass);
            m_StillTime = 0f;
        }

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            // Per axis in the body's frame: angular acceleration = torque / inertia.
            Quaternion rot = rotation;
            Vector3 local = Quaternion.Inverse(rot) * torque, inertia = inertiaTensor;
            Vector3 change = Vector3.zero;
            for (int i = 0; i < 3; i++) change[i] = inertia[i] > 0f ? Change(new Vector3(local[i], 0, 0), mode, inertia[i]).x : 0f;
            m_DeltaW += rot * change;
            m_StillTime = 0f;
        }
        public void AddRelativeTorque(Vector3 torque, ForceMode mode = ForceMode.Force) { AddTorque(transform.TransformDirection(torque), mode); }

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - transform.TransformPoint(centerOfMass), force), mode);
        }

        // Applied in the next fixed step.
        public void MovePosition(Vector3 position) { m_MovePosition = position; }
        public void MoveRotation(Quaternion rot) { m_MoveRotation = rot; }

        // As PhysX does: a body whose motion stays below the sleep threshold for a while sleeps until pushed.
        public bool IsSleeping() { return m_StillTime >= SleepDelay; }

        static Vector3 Change(Vector3 v, ForceMode mode, float inertia)
        {
            switch (mode)
            {
                case ForceMode.Force: return v / inertia * Time.fixedDeltaTime;
                case ForceMode.Acceleration: return v * Time.fixedDeltaTime;
                case ForceMode.Impulse: return v / inertia;
                default: return v;
            }
        }

        internal void Step(float dt)
        {
            if (m_MovePosition.HasValue) { transform.position = m_MovePosition.Value; m_MovePosition = null; }
            if (m_MoveRotation.HasValue) { transform.rotation = m_MoveRotation.Value; m_MoveRotation = null; }
            if (isKinematic || IsSleeping()) { m_DeltaV = m_DeltaW = Vector3.zero; return; }

            m_Velocity += m_DeltaV;
            m_AngularVelocity += m_DeltaW;
            m_DeltaV = m_DeltaW = Vector3.zero;
            if (useGravity) m_Velocity += Physics.gravity * dt;
            m_AngularVelocity *= 1f / (1f + AngularDrag * dt);
            if (m_AngularVelocity.magnitude > MaxAngularVelocity) m_AngularVelocity = m_AngularVelocity.normalized * MaxAngularVelocity;
            bool still = 0.5f * (m_Velocity.sqrMagnitude + m_AngularVelocity.sqrMagnitude) < SleepEnergy;
            m_StillTime = still ? m_StillTime + dt : 0f;
            if (IsSleeping()) { m_Velocity = m_AngularVelocity = Vector3.zero; return; }

            transform.position += m_Velocity * dt;
            float speed = m_AngularVelocity.magnitude;
            if (speed > 0f)
                transform.rotation = Quaternion.AngleAxis(speed * dt * Mathf.Rad2Deg, m_AngularVelocity / speed) * transform.rotation;
        }
    }
}
