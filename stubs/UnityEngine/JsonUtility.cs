// Part of the stand-in for the Unity engine (not Unity): JsonUtility with Unity's serialisation rules.
using System;

namespace UnityEngine
{
    public static class JsonUtility
    {
        public static string ToJson(object obj) { return ToJson(obj, false); }
        public static string ToJson(object obj, bool prettyPrint) { return JsonSerialization.Write(obj, prettyPrint); }
        public static T FromJson<T>(string json) { return (T)FromJson(json, typeof(T)); }
        public static object FromJson(string json, Type type) { return JsonSerialization.Read(json, type); }
        public static void FromJsonOverwrite(string json, object objectToOverwrite) { JsonSerialization.Overwrite(json, objectToOverwrite); }
    }
}
