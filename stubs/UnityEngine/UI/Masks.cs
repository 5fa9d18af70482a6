// Part of the stand-in for Unity's UI package, not Unity: masks. Nothing is drawn, so they only clip raycasts and mark
// the renderers they clip.
namespace UnityEngine.UI
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public class Mask : EventSystems.UIBehaviour, ICanvasRaycastFilter, IMaterialModifier
    {
        private RectTransform m_RectTransform;

        public RectTransform rectTransform { get { if (m_RectTransform == null) m_RectTransform = transform as RectTransform; return m_RectTransform; } }

        public virtual bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera)
        {
            if (!isActiveAndEnabled) return true;
            return RectTransformUtility.RectangleContainsScreenPoint(rectTransform, sp, eventCamera);
        }

        // No stencil is modelled, so the material stays as it is.
        public virtual Material GetModifiedMaterial(Material baseMaterial) { return baseMaterial; }
    }

    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : EventSystems.UIBehaviour, ICanvasRaycastFilter
    {
        private RectTransform m_RectTransform;

        public RectTransform rectTransform { get { if (m_RectTransform == null) m_RectTransform = transform as RectTransform; return m_RectTransform; } }

        public Vector4 padding { get; set; }

        // The transform of the canvas the clip rect is measured in.
        internal Transform canvasTransform
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null && c.isActiveAndEnabled) return c.rootCanvas.transform;
                }
                return null;
            }
        }

        // The padded mask rect in the root canvas's space.
        public Rect canvasRect
        {
            get
            {
                Rect r = CanvasRectOf(rectTransform, canvasTransform);
                Vector4 p = padding;
                return Rect.MinMaxRect(r.xMin + p.x, r.yMin + p.y, r.xMax - p.z, r.yMax - p.w);
            }
        }

        internal static Rect CanvasRectOf(RectTransform rt, Transform canvasSpace)
        {
            Vector3[] corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            float xMin = float.PositiveInfinity, yMin = float.PositiveInfinity, xMax = float.NegativeInfinity, yMax = float.NegativeInfinity;
            for (int i = 0; i < 4; i++)
            {
                Vector3 p = canvasSpace != null ? canvasSpace.InverseTransformPoint(corners[i]) : corners[i];
                xMin = Mathf.Min(xMin, p.x); yMin = Mathf.Min(yMin, p.y); xMax = Mathf.Max(xMax, p.x); yMax = Mathf.Max(yMax, p.y);
            }
            return Rect.MinMaxRect(xMin, yMin, xMax, yMax);
        }

        // The nearest enabled RectMask2D above a clippable object (not on the object itself), unless a canvas that
        // overrides sorting lies between them.
        internal static RectMask2D FindClipper(Transform clippable)
        {
            for (Transform t = clippable.parent; t != null; t = t.parent)
            {
                RectMask2D mask = t.GetComponent<RectMask2D>();
                if (mask != null && mask.isActiveAndEnabled) return mask;
                Canvas c = t.GetComponent<Canvas>();
                if (c != null && c.overrideSorting) return null;
            }
            return null;
        }

        public virtual bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera)
        {
            if (!isActiveAndEnabled) return true;
            Vector2 local;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, sp, eventCamera, out local)) return false;
            Rect r = rectTransform.rect;
            Vector4 p = padding;
            return Rect.MinMaxRect(r.xMin + p.x, r.yMin + p.y, r.xMax - p.z, r.yMax - p.w).Contains(local);
        }
    }
}
