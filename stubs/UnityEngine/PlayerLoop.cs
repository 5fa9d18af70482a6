// Part of the stand-in for the Unity engine (not Unity): the object registry and the headless frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    internal static class PlayerLoop
    {
        static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        static readonly List<Transform> s_Roots = new List<Transform>();
        static readonly List<MonoBehaviour> s_Updaters = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> s_LateUpdaters = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> s_PendingStart = new List<MonoBehaviour>();
        static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        static readonly List<KeyValuePair<Object, float>> s_DestroyQueue = new List<KeyValuePair<Object, float>>();
        static readonly List<AsyncOperation> s_Operations = new List<AsyncOperation>();

        internal static bool s_InFrame;
        internal static Thread s_FrameThread;
        internal static bool s_QuitRequested;
        internal static int s_ExitCode;

        // ---- registry ----

        internal static void RegisterGameObject(GameObject go)
        {
            s_GameObjects.Add(go);
            s_Roots.Add(go.transform);
        }

        internal static GameObject[] AllGameObjects() { return s_GameObjects.ToArray(); }
        internal static List<Transform> Roots() { return s_Roots; }
        internal static void RemoveRoot(Transform t) { s_Roots.Remove(t); }
        internal static void AddRoot(Transform t) { s_Roots.Add(t); }

        internal static void ReplaceTransform(GameObject go, Type type)
        {
            Transform old = go.m_Transform;
            List<Transform> siblings = old.m_Parent != null ? old.m_Parent.m_Children : s_Roots;
            int index = siblings.IndexOf(old);
            Vector3 localPosition = old.localPosition;
            Transform replacement = (Transform)go.CreateComponent(type);
            replacement.CopyFrom(old);
            if (index >= 0) siblings[index] = replacement;
            go.m_Components[0] = replacement;
            go.m_Transform = replacement;
            old.m_Destroyed = true;
            replacement.localPosition = localPosition;
        }

        // ---- messages ----

        static void Send(MonoBehaviour mb, MethodInfo method)
        {
            if (method == null) return;
            try
            {
                object result = method.Invoke(mb, null);
                // Here any message that returns an IEnumerator becomes a coroutine, Awake and
                // OnEnable included; in Unity, Start may be a coroutine but Awake and OnEnable
                // cannot.
                if (result is IEnumerator routine && mb.IsNativeAlive() && mb.gameObject.activeInHierarchy) StartCoroutine(mb, routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, mb); }
            catch (Exception e) { Debug.LogException(e, mb); }
        }

        static void Call(MonoBehaviour mb, Action call)
        {
            try { call(); }
            catch (Exception e) { Debug.LogException(e, mb); }
        }

        internal static void SendToAll(Func<MessageTable, MethodInfo> pick, object argument)
        {
            foreach (GameObject go in AllGameObjects())
            {
                if (go.m_Destroyed || !go.activeInHierarchy) continue;
                foreach (Component c in go.ComponentsSnapshot())
                {
                    MonoBehaviour mb = c as MonoBehaviour;
                    if (mb == null || !mb.isActiveAndEnabled) continue;
                    MethodInfo m = pick(mb.m_Messages);
                    if (m == null) continue;
                    try { m.Invoke(mb, argument == null ? null : new[] { argument }); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, mb); }
                }
            }
        }

        internal static void ComponentAdded(Component component)
        {
            MonoBehaviour mb = component as MonoBehaviour;
            if (mb == null) return;
            MessageTable table = MessageTable.For(mb.GetType());
            mb.m_Messages = table;
            if (table.Update != null) { mb.m_UpdateCall = (Action)table.Update.CreateDelegate(typeof(Action), mb); s_Updaters.Add(mb); }
            if (table.LateUpdate != null) { mb.m_LateUpdateCall = (Action)table.LateUpdate.CreateDelegate(typeof(Action), mb); s_LateUpdaters.Add(mb); }
            if (mb.gameObject.activeInHierarchy) Activate(mb);
        }

        static void Activate(MonoBehaviour mb)
        {
            if (!mb.m_Awoken)
            {
                mb.m_Awoken = true;
                Send(mb, mb.m_Messages.Awake);
            }
            if (mb.enabled && mb.IsNativeAlive() && mb.gameObject.activeInHierarchy && !mb.m_OnEnableCalled)
            {
                mb.m_OnEnableCalled = true;
                Send(mb, mb.m_Messages.OnEnable);
                QueueStart(mb);
            }
        }

        static void Deactivate(MonoBehaviour mb)
        {
            if (mb.m_OnEnableCalled)
            {
                mb.m_OnEnableCalled = false;
                Send(mb, mb.m_Messages.OnDisable);
            }
            StopAllCoroutines(mb);
        }

        static void QueueStart(MonoBehaviour mb)
        {
            if (mb.m_Started || mb.m_StartPending) return;
            mb.m_StartPending = true;
            s_PendingStart.Add(mb);
        }

        internal static void EnabledChanged(Behaviour behaviour)
        {
            MonoBehaviour mb = behaviour as MonoBehaviour;
            if (mb == null || mb.m_Messages == null || !mb.gameObject.activeInHierarchy) return;
            if (mb.enabled)
            {
                if (!mb.m_Awoken) { Activate(mb); return; }
                if (mb.m_OnEnableCalled) return;
                mb.m_OnEnableCalled = true;
                Send(mb, mb.m_Messages.OnEnable);
                QueueStart(mb);
            }
            else if (mb.m_OnEnableCalled)
            {
                mb.m_OnEnableCalled = false;
                Send(mb, mb.m_Messages.OnDisable);
            }
        }

        // Recomputes activeInHierarchy below go after SetActive or a new parent, then sends Awake/OnEnable or OnDisable.
        internal static void UpdateActiveInHierarchy(GameObject go)
        {
            Transform parent = go.transform.m_Parent;
            bool now = go.m_ActiveSelf && (parent == null || parent.gameObject.m_ActiveInHierarchy);
            if (now == go.m_ActiveInHierarchy) return;
            List<GameObject> changed = new List<GameObject>();
            MarkActive(go, now, changed);
            foreach (GameObject g in changed)
            {
                foreach (Component c in g.ComponentsSnapshot())
                {
                    if (g.m_Destroyed || g.m_ActiveInHierarchy != now) break;
                    MonoBehaviour mb = c as MonoBehaviour;
                    if (mb == null || !mb.IsNativeAlive() || mb.m_Messages == null) continue;
                    if (now) Activate(mb); else Deactivate(mb);
                }
            }
        }

        static void MarkActive(GameObject go, bool state, List<GameObject> changed)
        {
            go.m_ActiveInHierarchy = state;
            changed.Add(go);
            foreach (Transform child in go.transform.m_Children)
                if (child.gameObject.m_ActiveSelf && child.gameObject.m_ActiveInHierarchy != state) MarkActive(child.gameObject, state, changed);
        }

        // ---- destruction ----

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            if (obj.m_DestroyPending && delay <= 0f) return;
            if (delay <= 0f) obj.m_DestroyPending = true;
            s_DestroyQueue.Add(new KeyValuePair<Object, float>(obj, Time.time + Math.Max(0f, delay)));
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.m_Destroyed) return;
            GameObject go = obj as GameObject;
            if (go != null) { DestroyGameObject(go); return; }
            Component c = obj as Component;
            if (c != null)
            {
                if (c is Transform)
                {
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    return;
                }
                MonoBehaviour mb = c as MonoBehaviour;
                if (mb != null && mb.m_Messages != null)
                {
                    if (mb.m_OnEnableCalled) { mb.m_OnEnableCalled = false; Send(mb, mb.m_Messages.OnDisable); }
                    StopAllCoroutines(mb);
                    if (mb.m_Awoken) Send(mb, mb.m_Messages.OnDestroy);
                    ForgetBehaviour(mb);
                }
                if (!ReferenceEquals(c.m_GameObject, null)) c.m_GameObject.RemoveComponent(c);
                c.DestroyInternal();
                return;
            }
            obj.DestroyInternal();
        }

        static void DestroyGameObject(GameObject go)
        {
            if (go.m_ActiveInHierarchy)
            {
                List<GameObject> changed = new List<GameObject>();
                MarkActive(go, false, changed);
                foreach (GameObject g in changed)
                    foreach (Component c in g.ComponentsSnapshot())
                        if (c is MonoBehaviour mb && mb.m_Messages != null && mb.IsNativeAlive()) Deactivate(mb);
            }
            List<GameObject> subtree = new List<GameObject>();
            CollectSubtree(go, subtree);
            foreach (GameObject g in subtree)
            {
                foreach (Component c in g.ComponentsSnapshot())
                {
                    MonoBehaviour mb = c as MonoBehaviour;
                    if (mb != null && mb.m_Messages != null && !mb.m_Destroyed)
                    {
                        StopAllCoroutines(mb);
                        if (mb.m_Awoken) Send(mb, mb.m_Messages.OnDestroy);
                    }
                }
            }
            Transform t = go.transform;
            if (t.m_Parent != null) t.m_Parent.m_Children.Remove(t);
            else s_Roots.Remove(t);
            foreach (GameObject g in subtree)
            {
                foreach (Component c in g.m_Components)
                {
                    if (c is MonoBehaviour mb) ForgetBehaviour(mb);
                    c.DestroyInternal();
                }
                g.DestroyInternal();
            }
            s_GameObjects.RemoveAll(g => g.m_Destroyed);
        }

        static void CollectSubtree(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            foreach (Transform child in go.transform.m_Children) CollectSubtree(child.gameObject, into);
        }

        static void ForgetBehaviour(MonoBehaviour mb)
        {
            if (mb.m_UpdateCall != null) s_Updaters.Remove(mb);
            if (mb.m_LateUpdateCall != null) s_LateUpdaters.Remove(mb);
            if (mb.m_StartPending) { s_PendingStart.Remove(mb); mb.m_StartPending = false; }
        }

        static void ProcessDestroyQueue()
        {
            if (s_DestroyQueue.Count == 0) return;
            List<KeyValuePair<Object, float>> due = new List<KeyValuePair<Object, float>>();
            for (int i = 0; i < s_DestroyQueue.Count; i++)
            {
                if (s_DestroyQueue[i].Value <= Time.time) { due.Add(s_DestroyQueue[i]); s_DestroyQueue.RemoveAt(i); i--; }
            }
            foreach (KeyValuePair<Object, float> entry in due)
                if (!entry.Key.m_Destroyed) DestroyNow(entry.Key);
        }

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine c = new Coroutine(owner, routine);
            s_Coroutines.Add(c);
            Step(c);
            return c;
        }

        static void Finish(Coroutine c)
        {
            if (c.m_Done) return;
            c.m_Done = true;
            c.m_Stack.Clear();
            s_Coroutines.Remove(c);
        }

        internal static void StopCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine c in s_Coroutines.ToArray())
                if (ReferenceEquals(c.m_Owner, owner) && ReferenceEquals(c.m_Routine, routine)) Finish(c);
        }

        internal static void StopCoroutine(MonoBehaviour owner, Coroutine routine)
        {
            if (routine != null && ReferenceEquals(routine.m_Owner, owner)) Finish(routine);
        }

        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            if (s_Coroutines.Count == 0) return;
            foreach (Coroutine c in s_Coroutines.ToArray())
                if (ReferenceEquals(c.m_Owner, owner)) Finish(c);
        }

        // Runs the coroutine until it yields something that waits; nested IEnumerators run inline.
        static void Step(Coroutine c)
        {
            while (!c.m_Done)
            {
                IEnumerator top = c.m_Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e)
                {
                    Finish(c);
                    Debug.LogException(e, c.m_Owner);
                    return;
                }
                if (c.m_Done) return;
                if (!moved)
                {
                    c.m_Stack.Pop();
                    if (c.m_Stack.Count == 0) { Finish(c); ResumeWaiters(c); return; }
                    continue;
                }
                object current = top.Current;
                c.m_WaitFrame = Time.frameCount;
                c.m_WaitCoroutine = null;
                c.m_WaitOperation = null;
                if (current == null) { c.m_Wait = Coroutine.WaitKind.NextFrame; return; }
                if (current is WaitForEndOfFrame) { c.m_Wait = Coroutine.WaitKind.EndOfFrame; return; }
                if (current is WaitForSeconds seconds) { c.m_Wait = Coroutine.WaitKind.Seconds; c.m_Until = Time.time + seconds.m_Seconds; return; }
                if (current is Coroutine other)
                {
                    if (other.m_Done) continue;
                    c.m_Wait = Coroutine.WaitKind.Coroutine; c.m_WaitCoroutine = other; return;
                }
                if (current is AsyncOperation operation)
                {
                    if (operation.isDone) continue;
                    c.m_Wait = Coroutine.WaitKind.Operation; c.m_WaitOperation = operation; return;
                }
                if (current is IEnumerator nested) { c.m_Stack.Push(nested); continue; }
                c.m_Wait = Coroutine.WaitKind.NextFrame;
                return;
            }
        }

        // A coroutine that yielded another one goes on as soon as that one ends.
        static void ResumeWaiters(Coroutine finished)
        {
            foreach (Coroutine c in s_Coroutines.ToArray())
                if (!c.m_Done && c.m_Wait == Coroutine.WaitKind.Coroutine && ReferenceEquals(c.m_WaitCoroutine, finished) && OwnerRunning(c)) Step(c);
        }

        static bool OwnerRunning(Coroutine c)
        {
            MonoBehaviour owner = c.m_Owner;
            return owner.IsNativeAlive() && owner.gameObject.activeInHierarchy;
        }

        static void ResumeCoroutines(bool endOfFrame)
        {
            if (s_Coroutines.Count == 0) return;
            int frame = Time.frameCount;
            foreach (Coroutine c in s_Coroutines.ToArray())
            {
                if (c.m_Done) continue;
                if (!OwnerRunning(c)) { Finish(c); continue; }
                bool ready;
                switch (c.m_Wait)
                {
                    case Coroutine.WaitKind.EndOfFrame: ready = endOfFrame; break;
                    case Coroutine.WaitKind.NextFrame: ready = !endOfFrame && c.m_WaitFrame < frame; break;
                    case Coroutine.WaitKind.Seconds: ready = !endOfFrame && c.m_WaitFrame < frame && Time.time >= c.m_Until; break;
                    case Coroutine.WaitKind.Coroutine: ready = !endOfFrame && c.m_WaitCoroutine.m_Done; break;
                    case Coroutine.WaitKind.Operation: ready = !endOfFrame && c.m_WaitOperation.isDone; break;
                    default: ready = false; break;
                }
                if (ready) Step(c);
            }
        }

        // ---- async operations ----

        internal static void RegisterOperation(AsyncOperation operation) { s_Operations.Add(operation); }

        static void CompleteOperations()
        {
            if (s_Operations.Count == 0) return;
            foreach (AsyncOperation op in s_Operations.ToArray())
            {
                if (op.m_StartFrame >= Time.frameCount) continue;
                s_Operations.Remove(op);
                try { op.Complete(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        // ---- the frame ----

        internal static void RunFrame()
        {
            s_InFrame = true;
            s_FrameThread = Thread.CurrentThread;
            SynchronizationContext outer = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(UnitySynchronizationContext.s_Main);
            try
            {
                // The frame has no FixedUpdate, physics or rendering step. Unity runs FixedUpdate
                // and physics on a fixed timestep before Update, and renders between LateUpdate
                // and the resumption of WaitForEndOfFrame coroutines.
                Time.AdvanceFrame();
                Input.BeginFrame();
                Debug.DispatchQueued();
                CompleteOperations();

                foreach (MonoBehaviour mb in s_PendingStart.ToArray())
                {
                    if (!mb.m_StartPending) continue;
                    if (!mb.isActiveAndEnabled) { mb.m_StartPending = false; s_PendingStart.Remove(mb); continue; }
                    mb.m_StartPending = false;
                    s_PendingStart.Remove(mb);
                    mb.m_Started = true;
                    Send(mb, mb.m_Messages.Start);
                }

                foreach (MonoBehaviour mb in s_Updaters.ToArray())
                    if (mb.m_Started && !mb.m_Destroyed && mb.isActiveAndEnabled) Call(mb, mb.m_UpdateCall);

                UnitySynchronizationContext.s_Main.ExecuteTasks();
                ResumeCoroutines(false);

                foreach (MonoBehaviour mb in s_LateUpdaters.ToArray())
                    if (mb.m_Started && !mb.m_Destroyed && mb.isActiveAndEnabled) Call(mb, mb.m_LateUpdateCall);

                // Unity updates the canvases after LateUpdate, before rendering: dirty graphics rebuild their meshes.
                try { Canvas.ForceUpdateCanvases(); }
                catch (Exception e) { Debug.LogException(e); }

                ResumeCoroutines(true);
                // Queued Destroy calls take effect only after the end-of-frame coroutines above
                // have run, so those coroutines still see objects destroyed this frame as alive.
                // Unity does this destruction before rendering, so before WaitForEndOfFrame
                // resumes.
                ProcessDestroyQueue();
                Screen.ApplyPending();
            }
            finally
            {
                s_InFrame = false;
                SynchronizationContext.SetSynchronizationContext(outer);
            }
        }

        internal static void Quit()
        {
            SendToAll(t => t.OnApplicationQuit, null);
            DestroyAll();
        }

        internal static void DestroyAll()
        {
            foreach (Transform root in s_Roots.ToArray())
                if (!root.m_Destroyed && !ReferenceEquals(root.m_GameObject, null) && !root.m_GameObject.m_Destroyed) DestroyNow(root.m_GameObject);
        }

        internal static void Reset()
        {
            DestroyAll();
            s_GameObjects.Clear();
            s_Roots.Clear();
            s_Updaters.Clear();
            s_LateUpdaters.Clear();
            s_PendingStart.Clear();
            s_Coroutines.Clear();
            s_DestroyQueue.Clear();
            s_Operations.Clear();
            UnitySynchronizationContext.s_Main.Clear();
            s_QuitRequested = false;
            s_ExitCode = 0;
        }
    }
}
