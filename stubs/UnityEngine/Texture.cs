// Part of the stand-in for the Unity engine (not Unity): textures with real pixel arrays. Nothing is rendered:
// a render texture or a screen read gives a blank (opaque black) frame.
using System;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, BGRA32 = 14, R8 = 63 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, ARGBFloat = 11 }

    public class Texture : Object
    {
        internal int m_Width;
        internal int m_Height;

        public virtual int width { get { return m_Width; } set { throw new NotSupportedException("Texture.width can't be set on this texture type."); } }
        public virtual int height { get { return m_Height; } set { throw new NotSupportedException("Texture.height can't be set on this texture type."); } }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public class Texture2D : Texture
    {
        Color32[] m_Pixels;
        public TextureFormat format { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture dimensions must be positive.");
            m_Width = width;
            m_Height = height;
            format = textureFormat;
            // The mipChain argument is ignored, and only the full-size level is stored. In Unity,
            // passing true also allocates the smaller mip levels.
            m_Pixels = new Color32[width * height];
        }

        void Fill(Color32 c) { for (int i = 0; i < m_Pixels.Length; i++) m_Pixels[i] = c; }

        static Texture2D s_White, s_Black;

        public static Texture2D whiteTexture
        {
            get
            {
                if (s_White == null) { s_White = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" }; s_White.Fill(new Color32(255, 255, 255, 255)); }
                return s_White;
            }
        }

        int Index(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat) { x = ((x % m_Width) + m_Width) % m_Width; y = ((y % m_Height) + m_Height) % m_Height; }
            else { x = Mathf.Clamp(x, 0, m_Width - 1); y = Mathf.Clamp(y, 0, m_Height - 1); }
            return y * m_Width + x;
        }

        public Color GetPixel(int x, int y) { return m_Pixels[Index(x, y)]; }
        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= m_Width || y >= m_Height) return;
            m_Pixels[y * m_Width + x] = color;
        }

        public Color32[] GetPixels32() { return (Color32[])m_Pixels.Clone(); }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != m_Pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, m_Pixels, colors.Length);
        }

        /// <summary>
        /// Unity's Apply uploads the pixels to the GPU, but this stub has no GPU, so both overloads
        /// do nothing. GetPixel and GetPixels32 already see the changes from SetPixel and
        /// SetPixels32 without calling Apply.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }

        // There is no render target but the screen, and it is always a blank frame of the screen's size.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            int w = Mathf.RoundToInt(source.width), h = Mathf.RoundToInt(source.height);
            int sx0 = Mathf.RoundToInt(source.x), sy0 = Mathf.RoundToInt(source.y);
            for (int y = 0; y < h; y++)
            {
                int sy = sy0 + y, dy = destY + y;
                if (dy < 0 || dy >= m_Height || sy < 0 || sy >= Screen.height) continue;
                for (int x = 0; x < w; x++)
                {
                    int sx = sx0 + x, dx = destX + x;
                    if (dx < 0 || dx >= m_Width || sx < 0 || sx >= Screen.width) continue;
                    m_Pixels[dy * m_Width + dx] = ScreenCapture.BlankPixel;
                }
            }
        }

        internal Color32[] RawPixels { get { return m_Pixels; } }

        internal void SetRaw(int width, int height, Color32[] pixels)
        {
            m_Width = width;
            m_Height = height;
            m_Pixels = pixels;
        }
    }

    public class RenderTexture : Texture
    {
        internal Color32[] m_Pixels;
        bool m_Created;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            m_Width = width;
            m_Height = height;
            this.depth = depth;
            this.format = format;
        }

        /// <summary>
        /// Unity will not resize a render texture that is already created. Here the size can be
        /// changed at any time, and the pixel array keeps its old length until Create runs again.
        /// </summary>
        public override int width { get { return m_Width; } set { m_Width = value; } }
        public override int height { get { return m_Height; } set { m_Height = value; } }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }

        public bool Create()
        {
            if (m_Width <= 0 || m_Height <= 0) return false;
            m_Pixels = new Color32[m_Width * m_Height];
            m_Created = true;
            return true;
        }

        public void Release()
        {
            m_Pixels = null;
            m_Created = false;
        }

        internal void EnsureCreated() { if (!m_Created) Create(); }
    }
}
