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
        internal const string SceneName = "Main";
        static readonly Scene s_Active = new Scene { m_Name = SceneName };

        public static Scene GetActiveScene() { return s_Active; }

        public static AsyncOperation LoadSceneAsync(string sceneName) { return LoadSceneAsync(sceneName, LoadSceneMode.Single); }
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) { return new AsyncOperation(null); }
    }
}
