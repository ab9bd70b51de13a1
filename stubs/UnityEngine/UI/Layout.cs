// Plain stand-in for the Unity engine: layout components. A plain layout pass (Run) places the UI
// before a raycast reads its rects: top down, a PreferredSize fitter sizes its object, then a
// horizontal or vertical group places its active children at their preferred sizes, with padding,
// spacing and childAlignment. No force-expand, no min or flexible sizes.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    [Serializable]
    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : EventSystems.UIBehaviour
    {
        public float preferredWidth = -1f, preferredHeight = -1f;
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : EventSystems.UIBehaviour
    {
        public RectOffset padding = new RectOffset();
        public TextAnchor childAlignment = TextAnchor.UpperLeft;

        /// <summary>The layout pass over an active hierarchy, parents before their children.</summary>
        internal static void Run(Transform t)
        {
            if (!t.gameObject.activeInHierarchy) return;
            if (t is RectTransform rect)
            {
                ContentSizeFitter fit = t.GetComponent<ContentSizeFitter>();
                if (fit != null && fit.isActiveAndEnabled)
                    rect.sizeDelta = new Vector2(
                        fit.horizontalFit == ContentSizeFitter.FitMode.PreferredSize ? Preferred(rect, 0) : rect.sizeDelta.x,
                        fit.verticalFit == ContentSizeFitter.FitMode.PreferredSize ? Preferred(rect, 1) : rect.sizeDelta.y);
                if (Group(rect) is HorizontalOrVerticalLayoutGroup group) group.Place(rect);
            }
            for (int i = 0; i < t.childCount; i++) Run(t.GetChild(i));
        }

        static HorizontalOrVerticalLayoutGroup Group(RectTransform rect) =>
            rect.GetComponent<HorizontalOrVerticalLayoutGroup>() is HorizontalOrVerticalLayoutGroup g && g.isActiveAndEnabled ? g : null;

        /// <summary>A LayoutElement's preferred size, else a group's, else the rect's current size.</summary>
        internal static float Preferred(RectTransform rect, int axis)
        {
            LayoutElement element = rect.GetComponent<LayoutElement>();
            float set = element == null || !element.isActiveAndEnabled ? -1f : axis == 0 ? element.preferredWidth : element.preferredHeight;
            if (set >= 0f) return set;
            if (Group(rect) is HorizontalOrVerticalLayoutGroup group) return group.PreferredSize(axis);
            return axis == 0 ? rect.rect.width : rect.rect.height;
        }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing;
        public bool childForceExpandWidth = true, childForceExpandHeight = true;
        public bool childControlWidth = true, childControlHeight = true;

        int Main => this is HorizontalLayoutGroup ? 0 : 1;
        float Pad(int axis) => axis == 0 ? padding.left + padding.right : padding.top + padding.bottom;

        List<RectTransform> Children()
        {
            List<RectTransform> children = new List<RectTransform>();
            for (int i = 0; i < transform.childCount; i++)
                if (transform.GetChild(i) is RectTransform child && child.gameObject.activeInHierarchy) children.Add(child);
            return children;
        }

        float ChildSize(RectTransform child, int axis) =>
            (axis == 0 ? childControlWidth : childControlHeight) ? Preferred(child, axis) : axis == 0 ? child.rect.width : child.rect.height;

        /// <summary>Padding plus the children and the spacing between them along the group's axis,
        /// or the largest child across it.</summary>
        internal float PreferredSize(int axis)
        {
            List<RectTransform> children = Children();
            float total = axis == Main ? spacing * Mathf.Max(0, children.Count - 1) : 0f;
            foreach (RectTransform child in children)
                total = axis == Main ? total + ChildSize(child, axis) : Mathf.Max(total, ChildSize(child, axis));
            return total + Pad(axis);
        }

        /// <summary>One child after the other from the aligned start (left to right, top to bottom),
        /// each anchored at the group's top left as uGUI leaves it.</summary>
        internal void Place(RectTransform rect)
        {
            // childAlignment as fractions of the free space: left to right, top to bottom.
            Vector2 align = new Vector2((int)childAlignment % 3 * 0.5f, (int)childAlignment / 3 * 0.5f);
            Vector2 inner = rect.rect.size - new Vector2(Pad(0), Pad(1));
            float content = PreferredSize(Main) - Pad(Main), along = 0f;
            foreach (RectTransform child in Children())
            {
                Vector2 size = new Vector2(ChildSize(child, 0), ChildSize(child, 1));
                Vector2 used = Main == 0 ? new Vector2(content, size.y) : new Vector2(size.x, content);
                Vector2 start = new Vector2(padding.left, padding.top) + Vector2.Scale(inner - used, align)
                    + (Main == 0 ? new Vector2(along, 0f) : new Vector2(0f, along));
                child.anchorMin = child.anchorMax = new Vector2(0f, 1f);
                child.sizeDelta = size;
                child.anchoredPosition = new Vector2(start.x + size.x * child.pivot.x, -start.y - size.y * (1f - child.pivot.y));
                along += (Main == 0 ? size.x : size.y) + spacing;
            }
        }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : EventSystems.UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit, verticalFit;
    }
}
