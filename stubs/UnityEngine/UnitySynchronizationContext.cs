// Part of the stand-in for the Unity engine (not Unity): the main thread's SynchronizationContext, as Unity installs it.
// It is current on the thread that runs a frame, while the frame runs; Post/Send from any thread queue the callback,
// and the frame runs the queue once each frame, after the Update calls.
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    sealed class UnitySynchronizationContext : SynchronizationContext
    {
        internal static readonly UnitySynchronizationContext s_Main = new UnitySynchronizationContext();
        readonly Queue<KeyValuePair<SendOrPostCallback, object>> m_Queue = new Queue<KeyValuePair<SendOrPostCallback, object>>();

        public override void Post(SendOrPostCallback d, object state)
        {
            lock (m_Queue) m_Queue.Enqueue(new KeyValuePair<SendOrPostCallback, object>(d, state));
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Thread.CurrentThread == PlayerLoop.s_FrameThread) { d(state); return; }
            using (var done = new ManualResetEventSlim())
            {
                Post(s => { try { d(s); } finally { done.Set(); } }, state);
                done.Wait();
            }
        }

        public override SynchronizationContext CreateCopy() { return this; }

        internal void ExecuteTasks()
        {
            KeyValuePair<SendOrPostCallback, object>[] work;
            lock (m_Queue) { work = m_Queue.ToArray(); m_Queue.Clear(); }
            foreach (var item in work)
            {
                try { item.Key(item.Value); }
                catch (System.Exception e) { Debug.LogException(e); }
            }
        }

        internal void Clear() { lock (m_Queue) m_Queue.Clear(); }
    }
}
