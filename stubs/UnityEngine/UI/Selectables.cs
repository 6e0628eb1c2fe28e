// Stand-in for Unity's selectable UI controls: Button, Scrollbar, ScrollRect, with working events.
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public ColorBlock colors { get; set; } = new ColorBlock { normalColor = Color.white, highlightedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f) };
    }

    public class Button : Selectable
    {
        public UnityEvent onClick { get; set; } = new UnityEvent();
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }

        private float m_value, m_size = 0.2f;

        public Direction direction { get; set; }
        public int numberOfSteps { get; set; }
        public float size { get => m_size; set => m_size = Mathf.Clamp01(value); }
        public UnityEvent<float> onValueChanged { get; set; } = new UnityEvent<float>();

        // Snaps to numberOfSteps (when more than 1); a change raises onValueChanged.
        public float value
        {
            get => numberOfSteps > 1 ? Mathf.Round(m_value * (numberOfSteps - 1)) / (numberOfSteps - 1) : m_value;
            set
            {
                float old = this.value;
                m_value = Mathf.Clamp01(value);
                if (this.value != old) onValueChanged.Invoke(this.value);
            }
        }
    }

    // No content is moved: the vertical position is a value that the vertical scrollbar drives and follows
    // (hooked when set and again on enable, as a copy has no runtime listeners).
    public class ScrollRect : UIBehaviour
    {
        private Scrollbar m_verticalScrollbar;
        private float m_verticalNormalizedPosition;

        public bool vertical { get; set; } = true;

        public Scrollbar verticalScrollbar
        {
            get => m_verticalScrollbar;
            set
            {
                if (m_verticalScrollbar != null) m_verticalScrollbar.onValueChanged.RemoveListener(SetVerticalNormalizedPosition);
                m_verticalScrollbar = value;
                if (value != null) value.onValueChanged.AddListener(SetVerticalNormalizedPosition);
            }
        }

        public float verticalNormalizedPosition
        {
            get => m_verticalNormalizedPosition;
            set
            {
                m_verticalNormalizedPosition = Mathf.Clamp01(value);
                if (m_verticalScrollbar != null) m_verticalScrollbar.value = m_verticalNormalizedPosition;
            }
        }

        private void OnEnable() => verticalScrollbar = m_verticalScrollbar;
        private void SetVerticalNormalizedPosition(float value) => verticalNormalizedPosition = value;
    }
}
