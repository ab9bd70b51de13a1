// Plain stand-in for the Unity engine: the presentation part of Host.Reset (not Unity API).
namespace UnityEngine
{
    public static partial class Host
    {
        static partial void ResetPresentation()
        {
            Gizmos.color = Color.white;
            Gizmos.matrix = Matrix4x4.identity;
            AudioListener.ResetStatics();
            EventSystems.EventSystem.ResetStatics();
        }
    }
}
