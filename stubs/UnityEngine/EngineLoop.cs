// Stand-in only (not a Unity API): the player loop that the start program and the tests drive frame by frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static partial class EngineLoop
    {
        internal enum Wait { NextFrame, Seconds, Fixed, EndOfFrame, Child }

        internal static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        internal static readonly List<Rigidbody> s_bodies = new List<Rigidbody>();
        internal static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly List<KeyValuePair<Object, double>> s_pendingDestroy = new List<KeyValuePair<Object, double>>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();
        private static double s_time, s_fixedTime, s_unscaled;
        private static int s_phase;

        /// <summary>One frame of the player loop: fixed steps (scripts, then bodies), Start, Update, coroutines, LateUpdate, end of frame, destroys.</summary>
        public static void Frame(float dt = 0.02f)
        {
            Input.BeginFrame();
            Time.frameCount++;
            s_unscaled += dt;
            Time.unscaledTime = (float)s_unscaled;
            // Unity's realtimeSinceStartup follows the wall clock. Here it is only the sum of the
            // dt values passed to Frame, the same as unscaledTime.
            Time.realtimeSinceStartup = (float)s_unscaled;
            // Unity caps a frame's scaled time at Time.maximumDeltaTime, which limits how many
            // fixed steps one frame can run. This stub has no such cap, so every fixed step that
            // fits runs. For example, dt 1 with timeScale 1 and the default 0.02 step runs 50
            // FixedUpdate rounds in one frame.
            double target = s_time + dt * Time.timeScale;
            RunStarts();
            while (s_fixedTime + Time.fixedDeltaTime <= target + 1e-6)
            {
                s_fixedTime += Time.fixedDeltaTime;
                Time.time = (float)s_fixedTime;
                Time.deltaTime = Time.fixedDeltaTime;
                RunAll("FixedUpdate");
                foreach (Rigidbody rb in s_bodies.ToArray())
                {
                    if (!rb.m_Destroyed && rb.m_GameObject.m_ActiveInHierarchy) rb.Step(Time.fixedDeltaTime);
                }
                Resume(Wait.Fixed);
            }
            s_time = target;
            Time.time = (float)target;
            Time.deltaTime = dt * Time.timeScale;
            RunStarts();
            RunAll("Update");
            Resume(Wait.NextFrame);
            RunAll("LateUpdate");
            Resume(Wait.EndOfFrame);
            RunDestroys();
            Sweep();
        }

        /// <summary>Destroys every object and sets the clock back to zero, so a new world can boot in the same process.</summary>
        public static void Reset()
        {
            foreach (Object o in Object.s_all.ToArray())
            {
                if (o is GameObject go && !go.m_Destroyed && (object)go.transform.m_Parent == null) go.DestroyNow();
            }
            foreach (Object o in Object.s_all) o.m_Destroyed = true;
            Object.s_all.Clear();
            s_behaviours.Clear();
            s_bodies.Clear();
            s_coroutines.Clear();
            s_pendingDestroy.Clear();
            s_time = s_fixedTime = s_unscaled = 0.0;
            Time.time = Time.deltaTime = Time.unscaledTime = Time.realtimeSinceStartup = 0f;
            Time.frameCount = 0;
            Time.timeScale = 1f;
            Time.fixedDeltaTime = 0.02f;
            Random.InitState(1234);
            Input.Clear();
            Application.quitRequested = false;
            Physics.Ground = null;
        }

        internal static void Register(Component c)
        {
            if (c is MonoBehaviour mb) s_behaviours.Add(mb);
            else if (c is Rigidbody rb) s_bodies.Add(rb);
        }

        // A script's message (Awake, Update, ...) by name, private ones too, found once per type and
        // called through reflection so that Harmony patches on it take effect.
        internal static MethodInfo Find(Type type, string name)
        {
            if (s_methods.TryGetValue((type, name), out MethodInfo m)) return m;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
            {
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) break;
            }
            return s_methods[(type, name)] = m;
        }

        internal static void Message(Object target, string name)
        {
            MethodInfo m = Find(target.GetType(), name);
            if (m == null) return;
            try
            {
                object result = m.Invoke(target, null);
                // Unity reports an error rather than starting a coroutine when Awake returns an
                // IEnumerator. This stub starts a coroutine for any message that a MonoBehaviour
                // answers with an IEnumerator, Awake included.
                if (result is IEnumerator e && target is MonoBehaviour mb) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        private static bool Runs(MonoBehaviour mb) => !mb.m_Destroyed && mb.m_Enabled && mb.m_Awoken && mb.m_GameObject.m_ActiveInHierarchy;

        private static void RunStarts()
        {
            foreach (MonoBehaviour mb in s_behaviours.ToArray())
            {
                if (mb.m_Started || !Runs(mb)) continue;
                mb.m_Started = true;
                Message(mb, "Start");
            }
        }

        private static void RunAll(string message)
        {
            foreach (MonoBehaviour mb in s_behaviours.ToArray())
            {
                if (mb.m_Started && Runs(mb)) Message(mb, message);
            }
        }

        // Awake (once) and OnEnable for a component whose object has become active in the hierarchy.
        internal static void Activate(Component c)
        {
            if (!(c is MonoBehaviour mb) || mb.m_Destroyed) return;
            if (!mb.m_Awoken)
            {
                mb.m_Awoken = true;
                Message(mb, "Awake");
            }
            if (mb.m_Enabled && !mb.m_Destroyed && mb.m_GameObject.m_ActiveInHierarchy) Message(mb, "OnEnable");
        }

        private static void Deactivate(Component c)
        {
            if (!(c is MonoBehaviour mb) || mb.m_Destroyed) return;
            if (mb.m_Awoken && mb.m_Enabled) Message(mb, "OnDisable");
            StopAll(mb);
        }

        // Recomputes activeInHierarchy under go, then sends Awake/OnEnable or OnDisable to what changed.
        internal static void RefreshActive(GameObject go)
        {
            var changed = new List<GameObject>();
            Recompute(go, changed);
            if (changed.Count == 0) return;
            bool active = changed[0].m_ActiveInHierarchy;
            foreach (GameObject g in changed)
            {
                foreach (Component c in g.m_Components.ToArray())
                {
                    // A script's Awake or OnDisable may flip the state back; then its own refresh has run.
                    if (g.m_Destroyed || g.m_ActiveInHierarchy != active) break;
                    if (active) Activate(c);
                    else Deactivate(c);
                }
            }
        }

        private static void Recompute(GameObject go, List<GameObject> changed)
        {
            Transform p = go.transform.m_Parent;
            bool now = go.m_ActiveSelf && ((object)p == null || p.m_GameObject.m_ActiveInHierarchy);
            if (now == go.m_ActiveInHierarchy) return;
            go.m_ActiveInHierarchy = now;
            changed.Add(go);
            foreach (Transform child in go.transform.m_Children.ToArray()) Recompute(child.m_GameObject, changed);
        }

        internal static void QueueDestroy(Object obj, float t) => s_pendingDestroy.Add(new KeyValuePair<Object, double>(obj, s_time + t));

        private static void RunDestroys()
        {
            foreach (KeyValuePair<Object, double> p in s_pendingDestroy.ToArray())
            {
                if (p.Value > s_time + 1e-6) continue;
                s_pendingDestroy.Remove(p);
                if (!p.Key.m_Destroyed) p.Key.DestroyNow();
            }
        }

        internal static void DestroyGameObject(GameObject go)
        {
            if (go.m_Destroyed) return;
            if (go.m_ActiveInHierarchy)
            {
                go.m_ActiveSelf = false;
                RefreshActive(go);
            }
            Transform t = go.transform;
            foreach (Transform child in t.m_Children.ToArray()) DestroyGameObject(child.m_GameObject);
            foreach (Component c in go.m_Components.ToArray())
            {
                if (!(c is Transform)) DestroyComponent(c);
            }
            if ((object)t.m_Parent != null) t.m_Parent.m_Children.Remove(t);
            t.m_Destroyed = true;
            go.m_Destroyed = true;
        }

        internal static void DestroyComponent(Component c)
        {
            if (c.m_Destroyed) return;
            if (c is MonoBehaviour mb)
            {
                if (mb.m_GameObject.m_ActiveInHierarchy) Deactivate(mb);
                if (mb.m_Awoken) Message(mb, "OnDestroy");
                StopAll(mb);
            }
            c.m_GameObject.m_Components.Remove(c);
            c.m_Destroyed = true;
        }

        // Drops destroyed objects from the registries.
        private static void Sweep()
        {
            if (Time.frameCount % 50 != 0) return;
            Object.s_all.RemoveAll(o => o.m_Destroyed);
            s_behaviours.RemoveAll(o => o.m_Destroyed);
            s_bodies.RemoveAll(o => o.m_Destroyed);
            s_coroutines.RemoveAll(c => c.m_Done);
        }

        internal static void Step(Coroutine co)
        {
            if (co.m_Done) return;
            object current;
            try
            {
                if (!co.m_Routine.MoveNext())
                {
                    Finish(co);
                    return;
                }
                current = co.m_Routine.Current;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                Finish(co);
                return;
            }
            co.m_Frame = Time.frameCount;
            co.m_Stamp = s_phase;
            co.m_Child = null;
            switch (current)
            {
                case WaitForSeconds w:
                    co.m_Wait = Wait.Seconds;
                    co.m_ResumeAt = s_time + w.m_Seconds;
                    break;
                case WaitForFixedUpdate _:
                    co.m_Wait = Wait.Fixed;
                    break;
                case WaitForEndOfFrame _:
                    co.m_Wait = Wait.EndOfFrame;
                    break;
                case Coroutine other:
                    if (other.m_Done)
                    {
                        Step(co);
                        return;
                    }
                    co.m_Wait = Wait.Child;
                    other.m_Waiters.Add(co);
                    break;
                case IEnumerator nested:
                    var child = new Coroutine(co.m_Owner, nested);
                    co.m_Wait = Wait.Child;
                    co.m_Child = child;
                    child.m_Waiters.Add(co);
                    s_coroutines.Add(child);
                    Step(child);
                    break;
                default:
                    co.m_Wait = Wait.NextFrame;
                    break;
            }
        }

        private static void Finish(Coroutine co)
        {
            co.m_Done = true;
            foreach (Coroutine w in co.m_Waiters.ToArray())
            {
                if (!w.m_Done && w.m_Wait == Wait.Child && Alive(w)) Step(w);
            }
        }

        internal static void Stop(Coroutine co)
        {
            for (Coroutine c = co; c != null && !c.m_Done; c = c.m_Child) c.m_Done = true;
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine co in s_coroutines.ToArray())
            {
                if ((object)co.m_Owner == owner) co.m_Done = true;
            }
        }

        private static bool Alive(Coroutine co) => !co.m_Owner.m_Destroyed && co.m_Owner.m_GameObject.m_ActiveInHierarchy;

        // Resumes the coroutines waiting for this point of the frame (and suspended before it began).
        private static void Resume(Wait point)
        {
            int stamp = ++s_phase;
            foreach (Coroutine co in s_coroutines.ToArray())
            {
                if (co.m_Done || co.m_Stamp >= stamp) continue;
                if (!Alive(co))
                {
                    co.m_Done = true;
                    continue;
                }
                bool ready;
                if (point == Wait.NextFrame)
                {
                    ready = co.m_Frame < Time.frameCount && (co.m_Wait == Wait.NextFrame || (co.m_Wait == Wait.Seconds && s_time >= co.m_ResumeAt - 1e-6));
                }
                else ready = co.m_Wait == point;
                if (ready) Step(co);
            }
            if (point == Wait.EndOfFrame) s_coroutines.RemoveAll(c => c.m_Done);
        }

    }
}
