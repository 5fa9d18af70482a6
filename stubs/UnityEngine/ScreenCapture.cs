// Part of the stand-in for the Unity engine (not Unity): screen captures. There is no renderer, so every capture is a
// blank (opaque black) frame of the screen's size.
using System;
using System.IO;

namespace UnityEngine
{
    public static class ScreenCapture
    {
        internal static readonly Color32 BlankPixel = new Color32(0, 0, 0, 255);

        static Texture2D BlankFrame()
        {
            Texture2D frame = new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false);
            Color32[] pixels = frame.RawPixels;
            for (int i = 0; i < pixels.Length; i++) pixels[i] = BlankPixel;
            return frame;
        }

        // Unity writes the file at the end of the frame; here it is written at once.
        public static void CaptureScreenshot(string filename) { CaptureScreenshot(filename, 1); }

        public static void CaptureScreenshot(string filename, int superSize)
        {
            Texture2D frame = BlankFrame();
            try
            {
                string dir = Path.GetDirectoryName(Path.GetFullPath(filename));
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllBytes(filename, frame.EncodeToPNG());
            }
            catch (Exception e) { Debug.LogError("Failed to store screen shot (" + filename + "): " + e.Message); }
            finally { Object.DestroyImmediate(frame); }
        }

        public static Texture2D CaptureScreenshotAsTexture() { return BlankFrame(); }
        public static Texture2D CaptureScreenshotAsTexture(int superSize) { return BlankFrame(); }

        public static void CaptureScreenshotIntoRenderTexture(RenderTexture renderTexture)
        {
            if (renderTexture == null) throw new ArgumentNullException("renderTexture");
            renderTexture.EnsureCreated();
            for (int i = 0; i < renderTexture.m_Pixels.Length; i++) renderTexture.m_Pixels[i] = BlankPixel;
        }
    }

    public struct RenderBuffer { }

    public class Display
    {
        static readonly Display s_Main = new Display();
        public static Display main { get { return s_Main; } }
        public RenderBuffer colorBuffer { get { return new RenderBuffer(); } }
    }
}
