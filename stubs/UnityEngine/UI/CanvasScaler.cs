// Part of the stand-in for Unity's UI package, not Unity: the scale of a root canvas from the screen size.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    [DisallowMultipleComponent]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }

        private const float kLogBase = 2f;

        private float m_MatchWidthOrHeight;

        public ScaleMode uiScaleMode { get; set; } = ScaleMode.ConstantPixelSize;
        public float scaleFactor { get; set; } = 1f;
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode { get; set; } = ScreenMatchMode.MatchWidthOrHeight;
        public float matchWidthOrHeight { get { return m_MatchWidthOrHeight; } set { m_MatchWidthOrHeight = Mathf.Clamp01(value); } }

        // Constant pixel size uses scaleFactor; scale-with-screen-size compares the screen with the reference resolution,
        // matching width and height on a logarithmic scale weighted by matchWidthOrHeight (or expanding or shrinking).
        internal float ComputeScaleFactor(Canvas canvas)
        {
            // The canvas is never read, so world-space canvases take this path too; Unity handles
            // those apart, through dynamic pixels per unit.
            switch (uiScaleMode)
            {
                case ScaleMode.ScaleWithScreenSize:
                {
                    Vector2 screenSize = new Vector2(Screen.width, Screen.height);
                    float scale = 0f;
                    switch (screenMatchMode)
                    {
                        case ScreenMatchMode.MatchWidthOrHeight:
                        {
                            float logWidth = Mathf.Log(screenSize.x / referenceResolution.x, kLogBase);
                            float logHeight = Mathf.Log(screenSize.y / referenceResolution.y, kLogBase);
                            float logWeightedAverage = Mathf.Lerp(logWidth, logHeight, m_MatchWidthOrHeight);
                            scale = Mathf.Pow(kLogBase, logWeightedAverage);
                            break;
                        }
                        case ScreenMatchMode.Expand:
                            scale = Mathf.Min(screenSize.x / referenceResolution.x, screenSize.y / referenceResolution.y);
                            break;
                        case ScreenMatchMode.Shrink:
                            scale = Mathf.Max(screenSize.x / referenceResolution.x, screenSize.y / referenceResolution.y);
                            break;
                    }
                    return scale;
                }
                // ConstantPhysicalSize also lands here and returns scaleFactor, while Unity
                // derives that mode's scale from Screen.dpi.
                default:
                    return scaleFactor;
            }
        }
    }
}
