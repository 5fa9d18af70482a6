// Part of the stand-in for Unity's UI package, not Unity: a scrollbar whose value and size place its handle.
using UnityEngine.Events;

namespace UnityEngine.UI
{
    /// <summary>
    /// Dragging the handle, clicking the track and move events never change the value in this stub,
    /// unlike Unity's Scrollbar, which handles all three.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }

        [System.Serializable]
        public class ScrollEvent : UnityEvent<float> { }

        private RectTransform m_HandleRect;
        private Direction m_Direction = Direction.LeftToRight;
        private float m_Value;
        private float m_Size = 0.2f;
        private int m_NumberOfSteps;
        private ScrollEvent m_OnValueChanged = new ScrollEvent();

        public RectTransform handleRect { get { return m_HandleRect; } set { m_HandleRect = value; UpdateVisuals(); } }

        public Direction direction { get { return m_Direction; } set { m_Direction = value; UpdateVisuals(); } }

        public float value
        {
            get
            {
                float v = m_Value;
                if (m_NumberOfSteps > 1) v = Mathf.Round(v * (m_NumberOfSteps - 1)) / (m_NumberOfSteps - 1);
                return v;
            }
            set { Set(value, true); }
        }

        public void SetValueWithoutNotify(float input) { Set(input, false); }

        public float size { get { return m_Size; } set { m_Size = Mathf.Clamp01(value); UpdateVisuals(); } }

        public int numberOfSteps { get { return m_NumberOfSteps; } set { m_NumberOfSteps = value; Set(m_Value, true); UpdateVisuals(); } }

        public ScrollEvent onValueChanged { get { return m_OnValueChanged; } set { m_OnValueChanged = value; } }

        private bool reverseValue { get { return m_Direction == Direction.RightToLeft || m_Direction == Direction.TopToBottom; } }

        private int axis { get { return m_Direction == Direction.LeftToRight || m_Direction == Direction.RightToLeft ? 0 : 1; } }

        private void Set(float input, bool sendCallback)
        {
            float currentValue = m_Value;
            m_Value = Mathf.Clamp01(input);
            if (currentValue == value) return;
            UpdateVisuals();
            if (sendCallback) m_OnValueChanged.Invoke(value);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            Set(m_Value, false);
            UpdateVisuals();
        }

        // The handle covers size of the track, moved along it by value.
        private void UpdateVisuals()
        {
            if (m_HandleRect == null) return;
            Vector2 anchorMin = Vector2.zero, anchorMax = Vector2.one;
            float movement = Mathf.Clamp01(value) * (1f - size);
            if (reverseValue)
            {
                if (axis == 0) { anchorMin.x = 1f - movement - size; anchorMax.x = 1f - movement; }
                else { anchorMin.y = 1f - movement - size; anchorMax.y = 1f - movement; }
            }
            else
            {
                if (axis == 0) { anchorMin.x = movement; anchorMax.x = movement + size; }
                else { anchorMin.y = movement; anchorMax.y = movement + size; }
            }
            m_HandleRect.anchorMin = anchorMin;
            m_HandleRect.anchorMax = anchorMax;
        }
    }
}
