// Stand-in for Unity's Object (UnityEngine): identity, destroyed-equals-null, Instantiate, Destroy, Find.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1
    }

    public partial class Object
    {
        private static int s_nextId;
        // Every live object, in creation order; destroyed ones are swept out by EngineLoop.
        internal static readonly List<Object> s_all = new List<Object>();
        private readonly int m_InstanceID;
        private string m_Name = "";
        internal bool m_Destroyed;

        public Object()
        {
            m_InstanceID = ++s_nextId;
            s_all.Add(this);
        }

        /// <summary>
        /// name can still be read and written after the object is destroyed. Unity throws
        /// MissingReferenceException when name is used on a destroyed object.
        /// </summary>
        public virtual string name
        {
            get => m_Name;
            set => m_Name = value;
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_InstanceID;

        public override int GetHashCode() => m_InstanceID;

        public override bool Equals(object other)
        {
            var o = other as Object;
            if (o == null && other != null && !(other is Object)) return false;
            return CompareBaseObjects(this, o);
        }

        public override string ToString() => m_Destroyed ? "null" : name + " (" + GetType().FullName + ")";

        private static bool CompareBaseObjects(Object a, Object b)
        {
            bool aNull = (object)a == null, bNull = (object)b == null;
            if (aNull && bNull) return true;
            if (bNull) return a.m_Destroyed;
            if (aNull) return b.m_Destroyed;
            return a.m_InstanceID == b.m_InstanceID;
        }

        public static bool operator ==(Object x, Object y) => CompareBaseObjects(x, y);
        public static bool operator !=(Object x, Object y) => !CompareBaseObjects(x, y);
        public static implicit operator bool(Object exists) => !CompareBaseObjects(exists, null);

        // Called once when the object is destroyed; GameObject and Component undo their ties here.
        internal virtual void DestroyNow() => m_Destroyed = true;

        // A copy of a non-scene object (material, mesh, ...); types with private stores override it.
        internal virtual Object CloneAsset() => Cloner.CopyAsset(this);

        // Takes effect at the end of the frame (t seconds later if given), as in Unity.
        public static void Destroy(Object obj, float t = 0f)
        {
            if ((object)obj == null || obj.m_Destroyed) return;
            EngineLoop.QueueDestroy(obj, t);
        }

        /// <summary>
        /// allowDestroyingAssets is ignored, so assets are destroyed like any other object. Unity
        /// refuses to destroy an asset unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
        {
            if ((object)obj == null || obj.m_Destroyed) return;
            obj.DestroyNow();
        }

        /// <summary>
        /// DontDestroyOnLoad does nothing in this stub. In Unity it keeps the target, and its game
        /// object, alive when a new scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static Object Instantiate(Object original) => Cloner.Clone(original, null, false, false, default, default);
        public static Object Instantiate(Object original, Transform parent) => Cloner.Clone(original, parent, false, false, default, default);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Cloner.Clone(original, parent, instantiateInWorldSpace, false, default, default);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Cloner.Clone(original, null, false, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Cloner.Clone(original, parent, false, true, position, rotation);
        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Instantiate((Object)original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Instantiate((Object)original, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Instantiate((Object)original, position, rotation, parent);

        /// <summary>
        /// sortMode is ignored. Results always come in creation order, which is ascending instance
        /// ID, so None gives the same order as InstanceID here. In Unity, None leaves the order
        /// unspecified.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (Object o in s_all.ToArray())
            {
                if (o is T t && InScene(o)) found.Add(t);
            }
            return found.ToArray();
        }

        // Scene objects only (game objects and their components), as Unity's Find* calls give.
        private static bool InScene(Object o)
        {
            if (o.m_Destroyed) return false;
            if (o is GameObject go) return go.activeInHierarchy;
            if (o is Component c && (object)c.m_GameObject != null) return c.m_GameObject.activeInHierarchy;
            return false;
        }
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            EngineLoop.Message(so, "Awake");
            EngineLoop.Message(so, "OnEnable");
            return so;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }
}
