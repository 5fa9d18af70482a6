// Part of the stand-in for the Unity engine (not Unity): finds a script's messages (Awake, Update, ...) by name, as Unity does.
using System;
using System.Collections.Concurrent;
using System.Reflection;

namespace UnityEngine
{
    internal sealed class MessageTable
    {
        static readonly ConcurrentDictionary<Type, MessageTable> s_Tables = new ConcurrentDictionary<Type, MessageTable>();

        public MethodInfo Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy;
        public MethodInfo OnApplicationFocus, OnApplicationPause, OnApplicationQuit;

        public static MessageTable For(Type type) { return s_Tables.GetOrAdd(type, t => new MessageTable(t)); }

        /// <summary>
        /// Only these ten messages are looked up, so a script's FixedUpdate, OnGUI, collision or
        /// trigger methods are never called here, whereas Unity calls them.
        /// </summary>
        MessageTable(Type type)
        {
            Awake = FindMethod(type, "Awake", 0);
            OnEnable = FindMethod(type, "OnEnable", 0);
            Start = FindMethod(type, "Start", 0);
            Update = FindMethod(type, "Update", 0);
            LateUpdate = FindMethod(type, "LateUpdate", 0);
            OnDisable = FindMethod(type, "OnDisable", 0);
            OnDestroy = FindMethod(type, "OnDestroy", 0);
            OnApplicationFocus = FindMethod(type, "OnApplicationFocus", 1);
            OnApplicationPause = FindMethod(type, "OnApplicationPause", 1);
            OnApplicationQuit = FindMethod(type, "OnApplicationQuit", 0);
        }

        // The most derived instance method of that name and arity, public or not, up to (not including) MonoBehaviour.
        internal static MethodInfo FindMethod(Type type, string name, int arity)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(flags))
                {
                    if (m.Name != name || m.IsGenericMethodDefinition) continue;
                    ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length != arity) continue;
                    if (arity == 1 && ps[0].ParameterType != typeof(bool)) continue;
                    return m;
                }
            }
            return null;
        }
    }
}
