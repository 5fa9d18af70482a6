// Part of the stand-in for the Unity engine (not Unity): the game has one scene; loading it completes on the next frame.
using UnityEngine;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene
    {
        internal string m_Name;

        public string name { get { return m_Name; } }
        public override string ToString() { return m_Name ?? ""; }
    }

    public static class SceneManager
    {
        static readonly Scene s_Active = new Scene { m_Name = "Main" };

        public static Scene GetActiveScene() { return s_Active; }

        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode) { return new AsyncOperation(null); }
    }
}
