// Plain stand-in for the Unity engine: the EventSystem, its input modules and UI raycasts.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public class BaseEventData
    {
        /// <summary>
        /// The event system is ignored here, unlike Unity's BaseEventData, which keeps it.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public Vector2 position;
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
    }

    public struct RaycastResult
    {
        public GameObject gameObject;
        public int sortingOrder, index;
        public Vector2 screenPosition;
    }

    [RequireComponent(typeof(EventSystem))]
    public abstract class BaseInputModule : UIBehaviour { }

    public class StandaloneInputModule : BaseInputModule { }

    [DisallowMultipleComponent]
    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> live = new List<EventSystem>();

        /// <summary>The first enabled event system.</summary>
        public static EventSystem current => live.Count > 0 ? live[0] : null;

        internal static void ResetStatics() => live.Clear();

        void OnEnable() { if (!live.Contains(this)) live.Add(this); }
        void OnDisable() => live.Remove(this);

        /// <summary>Active raycast-target graphics on screen-space canvases with a GraphicRaycaster
        /// whose screen rectangle, after the layout pass, holds the position, topmost first.</summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            // Unlike Unity, which asks each raycaster and also sorts by sorting layer and depth,
            // this stub skips world-space canvases, runs LayoutGroup.Run on each root first, and
            // sorts only by sorting order and then draw order.
            raycastResults.Clear();
            List<(Graphic graphic, int order, int draw)> hits = new List<(Graphic, int, int)>();
            foreach (GameObject go in Engine.objects.ToArray())
            {
                if (go.destroyed || go.IsAsset || !go.activeInHierarchy || go.transform.parent != null) continue;
                LayoutGroup.Run(go.transform);
                int draw = 0;
                foreach (Transform t in Walk(go.transform))
                {
                    Graphic graphic = t.GetComponent<Graphic>();
                    if (graphic == null || !graphic.isActiveAndEnabled || !graphic.raycastTarget || !(t is RectTransform rect)) continue;
                    Canvas canvas = rect.RootCanvas();
                    if (canvas == null || !canvas.isActiveAndEnabled || canvas.renderMode == RenderMode.WorldSpace) continue;
                    GraphicRaycaster raycaster = canvas.GetComponent<GraphicRaycaster>();
                    if (raycaster == null || !raycaster.isActiveAndEnabled) continue;
                    if (rect.ScreenRect().Contains(eventData.position)) hits.Add((graphic, canvas.sortingOrder, draw++));
                }
            }
            // Drawn later is on top; a higher sorting order is above a lower one.
            foreach (var hit in hits.OrderByDescending(h => h.order).ThenByDescending(h => h.draw))
                raycastResults.Add(new RaycastResult
                {
                    gameObject = hit.graphic.gameObject, sortingOrder = hit.order, index = raycastResults.Count,
                    screenPosition = eventData.position
                });
        }

        static IEnumerable<Transform> Walk(Transform t)
        {
            yield return t;
            for (int i = 0; i < t.childCount; i++)
                foreach (Transform c in Walk(t.GetChild(i))) yield return c;
        }
    }
}
