// Part of the stand-in for the Unity engine (not Unity): the base of every engine object, with Unity's "fake null".
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }

    public class Object
    {
        static int s_NextInstanceId = -1000;

        readonly int m_InstanceId;
        string m_Name;
        internal bool m_Destroyed;
        internal bool m_DestroyPending;

        public Object()
        {
            m_InstanceId = System.Threading.Interlocked.Add(ref s_NextInstanceId, -2);
            m_Name = "";
        }

        public virtual string name
        {
            get { return m_Name; }
            set { m_Name = value ?? ""; }
        }

        public int GetInstanceID() { return m_InstanceId; }

        // Alive in the engine's sense: created by the engine and not destroyed.
        internal virtual bool IsNativeAlive() { return !m_Destroyed; }

        static bool IsNullOrDead(Object o) { return ReferenceEquals(o, null) || !o.IsNativeAlive(); }

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = ReferenceEquals(x, null), yNull = ReferenceEquals(y, null);
            if (xNull && yNull) return true;
            if (yNull) return !x.IsNativeAlive();
            if (xNull) return !y.IsNativeAlive();
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) { return !(x == y); }

        public static implicit operator bool(Object exists) { return !IsNullOrDead(exists); }

        public override bool Equals(object other)
        {
            Object o = other as Object;
            if (o == null && other != null && !(other is Object)) return false;
            return this == o;
        }

        public override int GetHashCode() { return m_InstanceId; }

        public override string ToString() { return IsNativeAlive() ? name + " (" + GetType().FullName + ")" : "null"; }

        public static void Destroy(Object obj) { Destroy(obj, 0f); }

        public static void Destroy(Object obj, float t)
        {
            if (IsNullOrDead(obj)) return;
            PlayerLoop.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj) { DestroyImmediate(obj, false); }

        /// <summary>
        /// allowDestroyingAssets is ignored here, and nothing is treated as an asset; Unity refuses
        /// to destroy an asset unless this argument is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsNullOrDead(obj)) return;
            PlayerLoop.DestroyNow(obj);
        }

        // Called by the loop when the object is really destroyed.
        internal virtual void DestroyInternal() { m_Destroyed = true; }

        static IEnumerable<Object> LiveObjectsOfType(Type type, bool includeInactive)
        {
            if (typeof(GameObject).IsAssignableFrom(type))
            {
                foreach (GameObject go in PlayerLoop.AllGameObjects())
                    if (includeInactive || go.activeInHierarchy) yield return go;
                yield break;
            }
            foreach (GameObject go in PlayerLoop.AllGameObjects())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                foreach (Component c in go.m_Components.ToArray())
                    if (type.IsInstanceOfType(c) && c.IsNativeAlive()) yield return c;
            }
        }

        public static T FindObjectOfType<T>() where T : Object { return (T)LiveObjectsOfType(typeof(T), false).FirstOrDefault(); }
        public static T[] FindObjectsOfType<T>() where T : Object { return LiveObjectsOfType(typeof(T), false).Cast<T>().ToArray(); }
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object { return LiveObjectsOfType(typeof(T), includeInactive).Cast<T>().ToArray(); }
        public static T FindAnyObjectByType<T>() where T : Object { return FindObjectOfType<T>(); }
        public static T FindFirstObjectByType<T>() where T : Object { return FindObjectOfType<T>(); }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            T[] found = FindObjectsOfType<T>();
            if (sortMode == FindObjectsSortMode.InstanceID) Array.Sort(found, (a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            return found;
        }
    }
}
