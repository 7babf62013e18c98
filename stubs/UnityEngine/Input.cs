// Stand-in for Unity's Input (UnityEngine): key state the start program sets; EngineLoop turns it into per-frame presses.
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Input
    {
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        private static readonly List<KeyValuePair<KeyCode, bool>> s_queue = new List<KeyValuePair<KeyCode, bool>>();
        private static readonly List<KeyCode> s_releaseNext = new List<KeyCode>();
        private static readonly List<KeyCode> s_tapped = new List<KeyCode>();

        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);

        /// <summary>Stand-in only: the key goes down on the next frame and up on the one after.</summary>
        public static void PressKey(KeyCode key)
        {
            s_queue.Add(new KeyValuePair<KeyCode, bool>(key, true));
            s_tapped.Add(key);
        }

        /// <summary>Stand-in only: holds or releases the key from the next frame on.</summary>
        public static void SetKey(KeyCode key, bool held) => s_queue.Add(new KeyValuePair<KeyCode, bool>(key, held));

        internal static void BeginFrame()
        {
            s_down.Clear();
            foreach (KeyCode k in s_releaseNext)
            {
                s_held.Remove(k);
            }
            s_releaseNext.Clear();
            foreach (KeyValuePair<KeyCode, bool> e in s_queue)
            {
                if (e.Value && s_held.Add(e.Key)) s_down.Add(e.Key);
                else if (!e.Value) s_held.Remove(e.Key);
            }
            s_queue.Clear();
            s_releaseNext.AddRange(s_tapped);
            s_tapped.Clear();
        }

        internal static void Clear()
        {
            s_held.Clear();
            s_down.Clear();
            s_queue.Clear();
            s_releaseNext.Clear();
            s_tapped.Clear();
        }
    }
}
