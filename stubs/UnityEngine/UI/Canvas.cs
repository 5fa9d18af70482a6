// Part of the stand-in for Unity's UI package, not Unity: a canvas renders nothing; a root canvas sizes its RectTransform to the screen.
using UnityEngine.UI;

namespace UnityEngine
{
    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        private static int s_NextRenderOrder;

        private RenderMode m_RenderMode = RenderMode.ScreenSpaceOverlay;
        private int m_SortingOrder;
        private float m_ScaleFactor = 1f;
        private readonly int m_RenderOrder = s_NextRenderOrder++;

        public RenderMode renderMode { get { return m_RenderMode; } set { m_RenderMode = value; } }

        public bool overrideSorting { get; set; }

        public bool pixelPerfect { get; set; }

        public Camera worldCamera { get; set; }

        public int sortingLayerID { get; set; }

        // A nested canvas that does not override sorting draws with its root's order.
        public int sortingOrder
        {
            get { return isRootCanvas || overrideSorting ? m_SortingOrder : rootCanvas.sortingOrder; }
            set { m_SortingOrder = value; }
        }

        // The order the root canvases are drawn in: the order they were made.
        public int renderOrder { get { return rootCanvas.m_RenderOrder; } }

        public bool isRootCanvas { get { return ParentCanvas(this) == null; } }

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Canvas above = ParentCanvas(this); above != null; above = ParentCanvas(above)) root = above;
                return root;
            }
        }

        // A root canvas takes its scale from an enabled CanvasScaler on it; a nested canvas uses its root's scale.
        public float scaleFactor
        {
            get
            {
                if (!isRootCanvas) return rootCanvas.scaleFactor;
                CanvasScaler scaler = GetComponent<CanvasScaler>();
                if (scaler != null && scaler.isActiveAndEnabled && m_RenderMode != RenderMode.WorldSpace) return scaler.ComputeScaleFactor(this);
                return m_ScaleFactor;
            }
            set { m_ScaleFactor = Mathf.Max(0.01f, value); }
        }

        private static Canvas ParentCanvas(Canvas canvas)
        {
            for (Transform t = canvas.transform.parent; t != null; t = t.parent)
            {
                Canvas c = t.GetComponent<Canvas>();
                if (c != null && c.isActiveAndEnabled) return c;
            }
            return null;
        }

        // Screen-space root canvases cover the screen: size Screen / scaleFactor, scale scaleFactor, centred on the screen.
        internal void DriveRootTransform(RectTransform rt)
        {
            if (m_RenderMode == RenderMode.WorldSpace || !enabled || rt.parent != null) return;
            float scale = scaleFactor;
            rt.SetDriven(new Vector2(Screen.width * 0.5f, Screen.height * 0.5f), new Vector2(Screen.width / scale, Screen.height / scale));
            Vector3 s = new Vector3(scale, scale, scale);
            if (rt.localScale != s) rt.localScale = s;
        }

        // Rebuilds the meshes and materials of the graphics marked dirty since the last update; nothing is drawn.
        public static void ForceUpdateCanvases() { Graphic.UpdateCanvases(); }
    }
}
