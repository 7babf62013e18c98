// Stand-in for Unity's GameObject (UnityEngine): components, activation, tags and layers.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        private readonly Transform m_Transform;
        internal bool m_ActiveSelf = true;
        internal bool m_ActiveInHierarchy;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, true) { }

        // A copy under construction starts outside the hierarchy's active state; Cloner activates it.
        internal GameObject(string name, bool active)
        {
            this.name = name;
            m_ActiveInHierarchy = active;
            m_Transform = new Transform { m_GameObject = this };
            m_Components.Add(m_Transform);
        }

        public Transform transform => m_Transform;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy => m_ActiveInHierarchy;
        /// <summary>
        /// Always the active scene, unlike Unity, where a GameObject reports the scene it belongs
        /// to; objects moved to or loaded in another scene still answer with the active one here.
        /// </summary>
        public Scene scene => SceneManager.GetActiveScene();

        public bool CompareTag(string tag) => this.tag == tag;

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            m_ActiveSelf = value;
            EngineLoop.RefreshActive(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) throw new ArgumentException("A GameObject has exactly one Transform.");
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.m_GameObject = this;
            m_Components.Add(c);
            EngineLoop.Register(c);
            if (m_ActiveInHierarchy) EngineLoop.Activate(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_Components)
            {
                if (c is T t) return t;
            }
            return default(T);
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components)
            {
                if (type.IsInstanceOfType(c)) return c;
            }
            return null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in m_Components)
            {
                if (c is T t) list.Add(t);
            }
            return list.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (Component c in Collect(typeof(T), includeInactive)) return (T)(object)c;
            return default(T);
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            foreach (Component c in Collect(typeof(T), includeInactive)) list.Add((T)(object)c);
            return list.ToArray();
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            Component c = GetComponentInParent(typeof(T), includeInactive);
            return c == null ? default(T) : (T)(object)c;
        }

        private Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (Transform t = m_Transform; (object)t != null; t = t.m_Parent)
            {
                GameObject go = t.m_GameObject;
                if (!includeInactive && !go.m_ActiveInHierarchy) continue;
                Component c = go.GetComponent(type);
                if ((object)c != null) return c;
            }
            return null;
        }

        // Components of the type on this object and its descendants, depth first.
        private List<Component> Collect(Type type, bool includeInactive)
        {
            var list = new List<Component>();
            CollectInto(this, type, includeInactive, list);
            return list;
        }

        private static void CollectInto(GameObject go, Type type, bool includeInactive, List<Component> list)
        {
            if (!includeInactive && !go.m_ActiveInHierarchy) return;
            foreach (Component c in go.m_Components)
            {
                if (type.IsInstanceOfType(c)) list.Add(c);
            }
            foreach (Transform child in go.m_Transform.m_Children.ToArray()) CollectInto(child.m_GameObject, type, includeInactive, list);
        }

        internal override void DestroyNow() => EngineLoop.DestroyGameObject(this);
    }

    public partial class Component : Object
    {
        internal GameObject m_GameObject;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject.transform;

        public override string name
        {
            get => m_GameObject != null ? m_GameObject.name : base.name;
            set
            {
                if (m_GameObject != null) m_GameObject.name = value;
                else base.name = value;
            }
        }

        public string tag
        {
            get => m_GameObject.tag;
            set => m_GameObject.tag = value;
        }

        public bool CompareTag(string tag) => m_GameObject.tag == tag;
        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);
        internal override void DestroyNow() => EngineLoop.DestroyComponent(this);
    }

    public partial class Behaviour : Component
    {
        internal bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (this is MonoBehaviour mb && !m_Destroyed && m_GameObject != null && m_GameObject.m_ActiveInHierarchy && mb.m_Awoken)
                {
                    EngineLoop.Message(mb, value ? "OnEnable" : "OnDisable");
                }
            }
        }

        public bool isActiveAndEnabled => m_Enabled && m_GameObject != null && m_GameObject.m_ActiveInHierarchy;
    }
}
