// Part of the stand-in for the Unity engine (not Unity): Resources, read from the folder "Resources" beside the running
// assembly (src/Resources is copied there by the build). A path names a file without its extension.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        readonly byte[] m_Bytes;

        public TextAsset() : this("") { }
        public TextAsset(string text) { m_Bytes = Encoding.UTF8.GetBytes(text ?? ""); }
        internal TextAsset(byte[] bytes, string name) { m_Bytes = bytes; this.name = name; }

        public string text
        {
            get
            {
                int start = m_Bytes.Length >= 3 && m_Bytes[0] == 0xEF && m_Bytes[1] == 0xBB && m_Bytes[2] == 0xBF ? 3 : 0;
                return Encoding.UTF8.GetString(m_Bytes, start, m_Bytes.Length - start);
            }
        }

        public byte[] bytes { get { return (byte[])m_Bytes.Clone(); } }
        public override string ToString() { return text; }
    }

    public static class Resources
    {
        static readonly string[] TextExtensions = { ".json", ".txt", ".bytes", ".csv", ".xml", ".html", ".htm", ".yaml", ".fnt" };
        static readonly string[] ImageExtensions = { ".png" };
        static readonly Dictionary<string, Object> s_Loaded = new Dictionary<string, Object>();

        static string Root() { return Path.Combine(AppContext.BaseDirectory, "Resources"); }

        static string FindFile(string path, string[] extensions)
        {
            string root = Root();
            if (!Directory.Exists(root) || string.IsNullOrEmpty(path)) return null;
            string stem = Path.Combine(root, path.Replace('\\', '/').TrimStart('/'));
            string dir = Path.GetDirectoryName(stem), name = Path.GetFileName(stem);
            if (!Directory.Exists(dir)) return null;
            foreach (string file in Directory.GetFiles(dir))
            {
                if (file.EndsWith(".meta", StringComparison.OrdinalIgnoreCase)) continue;
                if (!string.Equals(Path.GetFileNameWithoutExtension(file), name, StringComparison.Ordinal)) continue;
                if (extensions == null) return file;
                foreach (string ext in extensions) if (string.Equals(Path.GetExtension(file), ext, StringComparison.OrdinalIgnoreCase)) return file;
            }
            return null;
        }

        public static T Load<T>(string path) where T : Object { return Load(path, typeof(T)) as T; }

        public static Object Load(string path, Type systemTypeInstance)
        {
            string key = systemTypeInstance.FullName + "|" + path;
            Object cached;
            if (s_Loaded.TryGetValue(key, out cached) && cached != null) return cached;
            Object loaded = LoadUncached(path, systemTypeInstance);
            if (loaded != null) s_Loaded[key] = loaded;
            return loaded;
        }

        static Object LoadUncached(string path, Type type)
        {
            if (type == typeof(TextAsset) || type == typeof(Object))
            {
                string file = FindFile(path, TextExtensions);
                if (file != null) return new TextAsset(File.ReadAllBytes(file), Path.GetFileName(path));
                if (type == typeof(TextAsset)) return null;
            }
            if (type == typeof(Texture2D) || type == typeof(Texture) || type == typeof(Object))
            {
                string file = FindFile(path, ImageExtensions);
                return file == null ? null : LoadTexture(file, Path.GetFileName(path));
            }
            // Font and AudioClip take only the file's name and read none of its contents, unlike
            // Unity, which loads the asset's data.
            if (type == typeof(Font))
            {
                string file = FindFile(path, null);
                return file == null ? null : new Font(Path.GetFileName(path));
            }
            if (type == typeof(AudioClip))
            {
                string file = FindFile(path, null);
                return file == null ? null : new AudioClip(Path.GetFileName(path));
            }
            // Any other type gives null here, while Unity loads many more asset types.
            return null;
        }

        static Texture2D LoadTexture(string file, string name)
        {
            byte[] data = File.ReadAllBytes(file);
            int w, h;
            Color32[] pixels = ImageConversion.DecodePng(data, out w, out h);
            if (pixels == null)
            {
                if (!ImageConversion.ReadPngSize(data, out w, out h)) return null;
                pixels = new Color32[w * h];
            }
            Texture2D texture = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = name };
            texture.SetRaw(w, h, pixels);
            return texture;
        }

        public static T GetBuiltinResource<T>(string path) where T : Object { return GetBuiltinResource(typeof(T), path) as T; }

        public static Object GetBuiltinResource(Type type, string path)
        {
            if (type == typeof(Font) && (path == "Arial.ttf" || path == "LegacyRuntime.ttf"))
            {
                string key = "builtin|" + path;
                Object cached;
                if (s_Loaded.TryGetValue(key, out cached) && cached != null) return cached;
                Font font = new Font(Path.GetFileNameWithoutExtension(path));
                s_Loaded[key] = font;
                return font;
            }
            return null;
        }

        internal static void Reset() { s_Loaded.Clear(); }
    }
}
