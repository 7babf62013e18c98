// Stand-in for Unity's Transform (UnityEngine): the hierarchy and local/world position, rotation and scale.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space
    {
        World = 0,
        Self = 1
    }

    public partial class Transform : Component, IEnumerable
    {
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();
        private Vector3 m_LocalPosition;
        private Quaternion m_LocalRotation = Quaternion.identity;
        private Vector3 m_LocalScale = Vector3.one;

        internal Transform() { }

        public Transform parent
        {
            get => m_Parent;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while ((object)t.m_Parent != null) t = t.m_Parent;
                return t;
            }
        }

        public int childCount => m_Children.Count;
        /// <summary>
        /// An index out of range throws the list's ArgumentOutOfRangeException in this stub, while
        /// Unity throws a UnityException.
        /// </summary>
        public Transform GetChild(int index) => m_Children[index];

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if ((object)parent == m_Parent) return;
            for (Transform t = parent; (object)t != null; t = t.m_Parent)
            {
                if ((object)t == this)
                {
                    Debug.LogError("Can't parent a transform to itself or to one of its children.");
                    return;
                }
            }
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            if ((object)m_Parent != null) m_Parent.m_Children.Remove(this);
            m_Parent = parent;
            if ((object)parent != null) parent.m_Children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                m_LocalScale = (object)parent == null ? scale : Divide(scale, parent.lossyScale);
            }
            EngineLoop.RefreshActive(m_GameObject);
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; (object)t != null; t = t.m_Parent)
            {
                if ((object)t == parent) return true;
            }
            return false;
        }

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (Transform c in t.m_Children)
                {
                    if (c.name == part)
                    {
                        next = c;
                        break;
                    }
                }
                if ((object)next == null) return null;
                t = next;
            }
            return t;
        }

        public IEnumerator GetEnumerator()
        {
            for (int i = 0; i < m_Children.Count; i++) yield return m_Children[i];
        }

        public Vector3 localPosition
        {
            get => m_LocalPosition;
            set => m_LocalPosition = value;
        }

        public Quaternion localRotation
        {
            get => m_LocalRotation;
            set => m_LocalRotation = value.normalized;
        }

        public Vector3 localScale
        {
            get => m_LocalScale;
            set => m_LocalScale = value;
        }

        public Vector3 localEulerAngles
        {
            get => m_LocalRotation.eulerAngles;
            set => m_LocalRotation = Quaternion.Euler(value);
        }

        public Vector3 position
        {
            get => (object)m_Parent == null ? m_LocalPosition : m_Parent.TransformPoint(m_LocalPosition);
            set => m_LocalPosition = (object)m_Parent == null ? value : m_Parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => (object)m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
            set => m_LocalRotation = ((object)m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value).normalized;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 lossyScale => (object)m_Parent == null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale);

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        public Vector3 right
        {
            get => rotation * Vector3.right;
            set => rotation = Quaternion.FromToRotation(Vector3.right, value);
        }

        public Vector3 up
        {
            get => rotation * Vector3.up;
            set => rotation = Quaternion.FromToRotation(Vector3.up, value);
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
                return (object)m_Parent == null ? local : m_Parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 p = m_LocalPosition + m_LocalRotation * Vector3.Scale(m_LocalScale, position);
            return (object)m_Parent == null ? p : m_Parent.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = (object)m_Parent == null ? position : m_Parent.InverseTransformPoint(position);
            return Divide(Quaternion.Inverse(m_LocalRotation) * (p - m_LocalPosition), m_LocalScale);
        }

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

        public Vector3 TransformVector(Vector3 vector)
        {
            Vector3 v = m_LocalRotation * Vector3.Scale(m_LocalScale, vector);
            return (object)m_Parent == null ? v : m_Parent.TransformVector(v);
        }

        public Vector3 InverseTransformVector(Vector3 vector)
        {
            Vector3 v = (object)m_Parent == null ? vector : m_Parent.InverseTransformVector(vector);
            return Divide(Quaternion.Inverse(m_LocalRotation) * v, m_LocalScale);
        }

        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
        {
            Quaternion q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = m_LocalRotation * q;
            else rotation = q * rotation;
        }

        public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self)
        {
            Vector3 worldAxis = relativeTo == Space.Self ? TransformDirection(axis) : axis;
            rotation = Quaternion.AngleAxis(angle, worldAxis) * rotation;
        }

        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        /// <summary>
        /// In this stub, a worldUp that compares equal to zero (within the Vector3 == tolerance) is
        /// replaced with Vector3.up before LookRotation, whereas Unity passes the given up vector
        /// on unchanged.
        /// </summary>
        public void LookAt(Vector3 worldPosition, Vector3 worldUp = default)
        {
            Vector3 d = worldPosition - position;
            if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d, worldUp == default ? Vector3.up : worldUp);
        }

        private static Vector3 Divide(Vector3 a, Vector3 s)
        {
            return new Vector3(s.x == 0f ? 0f : a.x / s.x, s.y == 0f ? 0f : a.y / s.y, s.z == 0f ? 0f : a.z / s.z);
        }

        internal override void DestroyNow() => Debug.LogError("Destroying the transform component is not allowed.");
    }
}
