// Part of the stand-in for the Unity engine (not Unity): Shader and Material as plain data (named float properties).
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();
        internal readonly Dictionary<string, float> m_Defaults = new Dictionary<string, float>();

        Shader(string name) { this.name = name; }

        public static Shader Find(string name)
        {
            Shader shader;
            if (s_Shaders.TryGetValue(name, out shader) && shader != null) return shader;
            // Any name gives a shader here, made on first request, and only "UI/Default" gets
            // default properties; Unity's Shader.Find returns null for a shader it cannot find.
            shader = new Shader(name);
            if (name == "UI/Default")
            {
                shader.m_Defaults["_StencilComp"] = 8f;
                shader.m_Defaults["_Stencil"] = 0f;
                shader.m_Defaults["_StencilOp"] = 0f;
                shader.m_Defaults["_StencilWriteMask"] = 255f;
                shader.m_Defaults["_StencilReadMask"] = 255f;
                shader.m_Defaults["_ColorMask"] = 15f;
                shader.m_Defaults["_UseUIAlphaClip"] = 0f;
            }
            s_Shaders[name] = shader;
            return shader;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, float> m_Floats = new Dictionary<string, float>();
        Shader m_Shader;

        public Material(Shader shader) { this.shader = shader; }

        public Shader shader
        {
            get { return m_Shader; }
            set
            {
                m_Shader = value;
                if (value != null) foreach (KeyValuePair<string, float> kv in value.m_Defaults) if (!m_Floats.ContainsKey(kv.Key)) m_Floats[kv.Key] = kv.Value;
            }
        }

        public string[] shaderKeywords { get; set; } = new string[0];

        public bool HasProperty(string name) { return m_Floats.ContainsKey(name) || (m_Shader != null && m_Shader.m_Defaults.ContainsKey(name)); }
        public float GetFloat(string name) { float v; return m_Floats.TryGetValue(name, out v) ? v : 0f; }
    }
}
