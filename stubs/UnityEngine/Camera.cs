// Stand-in for the engine's Camera (a pinhole projection over the whole screen, looking along the
// object's forward axis), Cursor and ScreenCapture. Nothing renders, so a screenshot is blank.
using System;
using System.Linq;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public float aspect => (float)Screen.width / Screen.height;

        /// <summary>The first enabled camera tagged MainCamera.</summary>
        public static Camera main => EngineLoop.FindComponents(typeof(Camera), false).Cast<Camera>().FirstOrDefault(c => c.CompareTag("MainCamera"));

        private float TanHalf => (float)Math.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);

        /// <summary>Viewport (0..1, origin bottom-left) and a distance along the view axis to the world.</summary>
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float t = TanHalf, z = position.z;
            var local = new Vector3((position.x * 2f - 1f) * t * aspect * z, (position.y * 2f - 1f) * t * z, z);
            return transform.position + transform.rotation * local;
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = ToCamera(position);
            float t = TanHalf;
            return new Vector3(local.x / (local.z * t * aspect) * 0.5f + 0.5f, local.y / (local.z * t) * 0.5f + 0.5f, local.z);
        }

        /// <summary>A ray from the near plane through a screen pixel (origin bottom-left).</summary>
        public Ray ScreenPointToRay(Vector3 position)
        {
            Vector3 near = ViewportToWorldPoint(new Vector3(position.x / Screen.width, position.y / Screen.height, nearClipPlane));
            return new Ray(near, near - transform.position);
        }

        private Vector3 ToCamera(Vector3 world) => Quaternion.Inverse(transform.rotation) * (world - transform.position);

        /// <summary>Whether a world box is at least partly inside the view frustum.</summary>
        internal bool Sees(Bounds bounds)
        {
            var corners = Enumerable.Range(0, 8).Select(i => ToCamera(bounds.center + Vector3.Scale(bounds.extents,
                new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)))).ToArray();
            float tx = TanHalf * aspect, ty = TanHalf;
            Func<Vector3, bool>[] outside =
            {
                c => c.z < nearClipPlane, c => c.z > farClipPlane,
                c => c.x > c.z * tx, c => c.x < -c.z * tx, c => c.y > c.z * ty, c => c.y < -c.z * ty,
            };
            return !outside.Any(plane => corners.All(plane));
        }
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
    }

    public static class ScreenCapture
    {
        public static Texture2D CaptureScreenshotAsTexture() => new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false);
    }
}
