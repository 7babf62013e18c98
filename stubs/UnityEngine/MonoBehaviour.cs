// Stand-in for Unity's MonoBehaviour, Coroutine and yield instructions (UnityEngine).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken;
        internal bool m_Started;

        // Runs the routine at once up to its first yield, as Unity does.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_GameObject == null || !m_GameObject.m_ActiveInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            EngineLoop.s_coroutines.Add(co);
            EngineLoop.Step(co);
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && routine.m_Owner == this) EngineLoop.Stop(routine);
        }

        public void StopCoroutine(IEnumerator routine)
        {
            foreach (Coroutine co in EngineLoop.s_coroutines.ToArray())
            {
                if (co.m_Owner == this && co.m_Routine == routine) EngineLoop.Stop(co);
            }
        }

    }

    public partial class YieldInstruction { }

    public sealed partial class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_Owner;
        internal readonly IEnumerator m_Routine;
        internal readonly List<Coroutine> m_Waiters = new List<Coroutine>();
        internal bool m_Done;
        internal EngineLoop.Wait m_Wait;
        internal double m_ResumeAt;
        internal int m_Frame;
        internal int m_Stamp;
        internal Coroutine m_Child;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Routine = routine;
        }
    }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;

        public WaitForSeconds(float seconds) => m_Seconds = seconds;
    }

    public sealed partial class WaitForFixedUpdate : YieldInstruction { }

    public sealed partial class WaitForEndOfFrame : YieldInstruction { }

    // Like Unity's: the engine runs it as a nested routine that waits a frame while keepWaiting.
    public abstract partial class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    // Counts the driver's unscaled time (Time.realtimeSinceStartup), not the wall clock.
    public partial class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float m_Time;
        private float m_WaitUntil = -1f;

        public WaitForSecondsRealtime(float time) => m_Time = time;

        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntil < 0f) m_WaitUntil = Time.realtimeSinceStartup + m_Time;
                // The wait ends up to 1e-5 seconds before the target time, unlike Unity, which
                // waits until realtimeSinceStartup reaches the exact end time.
                bool wait = Time.realtimeSinceStartup < m_WaitUntil - 1e-5f;
                if (!wait) Reset();
                return wait;
            }
        }

        public override void Reset() => m_WaitUntil = -1f;
    }
}
