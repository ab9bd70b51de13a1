// Plain stand-in for the Unity engine: RectTransform layout (anchors, pivot, size) and its rect.
namespace UnityEngine
{
    public partial class RectTransform
    {
        Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f), m_AnchorMax = new Vector2(0.5f, 0.5f);
        Vector2 m_AnchoredPosition, m_SizeDelta = new Vector2(100f, 100f), m_Pivot = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMin { get => m_AnchorMin; set => m_AnchorMin = value; }
        public Vector2 anchorMax { get => m_AnchorMax; set => m_AnchorMax = value; }
        public Vector2 anchoredPosition { get => m_AnchoredPosition; set => m_AnchoredPosition = value; }
        public Vector2 sizeDelta { get => m_SizeDelta; set => m_SizeDelta = value; }
        public Vector2 pivot { get => m_Pivot; set => m_Pivot = value; }

        public Vector2 offsetMin
        {
            get => m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                m_SizeDelta -= offset;
                m_AnchoredPosition += Vector2.Scale(offset, Vector2.one - m_Pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                m_SizeDelta += offset;
                m_AnchoredPosition += Vector2.Scale(offset, m_Pivot);
            }
        }

        /// <summary>The rectangle in its own space, around the pivot.</summary>
        public Rect rect
        {
            get
            {
                Vector2 size = CanvasRect().size;
                return new Rect(-size.x * m_Pivot.x, -size.y * m_Pivot.y, size.x, size.y);
            }
        }

        bool IsRootCanvas()
        {
            Canvas canvas = GetComponent<Canvas>();
            return canvas != null && (!(parent is RectTransform) || parent.GetComponentInParent<Canvas>(true) == null);
        }

        /// <summary>The rectangle in the root canvas's units (origin at its lower left corner).
        /// A root canvas covers the screen divided by its scale factor.</summary>
        internal Rect CanvasRect()
        {
            // A root canvas covers the screen here whatever its renderMode, unlike Unity, where a
            // world-space canvas keeps its own size.
            if (IsRootCanvas())
            {
                float scale = GetComponent<Canvas>().scaleFactor;
                return new Rect(0f, 0f, Screen.width / scale, Screen.height / scale);
            }
            if (!(parent is RectTransform p)) return new Rect(-Vector2.Scale(m_SizeDelta, m_Pivot), m_SizeDelta);
            Rect outer = p.CanvasRect();
            Vector2 size = Vector2.Scale(outer.size, m_AnchorMax - m_AnchorMin) + m_SizeDelta;
            Vector2 at = outer.min + Vector2.Scale(outer.size, m_AnchorMin + Vector2.Scale(m_AnchorMax - m_AnchorMin, m_Pivot)) + m_AnchoredPosition;
            return new Rect(at - Vector2.Scale(size, m_Pivot), size);
        }

        /// <summary>The rectangle in screen pixels, scaled by the root canvas's scale factor.</summary>
        internal Rect ScreenRect()
        {
            // Only anchors, sizes and positions count here: localScale and rotation, which Unity
            // applies, play no part.
            Rect r = CanvasRect();
            Canvas root = RootCanvas();
            float scale = root != null ? root.scaleFactor : 1f;
            return new Rect(r.position * scale, r.size * scale);
        }

        internal Canvas RootCanvas()
        {
            Canvas found = null;
            for (Transform t = this; t != null; t = t.parent)
                if (t.GetComponent<Canvas>() is Canvas c) found = c;
            return found;
        }
    }
}
