// Stand-in for Unity's rendering types (Texture, Texture2D, RenderTexture, Camera, Renderer, Mesh, Material, Light,
// the render-pipeline hooks, URP's camera data and volumes). Properties hold values; nothing is drawn. Camera.Render
// and StandIn.RenderFrame raise the camera/canvas callbacks the way a frame would.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// GraphicsSettings.currentRenderPipeline alone decides which hooks a frame raises.
    /// SubmitRenderRequest swaps the destination into the camera's targetTexture only while its
    /// begin and end events fire, then puts the old one back.
    /// </summary>
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        Color[] pixels;
        static Texture2D white;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// format and mipChain are ignored and not stored. Unity's Texture2D reports them through
        /// its format and mipmapCount properties.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height;
            pixels = new Color[Math.Max(0, width * height)];
        }
        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null) { white = new Texture2D(4, 4) { name = "UnityWhite" }; white.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray()); }
                return white;
            }
        }
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = c; }
        public void SetPixels(Color[] colors) { if (colors.Length < pixels.Length) throw new ArgumentException("Array size must be at least width*height"); Array.Copy(colors, pixels, pixels.Length); }
        /// <summary>
        /// Apply does nothing here, because there is no GPU copy for Unity's Apply to upload to.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        /// <summary>
        /// depth and format are dropped here, whereas Unity keeps them on the texture.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width; this.height = height;
        }
        bool created;
        /// <summary>
        /// Create only checks for a positive size here, and nothing is allocated.
        /// </summary>
        public bool Create() { created = width > 0 && height > 0; return created; }
        public void Release() { created = false; }
    }

    public class Material : Object { }

    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set { verts = (Vector3[])(value ?? new Vector3[0]).Clone(); RecalculateBounds(); } }
        public int vertexCount => verts.Length;
        public Bounds bounds { get; set; }
        void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (var v in verts) b.Encapsulate(v);
            bounds = b;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Rendering.LightProbeUsage lightProbeUsage { get; set; } = Rendering.LightProbeUsage.BlendProbes;
        public Rendering.ReflectionProbeUsage reflectionProbeUsage { get; set; } = Rendering.ReflectionProbeUsage.BlendProbes;
        protected virtual Mesh BoundsMesh => GetComponent<MeshFilter>()?.sharedMesh;
        // World-space box around the mesh's local bounds (a point at the transform when there is no mesh).
        public Bounds bounds
        {
            get
            {
                var mesh = BoundsMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                var local = mesh.bounds; var m = transform.LocalToWorld;
                var result = new Bounds(m.MultiplyPoint3x4(local.min), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    result.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? local.min.x : local.max.x, (i & 2) == 0 ? local.min.y : local.max.y, (i & 4) == 0 ? local.min.z : local.max.z)));
                return result;
            }
        }
    }

    public sealed class MeshRenderer : Renderer { }
    public sealed class ParticleSystemRenderer : Renderer { }
    public sealed class TrailRenderer : Renderer { }
    public sealed class LineRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        protected override Mesh BoundsMesh => sharedMesh;
        // No skeleton here: the baked pose is the shared mesh as it stands.
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            mesh.vertices = sharedMesh?.vertices ?? new Vector3[0];
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
        public int cullingMask { get; set; } = -1;
        public LightShadows shadows { get; set; }
    }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;
        public static CameraCallback onPostRender;
        // The first enabled camera on an active object tagged "MainCamera".
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.gameObject.tag == "MainCamera");

        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float fieldOfView { get; set; } = 60f;
        public float aspect { get; set; } = 16f / 9f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public bool useOcclusionCulling { get; set; } = true;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture { get; set; }
        int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        // Counts renders so a runner or test can see one happened.
        public int RenderCount { get; private set; }
        public void Render()
        {
            onPreCull?.Invoke(this);
            RenderCount++;
            onPostRender?.Invoke(this);
        }

        public Vector3 WorldToScreenPoint(Vector3 world)
        {
            var local = transform.InverseTransformPoint(world);
            float w = pixelWidth, h = pixelHeight;
            if (orthographic)
                return new Vector3(w * 0.5f + local.x / (orthographicSize * aspect) * w * 0.5f, h * 0.5f + local.y / orthographicSize * h * 0.5f, local.z);
            float f = 1f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            if (Mathf.Abs(local.z) < 1e-6f) local.z = 1e-6f;
            return new Vector3(w * 0.5f * (1f + f / aspect * local.x / local.z), h * 0.5f * (1f + f * local.y / local.z), local.z);
        }
        public Ray ViewportPointToRay(Vector3 viewport)
        {
            var near = ScreenToWorldPoint(new Vector3(viewport.x * pixelWidth, viewport.y * pixelHeight, nearClipPlane));
            var far = ScreenToWorldPoint(new Vector3(viewport.x * pixelWidth, viewport.y * pixelHeight, farClipPlane));
            // For a perspective camera the ray starts at the camera's position, while Unity starts
            // it on the near clip plane.
            return new Ray(orthographic ? near : transform.position, far - near);
        }
        internal Vector3 ScreenToWorldPoint(Vector3 screen)
        {
            float w = pixelWidth, h = pixelHeight;
            float nx = screen.x / w * 2f - 1f, ny = screen.y / h * 2f - 1f;
            Vector3 local = orthographic
                ? new Vector3(nx * orthographicSize * aspect, ny * orthographicSize, screen.z)
                : new Vector3(nx * aspect * screen.z / (1f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad)), ny * screen.z / (1f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad)), screen.z);
            return transform.TransformPoint(local);
        }
    }

    public static partial class StandIn
    {
        // One frame's worth of render callbacks: Canvas.willRenderCanvases, then for every enabled camera on an
        // active object either the built-in hooks (Camera.onPreCull/onPostRender) or, when
        // GraphicsSettings.currentRenderPipeline is set, RenderPipelineManager.begin/endCameraRendering.
        public static void RenderFrame()
        {
            Canvas.RaiseWillRender();
            foreach (var cam in Object.FindObjectsOfType<Camera>())
            {
                if (Rendering.GraphicsSettings.currentRenderPipeline == null) cam.Render();
                else Rendering.RenderPipelineManager.Raise(cam);
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 4, CustomProvided = 8 }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }

    public struct ScriptableRenderContext { }

    public class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        public static RenderPipelineAsset currentRenderPipeline { get; set; }
    }

    public abstract class RenderPipeline
    {
        public struct StandardRequest
        {
            public RenderTexture destination;
        }
        // Requests go through as renders of the camera into the request's destination.
        public static bool SupportsRenderRequest<RequestData>(Camera camera, RequestData data) => camera != null && data is StandardRequest;
        public static void SubmitRenderRequest<RequestData>(Camera camera, RequestData data)
        {
            var previous = camera.targetTexture;
            if (data is StandardRequest s && s.destination != null) camera.targetTexture = s.destination;
            RenderPipelineManager.Raise(camera);
            camera.targetTexture = previous;
        }
    }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;
        /// <summary>
        /// begin and end fire back to back for one camera, with nothing drawn between them.
        /// </summary>
        internal static void Raise(Camera cam)
        {
            beginCameraRendering?.Invoke(new ScriptableRenderContext(), cam);
            endCameraRendering?.Invoke(new ScriptableRenderContext(), cam);
        }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active { get; set; } = true;
    }

    public class VolumeParameter<T>
    {
        public bool overrideState { get; set; }
        public T value { get; set; }
        public void Override(T x) { overrideState = true; value = x; }
    }
    public sealed class FloatParameter : VolumeParameter<float> { }

    public sealed class VolumeProfile : ScriptableObject
    {
        internal readonly List<VolumeComponent> components = new List<VolumeComponent>();
        /// <summary>
        /// overrides is ignored here. In Unity, true marks every parameter of the new component as
        /// overridden.
        /// </summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            if (components.Any(c => c is T)) throw new InvalidOperationException("Component already exists in the volume");
            var c = CreateInstance<T>();
            components.Add(c);
            return c;
        }
    }

    public sealed class Volume : Behaviour
    {
        public bool isGlobal { get; set; } = true;
        public float priority { get; set; }
        public float weight { get; set; } = 1f;
        public VolumeProfile sharedProfile { get; set; }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public sealed class UniversalAdditionalCameraData : Behaviour
    {
        public bool renderPostProcessing { get; set; }
        public LayerMask volumeLayerMask { get; set; } = 1;
        public bool renderShadows { get; set; } = true;
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure { get; } = new FloatParameter();
    }
}

namespace Unity.Cinemachine
{
    public sealed class CinemachineBrain : UnityEngine.Behaviour { }
}
