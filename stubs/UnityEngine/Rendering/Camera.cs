// Plain stand-in for the Unity engine: Camera, projecting onto the 1920 by 1080 Screen.
using System.Linq;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        public bool orthographic;
        public float orthographicSize = 5f;
        public float fieldOfView = 60f;

        /// <summary>The first enabled camera on an active object.</summary>
        public static Camera main => Engine.Find<Camera>(false).FirstOrDefault(c => c.enabled);

        /// <summary>
        /// aspect is read-only here and is always the screen's width over its height; in Unity it
        /// can be set, and otherwise it follows the camera's pixel rect.
        /// </summary>
        public float aspect => (float)Screen.width / Screen.height;

        // Half the view's height at a distance along the view direction.
        float HalfHeight(float distance) => orthographic ? orthographicSize : Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * distance;

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float halfH = HalfHeight(local.z), halfW = halfH * aspect;
            if (halfH == 0f) return new Vector3(0.5f, 0.5f, local.z);
            return new Vector3(0.5f + local.x / (2f * halfW), 0.5f + local.y / (2f * halfH), local.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float halfH = HalfHeight(position.z), halfW = halfH * aspect;
            Vector3 local = new Vector3((position.x - 0.5f) * 2f * halfW, (position.y - 0.5f) * 2f * halfH, position.z);
            return transform.position + transform.rotation * local;
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * Screen.width, v.y * Screen.height, v.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
            => ViewportToWorldPoint(new Vector3(position.x / Screen.width, position.y / Screen.height, position.z));
    }
}
