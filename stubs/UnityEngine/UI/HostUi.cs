// Plain stand-in for the Unity engine: the host interface's UI part (not Unity API).
using UnityEngine.UI;

namespace UnityEngine
{
    public static partial class Host
    {
        /// <summary>What the EventSystem does for a click on a control: only when it is active,
        /// enabled and interactable (a Button's onClick).</summary>
        public static void Click(Selectable control)
        {
            if (control != null && control.isActiveAndEnabled && control.interactable) control.Clicked();
        }

        /// <summary>What the EventSystem does for a drag of a slider to a value.</summary>
        public static void Drag(Slider slider, float value)
        {
            if (slider != null && slider.isActiveAndEnabled && slider.interactable) slider.value = value;
        }
    }
}
