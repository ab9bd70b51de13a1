// Plain stand-in for the Unity engine: uGUI Graphic and MaskableGraphic.
namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : EventSystems.UIBehaviour
    {
        [SerializeField] protected Color m_Color = Color.white;
        [SerializeField] protected bool m_RaycastTarget = true;
        [SerializeField] protected Material m_Material;

        public virtual Color color { get => m_Color; set => m_Color = value; }
        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        /// <summary>
        /// Gives null when no material is set, unlike Unity, which falls back to defaultMaterial.
        /// </summary>
        public virtual Material material { get => m_Material; set => m_Material = value; }
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
    }

    public abstract class MaskableGraphic : Graphic { }
}
