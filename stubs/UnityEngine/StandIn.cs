// Part of the stand-in for the Unity engine (not Unity): the entry into the headless frame loop, for the player and tests.
using System;

namespace UnityEngine
{
    public static class StandIn
    {
        // True once Application.Quit was called.
        public static bool QuitRequested { get { return PlayerLoop.s_QuitRequested; } }

        // The code given to Application.Quit.
        public static int ExitCode { get { return PlayerLoop.s_ExitCode; } }

        // Runs n frames, stopping early after the frame in which Application.Quit was called.
        public static void RunFrames(int n)
        {
            for (int i = 0; i < n && !PlayerLoop.s_QuitRequested; i++) PlayerLoop.RunFrame();
        }

        // Runs frames until Application.Quit, then quits as a player does (OnApplicationQuit, then every object is
        // destroyed with OnDisable/OnDestroy, PlayerPrefs saved) and returns the exit code. maxFrames <= 0 means no cap;
        // reaching the cap throws a TimeoutException.
        public static int RunUntilQuit(int maxFrames)
        {
            int frames = 0;
            while (!PlayerLoop.s_QuitRequested)
            {
                if (maxFrames > 0 && frames >= maxFrames)
                    throw new TimeoutException("Application.Quit was not called within " + maxFrames + " frames.");
                PlayerLoop.RunFrame();
                frames++;
            }
            PlayerLoop.Quit();
            PlayerPrefs.SaveIfLoaded();
            return PlayerLoop.s_ExitCode;
        }

        // Sends OnApplicationFocus(focused) to every active script, as when the window gains or loses focus.
        public static void SetFocus(bool focused)
        {
            Application.isFocused = focused;
            PlayerLoop.SendToAll(t => t.OnApplicationFocus, focused);
        }

        // Sends OnApplicationPause(paused) to every active script.
        public static void SetPause(bool paused) { PlayerLoop.SendToAll(t => t.OnApplicationPause, paused); }

        // Destroys every object and resets the clock, quit state, log subscribers, input, screen, application settings,
        // loaded resources and in-memory PlayerPrefs, so tests can run one after another in one process.
        public static void Reset()
        {
            PlayerLoop.Reset();
            Time.Reset();
            Input.Reset();
            Screen.Reset();
            PlayerPrefs.Reset();
            Resources.Reset();
            Debug.Reset();
            Application.Reset();
        }
    }
}
