// Part of the stand-in for the Unity engine (not Unity): the screen, 1600x900 unless SetResolution changes it.
using System.Globalization;

namespace UnityEngine
{
    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "{0} x {1}", width, height); }
    }

    public static class Screen
    {
        public const int DefaultWidth = 1600;
        public const int DefaultHeight = 900;

        static int s_Width = DefaultWidth;
        static int s_Height = DefaultHeight;
        static FullScreenMode s_Mode = FullScreenMode.Windowed;

        public static int width { get { return s_Width; } }
        public static int height { get { return s_Height; } }

        static int s_PendingWidth, s_PendingHeight;
        static FullScreenMode s_PendingMode;
        static bool s_Pending;

        // As in Unity, a new size or mode takes effect when the current frame ends.
        public static FullScreenMode fullScreenMode
        {
            get { return s_Mode; }
            set { Request(s_Pending ? s_PendingWidth : s_Width, s_Pending ? s_PendingHeight : s_Height, value); }
        }

        // The monitor the stand-in pretends to run on.
        public static Resolution currentResolution
        {
            get { return new Resolution { width = 1920, height = 1080 }; }
        }

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            if (width <= 0 || height <= 0) return;
            Request(width, height, fullscreenMode);
        }

        static void Request(int width, int height, FullScreenMode mode)
        {
            s_PendingWidth = width;
            s_PendingHeight = height;
            s_PendingMode = mode;
            s_Pending = true;
        }

        internal static void ApplyPending()
        {
            if (!s_Pending) return;
            s_Pending = false;
            s_Width = s_PendingWidth;
            s_Height = s_PendingHeight;
            s_Mode = s_PendingMode;
        }

        internal static void Reset()
        {
            s_Pending = false;
            s_Width = DefaultWidth;
            s_Height = DefaultHeight;
            s_Mode = FullScreenMode.Windowed;
        }
    }
}
