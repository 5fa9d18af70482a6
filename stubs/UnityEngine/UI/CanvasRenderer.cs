// Part of the stand-in for Unity's UI package, not Unity: what a graphic hands to the renderer, kept as data (nothing is drawn).
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class CanvasRenderer : Component
    {
        private Color m_Color = Color.white;
        private readonly List<Material> m_Materials = new List<Material>();
        private Texture m_Texture;
        private Rect m_ClipRect;
        private bool m_RectClipping;

        public Color GetColor() { return m_Color; }
        public void SetColor(Color color) { m_Color = color; }
        public float GetAlpha() { return m_Color.a; }
        public void SetAlpha(float alpha) { m_Color.a = alpha; }

        public bool cull { get; set; }

        public int materialCount
        {
            get { return m_Materials.Count; }
            set { while (m_Materials.Count > value) m_Materials.RemoveAt(m_Materials.Count - 1); while (m_Materials.Count < value) m_Materials.Add(null); }
        }

        public void SetMaterial(Material material, int index)
        {
            if (index < 0) return;
            if (index >= materialCount) materialCount = index + 1;
            m_Materials[index] = material;
        }

        public Material GetMaterial(int index) { return index >= 0 && index < m_Materials.Count ? m_Materials[index] : null; }

        public int popMaterialCount { get; set; }

        public bool hasPopInstruction { get; set; }

        public void SetTexture(Texture texture) { m_Texture = texture; }

        public bool hasRectClipping { get { return m_RectClipping; } }

        public void EnableRectClipping(Rect rect) { m_ClipRect = rect; m_RectClipping = true; }

        public void DisableRectClipping() { m_RectClipping = false; }
    }
}
