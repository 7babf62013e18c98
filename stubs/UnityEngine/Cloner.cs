// Stand-in for Unity's Instantiate (UnityEngine): copies a whole object the way Unity's serializer does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;

namespace UnityEngine
{
    // A copy keeps what Unity serializes: public or [SerializeField] fields (all fields of the engine's
    // own components), deep for arrays, lists and plain data classes; references to objects inside the
    // copied hierarchy point at their copies. Other fields keep the values the new instance's
    // constructor gives them, so each copy gets fresh runtime state. Awake runs on the copy if active.
    internal static class Cloner
    {
        private static readonly object Skip = new object();
        private static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();
        private static readonly Dictionary<Type, bool> s_plain = new Dictionary<Type, bool>();

        public static Object Clone(Object original, Transform parent, bool worldStays, bool hasPose, Vector3 position, Quaternion rotation)
        {
            if ((object)original == null || original.m_Destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original is GameObject g ? g : original is Component c ? c.gameObject : null;
            if (src == null)
            {
                Object asset = original.CloneAsset();
                asset.name = original.name + "(Clone)";
                return asset;
            }
            var map = new Dictionary<Object, Object>();
            var pairs = new List<KeyValuePair<Component, Component>>();
            GameObject root = CopyTree(src, map, pairs);
            root.name = src.name + "(Clone)";
            foreach (KeyValuePair<Component, Component> p in pairs)
            {
                CopyFields(p.Key, p.Value, map, 0);
                if (p.Key is Behaviour b) ((Behaviour)p.Value).m_Enabled = b.m_Enabled;
            }
            Transform rt = root.transform, st = src.transform;
            if ((object)parent != null)
            {
                rt.m_Parent = parent;
                parent.m_Children.Add(rt);
            }
            if (hasPose) rt.SetPositionAndRotation(position, rotation);
            else if ((object)parent == null || worldStays) rt.SetPositionAndRotation(st.position, st.rotation);
            foreach (KeyValuePair<Component, Component> p in pairs) EngineLoop.Register(p.Value);
            EngineLoop.RefreshActive(root);
            return map[original];
        }

        private static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            var go = new GameObject(src.name, false) { layer = src.layer, tag = src.tag, hideFlags = src.hideFlags };
            go.m_ActiveSelf = src.m_ActiveSelf;
            Transform st = src.transform, t = go.transform;
            t.localPosition = st.localPosition;
            t.localRotation = st.localRotation;
            t.localScale = st.localScale;
            map[src] = go;
            map[st] = t;
            foreach (Component c in src.m_Components)
            {
                if (c is Transform) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.m_GameObject = go;
                go.m_Components.Add(copy);
                map[c] = copy;
                pairs.Add(new KeyValuePair<Component, Component>(c, copy));
            }
            foreach (Transform child in st.m_Children)
            {
                GameObject cg = CopyTree(child.gameObject, map, pairs);
                cg.transform.m_Parent = t;
                t.m_Children.Add(cg.transform);
            }
            return go;
        }

        // A copy of a non-scene object, with every field of the engine's own types copied.
        public static Object CopyAsset(Object original)
        {
            var copy = (Object)Activator.CreateInstance(original.GetType(), true);
            CopyFields(original, copy, new Dictionary<Object, Object>(), 0);
            return copy;
        }

        private static void CopyFields(object src, object dst, Dictionary<Object, Object> map, int depth)
        {
            foreach (FieldInfo f in Fields(src.GetType()))
            {
                object v = Copy(f.GetValue(src), map, depth);
                if (v != Skip) f.SetValue(dst, v);
            }
        }

        private static FieldInfo[] Fields(Type type)
        {
            if (s_fields.TryGetValue(type, out FieldInfo[] cached)) return cached;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(Component)
                 && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                bool engine = t.Namespace != null && t.Namespace.StartsWith("UnityEngine", StringComparison.Ordinal);
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsNotSerialized) continue;
                    if (engine || f.IsPublic || f.IsDefined(typeof(SerializeField), true)) list.Add(f);
                }
            }
            return s_fields[type] = list.ToArray();
        }

        // Values with no references inside (numbers, strings, enums, vectors, ...) are copied as they are.
        private static bool Plain(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) return true;
            if (!t.IsValueType) return false;
            if (s_plain.TryGetValue(t, out bool plain)) return plain;
            s_plain[t] = false;
            plain = true;
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) plain &= Plain(f.FieldType);
            return s_plain[t] = plain;
        }

        // The copy of one serialized value, or Skip when Unity would not serialize it.
        private static object Copy(object value, Dictionary<Object, Object> map, int depth)
        {
            if (value == null) return null;
            if (value is Object o) return map.TryGetValue(o, out Object m) ? m : o;
            Type t = value.GetType();
            // A struct whose fields are all plain is kept here even without [Serializable]. Unity
            // needs that attribute before it serializes a custom struct, so it would give the
            // copy's field its default value instead.
            if (Plain(t)) return value;
            if (value is Delegate || depth > 10) return Skip;
            if (value is Array a)
            {
                if (a.Rank != 1) return Skip;
                if (Plain(t.GetElementType())) return a.Clone();
                var r = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++)
                {
                    object e = Copy(a.GetValue(i), map, depth + 1);
                    r.SetValue(e == Skip ? null : e, i);
                }
                return r;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(t);
                foreach (object item in (IList)value)
                {
                    object e = Copy(item, map, depth + 1);
                    list.Add(e == Skip ? null : e);
                }
                return list;
            }
            if (t.IsValueType)
            {
                // value is already a boxed copy; its fields are copied in place.
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (f.FieldType.IsPrimitive || f.FieldType.IsEnum) continue;
                    object v = Copy(f.GetValue(value), map, depth + 1);
                    if (v != Skip) f.SetValue(value, v);
                }
                return value;
            }
            // Unlike Unity, which serializes a custom class only when it carries [Serializable]
            // and builds the copy from the field's declared type, this stub copies any class
            // outside the System and Microsoft namespaces. It builds the copy from the value's
            // runtime type, so a subclass instance in a base-typed field stays a subclass.
            string ns = t.Namespace ?? "";
            if (ns.StartsWith("System", StringComparison.Ordinal) || ns.StartsWith("Microsoft", StringComparison.Ordinal)) return Skip;
            object copy = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, true)
                : FormatterServices.GetUninitializedObject(t);
            CopyFields(value, copy, map, depth + 1);
            return copy;
        }
    }
}
