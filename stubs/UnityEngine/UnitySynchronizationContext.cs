// Part of the stand-in for the Unity engine (not Unity): the main thread's SynchronizationContext, as Unity installs it.
// Post/Send from any thread queue the callback; the frame runs the queue once each frame, after the Update calls.
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    sealed class UnitySynchronizationContext : SynchronizationContext
    {
        readonly Queue<KeyValuePair<SendOrPostCallback, object>> m_Queue = new Queue<KeyValuePair<SendOrPostCallback, object>>();
        readonly int m_MainThread = Thread.CurrentThread.ManagedThreadId;

        internal static void InitializeOnMainThread()
        {
            if (!(Current is UnitySynchronizationContext)) SetSynchronizationContext(new UnitySynchronizationContext());
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            lock (m_Queue) m_Queue.Enqueue(new KeyValuePair<SendOrPostCallback, object>(d, state));
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Thread.CurrentThread.ManagedThreadId == m_MainThread) { d(state); return; }
            using (var done = new ManualResetEventSlim())
            {
                Post(s => { try { d(s); } finally { done.Set(); } }, state);
                done.Wait();
            }
        }

        public override SynchronizationContext CreateCopy() { return this; }

        internal static void ExecuteTasks()
        {
            var context = Current as UnitySynchronizationContext;
            if (context == null) return;
            KeyValuePair<SendOrPostCallback, object>[] work;
            lock (context.m_Queue) { work = context.m_Queue.ToArray(); context.m_Queue.Clear(); }
            foreach (var item in work)
            {
                try { item.Key(item.Value); }
                catch (System.Exception e) { Debug.LogException(e); }
            }
        }
    }
}
