// Stand-in for Unity's Animator and HumanBodyBones (UnityEngine): parameters are kept, nothing is animated.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum HumanBodyBones
    {
        Hips = 0,
        Spine = 7,
        Chest = 8,
        Neck = 9,
        Head = 10
    }

    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Bool = 4,
        Trigger = 9
    }

    public partial class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
    }

    public partial class Animator : Behaviour
    {
        private static readonly Dictionary<int, string> s_names = new Dictionary<int, string>();
        private readonly Dictionary<int, object> m_Values = new Dictionary<int, object>();

        public float speed { get; set; } = 1f;

        public static int StringToHash(string name)
        {
            int h = unchecked((int)2166136261);
            foreach (char c in name) h = unchecked((h ^ c) * 16777619);
            s_names[h] = name;
            return h;
        }

        // The parameters this animator has been given so far (the stand-in has no controller asset).
        public AnimatorControllerParameter[] parameters
        {
            get
            {
                var list = new List<AnimatorControllerParameter>();
                foreach (KeyValuePair<int, object> p in m_Values)
                {
                    var type = p.Value is float ? AnimatorControllerParameterType.Float : p.Value is bool ? AnimatorControllerParameterType.Bool : AnimatorControllerParameterType.Trigger;
                    list.Add(new AnimatorControllerParameter { name = s_names.TryGetValue(p.Key, out string n) ? n : p.Key.ToString(), type = type });
                }
                return list.ToArray();
            }
        }

        /// <summary>
        /// Setting a parameter that the animator lacks creates it here; Unity warns that the
        /// parameter does not exist and changes nothing.
        /// </summary>
        public void SetFloat(string name, float value) => m_Values[StringToHash(name)] = value;
        public void SetFloat(int id, float value) => m_Values[id] = value;
        public float GetFloat(int id) => m_Values.TryGetValue(id, out object v) && v is float f ? f : 0f;
        public void SetBool(string name, bool value) => m_Values[StringToHash(name)] = value;
        public void SetBool(int id, bool value) => m_Values[id] = value;
        public bool GetBool(int id) => m_Values.TryGetValue(id, out object v) && v is bool b && b;
        /// <summary>
        /// A trigger stays set here, since nothing consumes it; in Unity the transition it fires
        /// resets it.
        /// </summary>
        public void SetTrigger(string name) => m_Values[StringToHash(name)] = "trigger";
        public void SetTrigger(int id) => m_Values[id] = "trigger";

        // A humanoid bone is the descendant named after it (as the game's skeletons are).
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => FindDeep(transform, humanBoneId.ToString());

        private static Transform FindDeep(Transform t, string name)
        {
            foreach (Transform c in t.m_Children)
            {
                if (c.name == name) return c;
                Transform r = FindDeep(c, name);
                if (r != null) return r;
            }
            return null;
        }
    }
}
