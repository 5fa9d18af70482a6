// Part of the stand-in for Unity's UI package, not Unity: a Transform whose position comes from anchors, pivot and the parent's rect.
namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public enum Edge { Left = 0, Right = 1, Top = 2, Bottom = 3 }
        public enum Axis { Horizontal = 0, Vertical = 1 }

        private Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 m_AnchoredPosition = Vector2.zero;
        private Vector2 m_SizeDelta = new Vector2(100f, 100f);
        private Vector2 m_Pivot = new Vector2(0.5f, 0.5f);
        private float m_LocalZ;

        // A root Canvas drives its own transform: size, position and scale follow the screen.
        private void Drive()
        {
            if (parent != null) return;
            Canvas canvas = GetComponent<Canvas>();
            if (canvas != null) canvas.DriveRootTransform(this);
        }

        internal void SetDriven(Vector2 anchoredPosition, Vector2 sizeDelta)
        {
            m_AnchorMin = Vector2.zero; m_AnchorMax = Vector2.zero; m_Pivot = new Vector2(0.5f, 0.5f);
            m_AnchoredPosition = anchoredPosition; m_SizeDelta = sizeDelta;
        }

        public Vector2 anchorMin { get { Drive(); return m_AnchorMin; } set { m_AnchorMin = value; } }
        public Vector2 anchorMax { get { Drive(); return m_AnchorMax; } set { m_AnchorMax = value; } }
        public Vector2 anchoredPosition { get { Drive(); return m_AnchoredPosition; } set { m_AnchoredPosition = value; } }
        public Vector2 sizeDelta { get { Drive(); return m_SizeDelta; } set { m_SizeDelta = value; } }
        public Vector2 pivot { get { Drive(); return m_Pivot; } set { m_Pivot = value; } }

        public Vector3 anchoredPosition3D
        {
            get { Vector2 p = anchoredPosition; return new Vector3(p.x, p.y, m_LocalZ); }
            set { anchoredPosition = new Vector2(value.x, value.y); m_LocalZ = value.z; }
        }

        // The parent's rect in the parent's local space; a parent that is not a RectTransform gives an empty rect at its origin.
        private Rect ParentRect()
        {
            RectTransform p = parent as RectTransform;
            return p != null ? p.rect : new Rect(0f, 0f, 0f, 0f);
        }

        private Vector2 ParentSize() { Rect r = ParentRect(); return new Vector2(r.width, r.height); }

        // The point of the parent's rect that anchoredPosition is measured from: the anchors interpolated by the pivot.
        private Vector2 AnchorReference()
        {
            Rect r = ParentRect();
            Vector2 a = new Vector2(m_AnchorMin.x + (m_AnchorMax.x - m_AnchorMin.x) * m_Pivot.x, m_AnchorMin.y + (m_AnchorMax.y - m_AnchorMin.y) * m_Pivot.y);
            return new Vector2(r.xMin + r.width * a.x, r.yMin + r.height * a.y);
        }

        public Rect rect
        {
            get
            {
                Drive();
                Vector2 parentSize = ParentSize();
                float w = parentSize.x * (m_AnchorMax.x - m_AnchorMin.x) + m_SizeDelta.x;
                float h = parentSize.y * (m_AnchorMax.y - m_AnchorMin.y) + m_SizeDelta.y;
                return new Rect(-m_Pivot.x * w, -m_Pivot.y * h, w, h);
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                Drive();
                Vector2 reference = AnchorReference();
                return new Vector3(reference.x + m_AnchoredPosition.x, reference.y + m_AnchoredPosition.y, m_LocalZ);
            }
            set
            {
                Drive();
                Vector2 reference = AnchorReference();
                m_AnchoredPosition = new Vector2(value.x - reference.x, value.y - reference.y);
                m_LocalZ = value.z;
            }
        }

        public Vector2 offsetMin
        {
            get { return anchoredPosition - Vector2.Scale(sizeDelta, pivot); }
            set
            {
                Vector2 offset = value - (anchoredPosition - Vector2.Scale(sizeDelta, pivot));
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get { return anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); }
            set
            {
                Vector2 offset = value - (anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot));
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }

        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4)
            {
                Debug.LogError("Calling GetLocalCorners with an array that is null or has less than 4 elements.");
                return;
            }
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4)
            {
                Debug.LogError("Calling GetWorldCorners with an array that is null or has less than 4 elements.");
                return;
            }
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Vector2 parentSize = ParentSize();
            Vector2 delta = sizeDelta;
            float span = i == 0 ? parentSize.x * (m_AnchorMax.x - m_AnchorMin.x) : parentSize.y * (m_AnchorMax.y - m_AnchorMin.y);
            if (i == 0) delta.x = size - span; else delta.y = size - span;
            sizeDelta = delta;
        }
    }
}
