// Stand-in for Unity's Camera: settings, Camera.main, a real perspective/orthographic projection, and Render clearing its target to the clear colour.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        internal static readonly List<Camera> Internal_All = new List<Camera>();

        float fov = 60f;
        float near = 0.3f;
        float far = 1000f;
        float orthoSize = 5f;
        float fixedAspect = -1f;   // < 0: follows the pixel size

        public float fieldOfView { get => fov; set => fov = Mathf.Clamp(value, 1e-5f, 179f); }
        public float nearClipPlane { get => near; set => near = value; }
        public float farClipPlane { get => far; set => far = value; }
        public bool orthographic { get; set; }
        public float orthographicSize { get => orthoSize; set => orthoSize = value; }
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public RenderTexture targetTexture { get; set; }

        public float aspect
        {
            get => fixedAspect > 0f ? fixedAspect : (float)Internal_PixelWidth / Math.Max(1, pixelHeight);
            set => fixedAspect = value;
        }

        public int pixelHeight
        {
            get
            {
                var target = targetTexture;
                return target != null ? target.height : Screen.height;
            }
        }

        internal int Internal_PixelWidth
        {
            get
            {
                var target = targetTexture;
                return target != null ? target.width : Screen.width;
            }
        }

        internal override void Internal_OnAttach()
        {
            base.Internal_OnAttach();
            if (!Internal_All.Contains(this)) Internal_All.Add(this);
        }

        internal override void Internal_OnDestroy()
        {
            Internal_All.Remove(this);
            base.Internal_OnDestroy();
        }

        public static Camera main
        {
            get
            {
                for (int i = 0; i < Internal_All.Count; i++)
                {
                    var camera = Internal_All[i];
                    if (camera == null) continue;
                    if (camera.isActiveAndEnabled && camera.tag == "MainCamera") return camera;
                }
                return null;
            }
        }

        public void CopyFrom(Camera other)
        {
            if (other == null) throw new ArgumentNullException(nameof(other));
            fov = other.fov; near = other.near; far = other.far; orthoSize = other.orthoSize; fixedAspect = other.fixedAspect;
            orthographic = other.orthographic; depth = other.depth; cullingMask = other.cullingMask;
            clearFlags = other.clearFlags; backgroundColor = other.backgroundColor;
            allowHDR = other.allowHDR; allowMSAA = other.allowMSAA; targetTexture = other.targetTexture;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
            gameObject.layer = other.gameObject.layer;
        }

        /// <summary>
        /// This always returns a new empty array because this stub keeps no command buffers, while
        /// Unity returns the buffers added to the camera for that event.
        /// </summary>
        public CommandBuffer[] GetCommandBuffers(CameraEvent evt) => new CommandBuffer[0];

        // Nothing is drawn: the target (or the screen) is cleared to the camera's clear colour.
        public void Render()
        {
            var target = targetTexture;
            if (target == null) return;   // the screen image is composed from the cameras when it is read
            if (Internal_ClearColor(out var color)) target.Internal_Fill(color);
        }

        // The colour this camera clears to; false when it keeps what is there (depth-only / nothing).
        internal bool Internal_ClearColor(out Color color)
        {
            switch (clearFlags)
            {
                case CameraClearFlags.SolidColor:
                    color = backgroundColor;
                    return true;
                case CameraClearFlags.Skybox:
                    // Unity draws the skybox material here, but this stub fills with one flat
                    // colour instead. It uses the ambient sky colour when a skybox is set and
                    // forces alpha to 1.
                    color = RenderSettings.skybox != null ? RenderSettings.ambientSkyColor : backgroundColor;
                    color.a = 1f;
                    return true;
                default:
                    color = default;
                    return false;
            }
        }

        // ---- projection (camera looks down its local +z; the transform's scale is not part of the view) ----

        Vector3 ToCamera(Vector3 world) => Quaternion.Inverse(transform.rotation) * (world - transform.position);
        Vector3 ToWorld(Vector3 local) => transform.position + transform.rotation * local;

        float HalfHeightAt(float distance) =>
            orthographic ? orthoSize : distance * Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad);

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var local = ToCamera(position);
            float z = local.z;
            float halfH = orthographic ? orthoSize : Mathf.Abs(z) * Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad);
            float halfW = halfH * aspect;
            if (halfH == 0f || halfW == 0f) return new Vector3(0.5f, 0.5f, z);
            // Points behind a perspective camera mirror through the centre, as a projection does.
            float sign = !orthographic && z < 0f ? -1f : 1f;
            return new Vector3(0.5f + sign * local.x / (2f * halfW), 0.5f + sign * local.y / (2f * halfH), z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var v = WorldToViewportPoint(position);
            return new Vector3(v.x * Internal_PixelWidth, v.y * pixelHeight, v.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float z = position.z;
            float halfH = HalfHeightAt(z);
            float halfW = halfH * aspect;
            var local = new Vector3((position.x - 0.5f) * 2f * halfW, (position.y - 0.5f) * 2f * halfH, z);
            return ToWorld(local);
        }

        public Ray ViewportPointToRay(Vector3 pos)
        {
            if (orthographic)
            {
                var start = ViewportToWorldPoint(new Vector3(pos.x, pos.y, near));
                return new Ray(start, transform.rotation * Vector3.forward);
            }
            var nearPoint = ViewportToWorldPoint(new Vector3(pos.x, pos.y, near));
            var direction = (nearPoint - transform.position).normalized;
            return new Ray(nearPoint, direction);
        }
    }

    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2,
    }
}
