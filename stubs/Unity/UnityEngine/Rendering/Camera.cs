// Stand-in for Unity's UnityEngine.Camera (orthographic view on the Screen stand-in's window; conversions computed from the transform).
namespace UnityEngine
{
    public class Camera : Behaviour
    {
        float? _aspect;

        // The first enabled camera tagged "MainCamera".
        public static Camera main
        {
            get
            {
                foreach (var c in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                    if (c != null && c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        public bool orthographic { get; set; } = true;
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        public float aspect { get => _aspect ?? (float)pixelWidth / pixelHeight; set => _aspect = value; }

        // View space: the camera's position and rotation (scale is not part of a camera's view).
        Vector3 ToView(Vector3 world) => Quaternion.Inverse(transform.rotation) * (world - transform.position);
        Vector3 FromView(Vector3 view) => transform.position + transform.rotation * view;

        // Conversions use the orthographic view volume (the game is 2D).
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var v = ToView(position);
            float hh = orthographicSize, hw = hh * aspect;
            if (hh == 0f) return new Vector3(0.5f, 0.5f, v.z);
            return new Vector3(v.x / (2f * hw) + 0.5f, v.y / (2f * hh) + 0.5f, v.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float hh = orthographicSize, hw = hh * aspect;
            return FromView(new Vector3((position.x - 0.5f) * 2f * hw, (position.y - 0.5f) * 2f * hh, position.z));
        }
        public Vector3 ScreenToWorldPoint(Vector3 position) =>
            ViewportToWorldPoint(new Vector3(position.x / pixelWidth, position.y / pixelHeight, position.z));
    }
}
