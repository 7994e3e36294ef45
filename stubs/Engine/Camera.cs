// Stand-in for the engine's Camera (no real engine here; nothing is rendered).
namespace UnityEngine
{
    public partial class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPostRender;
        public static CameraCallback onPreRender;
        public static Camera main
        {
            get
            {
                foreach (var c in FindObjectsOfType<Camera>()) if (c.enabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f, farClipPlane = 1000f;
        public int cullingMask = -1;
        public float depth;
        public Color backgroundColor;
        public int pixelWidth = Screen.width, pixelHeight = Screen.height;

        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var v = transform.InverseTransformPoint(p);
            float f = Screen.height * 0.5f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return v.z == 0f ? new Vector3(0, 0, 0) : new Vector3(Screen.width * 0.5f + v.x / v.z * f, Screen.height * 0.5f + v.y / v.z * f, v.z);
        }
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            var s = WorldToScreenPoint(p);
            return new Vector3(s.x / Screen.width, s.y / Screen.height, s.z);
        }
    }

    public static partial class Screen
    {
        public static int width = 1920, height = 1080;
    }
}
