// Plain stand-in for the Unity engine: Selectable, Button and Slider.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode;
    }

    public class Selectable : EventSystems.UIBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }

        [SerializeField] bool m_Interactable = true;
        /// <summary>
        /// A plain flag here, while Unity's setter also runs the colour, sprite or animation
        /// transition.
        /// </summary>
        public bool interactable { get => m_Interactable; set => m_Interactable = value; }
        public Graphic targetGraphic;
        public Transition transition = Transition.ColorTint;
        public Navigation navigation = new Navigation { mode = Navigation.Mode.Automatic };

        /// <summary>What the EventSystem does on a click of this control.</summary>
        internal virtual void Clicked() { }
    }

    public class Button : Selectable
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }

        [SerializeField] ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }

        internal override void Clicked() => m_OnClick.Invoke();
    }

    public class Slider : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        [Serializable] public class SliderEvent : UnityEvent<float> { }

        public RectTransform fillRect, handleRect;
        public Direction direction = Direction.LeftToRight;
        [SerializeField] float m_MinValue, m_MaxValue = 1f, m_Value;
        [SerializeField] bool m_WholeNumbers;
        [SerializeField] SliderEvent m_OnValueChanged = new SliderEvent();

        public float minValue { get => m_MinValue; set { m_MinValue = value; Set(m_Value, true); } }
        public float maxValue { get => m_MaxValue; set { m_MaxValue = value; Set(m_Value, true); } }
        public bool wholeNumbers { get => m_WholeNumbers; set { m_WholeNumbers = value; Set(m_Value, true); } }
        public SliderEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public virtual float value { get => Clamp(m_Value); set => Set(value, true); }

        public float normalizedValue
        {
            get => Mathf.InverseLerp(m_MinValue, m_MaxValue, value);
            set => this.value = Mathf.Lerp(m_MinValue, m_MaxValue, value);
        }

        float Clamp(float input)
        {
            float v = Mathf.Clamp(input, Mathf.Min(m_MinValue, m_MaxValue), Mathf.Max(m_MinValue, m_MaxValue));
            return m_WholeNumbers ? Mathf.Round(v) : v;
        }

        void OnEnable() => UpdateVisuals();

        // The handle's anchors move along the slide area to show the value.
        void UpdateVisuals()
        {
            // Only the handle moves here; Unity's Slider also stretches fillRect's anchors to the
            // value.
            if (handleRect == null) return;
            float t = direction == Direction.RightToLeft || direction == Direction.TopToBottom ? 1f - normalizedValue : normalizedValue;
            bool vertical = direction == Direction.BottomToTop || direction == Direction.TopToBottom;
            Vector2 min = handleRect.anchorMin, max = handleRect.anchorMax;
            if (vertical) { min.y = max.y = t; } else { min.x = max.x = t; }
            handleRect.anchorMin = min;
            handleRect.anchorMax = max;
        }

        // As Unity: the value is kept clamped; listeners hear a change only while the slider is live.
        void Set(float input, bool notify)
        {
            float v = Clamp(input);
            if (m_Value == v) return;
            m_Value = v;
            UpdateVisuals();
            if (notify && isActiveAndEnabled) m_OnValueChanged.Invoke(v);
        }
    }
}
