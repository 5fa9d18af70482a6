// Part of the stand-in for the Unity engine (not Unity): coroutine handles and the things a coroutine can yield.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum WaitKind { NextFrame, EndOfFrame, Seconds, Coroutine, Operation }

        internal readonly MonoBehaviour m_Owner;
        internal readonly IEnumerator m_Routine;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal bool m_Done;
        internal WaitKind m_Wait;
        internal int m_WaitFrame;
        internal float m_Until;
        internal Coroutine m_WaitCoroutine;
        internal AsyncOperation m_WaitOperation;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Routine = routine;
            m_Stack.Push(routine);
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current { get { return null; } }
        public bool MoveNext() { return keepWaiting; }
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_WaitUntilTime = -1f;

        public WaitForSecondsRealtime(float time) { waitTime = time; }

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntilTime < 0f) m_WaitUntilTime = Time.realtimeSinceStartup + waitTime;
                bool wait = Time.realtimeSinceStartup < m_WaitUntilTime;
                if (!wait) Reset();
                return wait;
            }
        }

        public override void Reset() { m_WaitUntilTime = -1f; }
    }

    /// <summary>
    /// Unity's AsyncOperation also offers progress, priority, allowSceneActivation and a completed
    /// event; this stub exposes only isDone, which turns true once the loop calls Complete.
    /// </summary>
    public class AsyncOperation : YieldInstruction
    {
        internal readonly int m_StartFrame;
        readonly Action m_OnComplete;
        bool m_IsDone;

        internal AsyncOperation(Action onComplete)
        {
            m_OnComplete = onComplete;
            m_StartFrame = Time.frameCount;
            PlayerLoop.RegisterOperation(this);
        }

        public bool isDone { get { return m_IsDone; } }

        internal void Complete()
        {
            if (m_IsDone) return;
            try { if (m_OnComplete != null) m_OnComplete(); }
            finally { m_IsDone = true; }
        }
    }
}
