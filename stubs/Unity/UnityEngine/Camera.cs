// Stands in for Unity (Camera: settings kept as set, projection math real, renders nothing).
using System;

namespace UnityEngine
{
    /// <summary>What a camera clears its target to before drawing.</summary>
    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2,
        Depth = 3,
        Nothing = 4,
    }

    /// <summary>
    /// A camera. It draws nothing, but maps between world, viewport and screen space as Unity
    /// does: it looks along its transform's forward (+z), up is the transform's up, the viewport
    /// runs 0..1 from the bottom left, and screen pixels come from its target texture or Screen.
    /// </summary>
    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public bool allowHDR { get; set; } = true;

        /// <summary>The render target; null renders to the screen.</summary>
        public RenderTexture targetTexture { get; set; }

        /// <summary>
        /// The main camera: the enabled camera on an active object with the lowest instance id
        /// (the stand-in has no tags, so "MainCamera" is the first one made), or null.
        /// </summary>
        public static Camera main
        {
            get
            {
                foreach (Camera cam in Object.FindObjectsByType<Camera>(FindObjectsSortMode.InstanceID))
                {
                    if (cam.isActiveAndEnabled)
                    {
                        return cam;
                    }
                }
                return null;
            }
        }

        /// <summary>Width in pixels of the target (texture or screen).</summary>
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;

        /// <summary>Height in pixels of the target (texture or screen).</summary>
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        /// <summary>Width over height of the target.</summary>
        public float aspect => pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f;

        /// <summary>World point to viewport (x,y in 0..1 inside the view; z = depth along forward in world units).</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float halfHeight = orthographic ? orthographicSize : local.z * TanHalfFov();
            float halfWidth = halfHeight * aspect;
            return new Vector3(0.5f + 0.5f * local.x / halfWidth, 0.5f + 0.5f * local.y / halfHeight, local.z);
        }

        /// <summary>World point to screen pixels (origin bottom left; z = depth along forward in world units).</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }

        /// <summary>Viewport point (z = distance along forward) to world.</summary>
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            return transform.position + transform.rotation * ViewportToLocal(position.x, position.y, position.z);
        }

        /// <summary>Ray from the near plane through a viewport point.</summary>
        public Ray ViewportPointToRay(Vector3 position)
        {
            Vector3 origin = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
            Vector3 direction = orthographic
                ? transform.rotation * Vector3.forward
                : transform.rotation * ViewportToLocal(position.x, position.y, 1f);
            return new Ray(origin, direction);
        }

        /// <summary>Ray from the near plane through a screen pixel.</summary>
        public Ray ScreenPointToRay(Vector3 position)
        {
            return ViewportPointToRay(new Vector3(position.x / pixelWidth, position.y / pixelHeight, position.z));
        }

        private float TanHalfFov() => (float)Math.Tan(fieldOfView * 0.5f * Math.PI / 180.0);

        private Vector3 ViewportToLocal(float vx, float vy, float distance)
        {
            float halfHeight = orthographic ? orthographicSize : distance * TanHalfFov();
            float halfWidth = halfHeight * aspect;
            return new Vector3((2f * vx - 1f) * halfWidth, (2f * vy - 1f) * halfHeight, distance);
        }
    }
}
