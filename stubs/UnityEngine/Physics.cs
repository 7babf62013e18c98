// Stand-in for Unity's Rigidbody, colliders and Physics (UnityEngine): a body moves by its velocity over flat ground; no collisions.
using System;

namespace UnityEngine
{
    public enum ForceMode
    {
        Force = 0,
        Impulse = 1,
        VelocityChange = 2,
        Acceleration = 5
    }

    public enum RigidbodyInterpolation
    {
        None = 0,
        Interpolate = 1,
        Extrapolate = 2
    }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezePositionX = 2,
        FreezePositionY = 4,
        FreezePositionZ = 8,
        FreezeRotationX = 16,
        FreezeRotationY = 32,
        FreezeRotationZ = 64,
        FreezePosition = 14,
        FreezeRotation = 112,
        FreezeAll = 126
    }

    public partial class Rigidbody : Component
    {
        private Vector3 m_Pending;
        private Vector3? m_MoveTo;

        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        /// <summary>
        /// Step never reads interpolation, so it has no effect in this stub. In Unity it smooths
        /// the transform between physics steps.
        /// </summary>
        public RigidbodyInterpolation interpolation { get; set; }
        public RigidbodyConstraints constraints { get; set; }

        public Vector3 position
        {
            get => transform.position;
            // This stub writes the transform at once. Unity moves the body and updates the
            // transform only after the next physics step.
            set => transform.position = value;
        }

        public Quaternion rotation
        {
            get => transform.rotation;
            set => transform.rotation = value;
        }

        public void MovePosition(Vector3 position) => m_MoveTo = position;

        // Forces add up and act at the next physics step, as in Unity.
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            m_Pending += mode == ForceMode.Force ? force / mass * Time.fixedDeltaTime
                : mode == ForceMode.Acceleration ? force * Time.fixedDeltaTime
                : mode == ForceMode.Impulse ? force / mass : force;
        }

        // One physics step: forces, gravity above the ground, constraints, then the move; the
        // ground (Physics.GroundHeight) stops a body from sinking.
        internal void Step(float dt)
        {
            Transform t = transform;
            if (m_MoveTo.HasValue) t.position = m_MoveTo.Value;
            m_MoveTo = null;
            Vector3 v = linearVelocity + m_Pending, w = angularVelocity;
            m_Pending = Vector3.zero;
            if (isKinematic) return;
            Vector3 pos = t.position;
            float ground = Physics.GroundHeight(pos);
            if (useGravity && pos.y > ground) v += Physics.gravity * dt;
            for (int i = 0; i < 3; i++)
            {
                if (((int)constraints & (2 << i)) != 0) v[i] = 0f;
                if (((int)constraints & (16 << i)) != 0) w[i] = 0f;
            }
            pos += v * dt;
            if (pos.y < ground)
            {
                pos.y = ground;
                if (v.y < 0f) v.y = 0f;
            }
            t.position = pos;
            if (w.sqrMagnitude > 0f) t.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w) * t.rotation;
            linearVelocity = v;
            angularVelocity = w;
        }
    }

    public partial class Collider : Component
    {
        /// <summary>
        /// enabled is only stored, and bounds ignores it. Unity's Collider.bounds is an empty box
        /// for a disabled collider.
        /// </summary>
        public bool enabled { get; set; } = true;

        // World-space box around the collider's shape.
        public Bounds bounds => Renderer.ToWorld(LocalBox(), transform.localToWorldMatrix);

        internal virtual Bounds LocalBox() => default(Bounds);
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override Bounds LocalBox() => new Bounds(center, size);
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal override Bounds LocalBox() => new Bounds(center, Vector3.one * (2f * radius));
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        internal override Bounds LocalBox()
        {
            Vector3 size = Vector3.one * (2f * radius);
            size[direction] = Math.Max(height, 2f * radius);
            return new Bounds(center, size);
        }
    }

    public static partial class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        /// <summary>Stand-in only: the shape of the ground, flat at y = 0 while null; EngineLoop.Reset flattens it.</summary>
        public static Func<Vector3, float> Ground;

        /// <summary>Stand-in only: the height of the ground under a point.</summary>
        public static float GroundHeight(Vector3 point) => Ground != null ? Ground(point) : 0f;
    }
}
