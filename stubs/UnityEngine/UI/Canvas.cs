// Plain stand-in for the Unity engine: Canvas, CanvasScaler and GraphicRaycaster.
using System;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    [Flags]
    public enum AdditionalCanvasShaderChannels { None = 0, TexCoord1 = 1, TexCoord2 = 2, TexCoord3 = 4, Normal = 8, Tangent = 16 }

    [RequireComponent(typeof(RectTransform)), DisallowMultipleComponent]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder;
        public AdditionalCanvasShaderChannels additionalShaderChannels;

        /// <summary>From the CanvasScaler beside it, else 1.</summary>
        public float scaleFactor => GetComponent<UI.CanvasScaler>() is UI.CanvasScaler s ? s.ScaleFactor() : 1f;
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : EventSystems.UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }

        public ScaleMode uiScaleMode = ScaleMode.ConstantPixelSize;
        public Vector2 referenceResolution = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode = ScreenMatchMode.MatchWidthOrHeight;
        public float matchWidthOrHeight;
        public float scaleFactor = 1f;

        internal float ScaleFactor()
        {
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return scaleFactor;
            float w = Screen.width / Mathf.Max(1f, referenceResolution.x), h = Screen.height / Mathf.Max(1f, referenceResolution.y);
            switch (screenMatchMode)
            {
                case ScreenMatchMode.Expand: return Mathf.Min(w, h);
                case ScreenMatchMode.Shrink: return Mathf.Max(w, h);
                // The ConstantPhysicalSize mode returns the scaleFactor field here, unlike Unity,
                // which derives the scale from Screen.dpi.
                default: return Mathf.Pow(2f, Mathf.Lerp(Mathf.Log(w, 2f), Mathf.Log(h, 2f), matchWidthOrHeight));
            }
        }
    }

    /// <summary>
    /// An empty marker in this stub, while Unity's GraphicRaycaster performs the raycast itself.
    /// </summary>
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : EventSystems.UIBehaviour { }
}
