// Stand-in for Unity's rendering side: renderers, materials, textures (pixel buffers), sprites, animator clips, text meshes, lights, cameras and canvases, and what the world shows (written from the mod's calls).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class RequireComponent : Attribute { public Type m_Type0; public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; } }

    public partial class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = new Material[0];
        public Bounds localBounds = new Bounds(Vector3.zero, Vector3.one);
        public Material material { get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null; set => sharedMaterials = new[] { value }; }
        public Bounds bounds
        {
            get
            {
                var box = new Bounds(transform.TransformPoint(localBounds.center), Vector3.zero);
                Vector3 lo = localBounds.min, hi = localBounds.max;
                for (int i = 0; i < 8; i++) box.Encapsulate(transform.TransformPoint(new Vector3((i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y, (i & 4) == 0 ? lo.z : hi.z)));
                return box;
            }
        }
    }
    public partial class MeshRenderer : Renderer { }
    public partial class SkinnedMeshRenderer : Renderer { }
    public partial class ParticleSystemRenderer : Renderer { }
    public partial class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
        public int sortingOrder;
    }

    public partial class Material : Object
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        public Material() { }
        public Material(Material source) { name = source.name; foreach (var p in source.properties) properties[p.Key] = p.Value; }
        /// <summary>
        /// Only names set on this material count in this stub, whereas Unity checks the properties
        /// its shader declares.
        /// </summary>
        public bool HasProperty(string name) => properties.ContainsKey(name);
        public void SetColor(string name, Color value) => properties[name] = value;
        /// <summary>
        /// Does nothing in this stub, whereas Unity turns the shader keyword off on this material.
        /// </summary>
        public void DisableKeyword(string keyword) { }
        public Texture mainTexture { get => properties.TryGetValue("_MainTex", out object v) ? v as Texture : null; set => properties["_MainTex"] = value; }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum ColorSpace { Gamma, Linear }

    public partial class Texture : Object
    {
        internal Color[] pixels;
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
        internal void Allocate(int w, int h) { width = w; height = h; pixels = new Color[w * h]; }
    }

    public partial class Texture2D : Texture
    {
        static Texture2D white;
        internal bool readable = true;
        public Texture2D(int width, int height) { Allocate(width, height); }
        /// <summary>
        /// The format, mip chain and linear flags are ignored in this stub, whereas Unity uses them
        /// when creating the texture.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height) { }
        public static Texture2D whiteTexture { get { if (white == null) { white = new Texture2D(4, 4) { name = "UnityWhite" }; Array.Fill(white.pixels, Color.white); } return white; } }
        void Readable() { if (!readable) throw new InvalidOperationException("Texture '" + name + "' is not readable."); }
        public void SetPixel(int x, int y, Color color) { Readable(); pixels[y * width + x] = color; }
        public Color[] GetPixels() { Readable(); return (Color[])pixels.Clone(); }
        public void SetPixels(Color[] colors) { Readable(); Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length)); }
        public void SetPixels32(Color32[] colors) { Readable(); for (int i = 0; i < Math.Min(colors.Length, pixels.Length); i++) pixels[i] = colors[i]; }
        /// <summary>
        /// Only drops readability in this stub, whereas Unity also uploads the changed pixels to
        /// the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { Readable(); if (makeNoLongerReadable) readable = false; }
        // Copies from RenderTexture.active; the rect's y counts from the bottom like the pixel rows.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            Readable();
            RenderTexture from = RenderTexture.active ?? throw new InvalidOperationException("ReadPixels needs an active RenderTexture.");
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < from.width && sy < from.height && dx < width && dy < height) pixels[dy * width + dx] = from.pixels[sy * from.width + sx];
                }
        }
    }

    public partial class RenderTexture : Texture
    {
        public static RenderTexture active;
        RenderTexture(int w, int h) { Allocate(w, h); }
        /// <summary>
        /// Every call makes a new texture and ignores the depth, format and read/write arguments,
        /// whereas Unity reuses pooled temporary textures that match those arguments.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) => new RenderTexture(width, height) { name = "TempBuffer" };
        public static void ReleaseTemporary(RenderTexture temp) { temp.pixels = null; temp.destroyed = true; }
    }

    public static partial class Graphics
    {
        // Scales the source into the destination by nearest sampling.
        public static void Blit(Texture source, RenderTexture dest)
        {
            // Ignores the source's filterMode in this stub, whereas Unity samples on the GPU using
            // it.
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = source.pixels[(y * source.height / dest.height) * source.width + x * source.width / dest.width];
        }
    }
    public static partial class GL { public static bool sRGBWrite; }
    public static partial class QualitySettings { public static ColorSpace activeColorSpace = ColorSpace.Linear; }

    public partial class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;
        public Bounds bounds;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
            => new Sprite { texture = texture, rect = rect, name = texture?.name, bounds = new Bounds(new Vector3((0.5f - pivot.x) * rect.width / pixelsPerUnit, (0.5f - pivot.y) * rect.height / pixelsPerUnit, 0), new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0.2f)) };
    }

    public partial class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController;
    }
    public partial class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips = new AnimationClip[0];
    }
    public partial class AnimationClip : Object
    {
        // The clip's first frame: local poses of the bones by path below the sampled object.
        public readonly List<(string path, Vector3 position, Quaternion rotation)> firstFrame = new List<(string, Vector3, Quaternion)>();
        /// <summary>
        /// Only the first frame is applied and time is ignored in this stub, whereas Unity samples
        /// the clip at the given time.
        /// </summary>
        public void SampleAnimation(GameObject go, float time)
        {
            foreach (var key in firstFrame)
            {
                Transform bone = key.path == "" ? go.transform : go.transform.Find(key.path);
                if (bone != null) { bone.localPosition = key.position; bone.localRotation = key.rotation; }
            }
        }
    }

    public partial class ParticleSystemForceField : Behaviour { public float endRange = 5f; }

    public enum TextAlignment { Left, Center, Right }
    [RequireComponent(typeof(MeshRenderer))]
    public partial class TextMesh : Component
    {
        public string text = "";
        public Font font;
        public int fontSize;
        public float characterSize = 1f;
        public TextAnchor anchor;
        public TextAlignment alignment;
        public Color color = Color.white;
    }

    public static partial class Host
    {
        // Host API: the text meshes and sprites shown in the world (not on a canvas's RectTransform), a line each with where it stands.
        public static string ShownInWorld()
        {
            var lines = new List<string>();
            string At(Vector3 p) => " at " + string.Join(" ", new[] { p.x, p.y, p.z }.Select(f => f.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)));
            foreach (GameObject go in objects)
            {
                if (go.destroyed || !go.activeInHierarchy || go.transform is RectTransform) continue;
                Renderer shown = go.GetComponent<Renderer>();
                if (shown != null && !shown.enabled) continue;
                if (go.GetComponent<TextMesh>() is TextMesh text) lines.Add("[world text] " + text.text + At(go.transform.position));
                if (shown is SpriteRenderer sprite && sprite.sprite != null) lines.Add("[world sprite] " + sprite.sprite.name + At(go.transform.position));
            }
            return string.Join("\n", lines);
        }
    }

    public partial class Light : Behaviour { }

    public partial class Camera : Behaviour
    {
        public float fieldOfView = 65f, nearClipPlane = 0.3f, farClipPlane = 1000f;
        public float aspect => (float)Screen.width / Screen.height;
        // The first active, enabled camera in the scene.
        public static Camera main { get { foreach (GameObject go in Host.objects) { if (go.destroyed) continue; var c = go.GetComponent<Camera>(); if (c != null && c.isActiveAndEnabled) return c; } return null; } }
        // Pixel coordinates from the bottom-left; z is the depth in front of the camera.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = transform.InverseTransformPoint(position);
            float f = Screen.height / 2f / (float)Math.Tan(fieldOfView * Mathf.Deg2Rad / 2);
            return v.z == 0 ? new Vector3(Screen.width / 2f, Screen.height / 2f, 0) : new Vector3(Screen.width / 2f + v.x / v.z * f, Screen.height / 2f + v.y / v.z * f, v.z);
        }
    }

    public partial struct Plane
    {
        public Vector3 normal;
        public float distance;
        public Plane(Vector3 inNormal, Vector3 inPoint) { normal = inNormal.normalized; distance = -Vector3.Dot(normal, inPoint); }
        public float GetDistanceToPoint(Vector3 point) => Vector3.Dot(normal, point) + distance;
    }

    public static partial class GeometryUtility
    {
        // Left, right, bottom, top, near, far; normals point into the view volume.
        public static Plane[] CalculateFrustumPlanes(Camera camera)
        {
            Transform t = camera.transform;
            Vector3 eye = t.position, f = t.forward, r = t.right, u = t.up;
            float tanV = (float)Math.Tan(camera.fieldOfView * Mathf.Deg2Rad / 2), tanH = tanV * camera.aspect;
            return new[]
            {
                new Plane(Vector3.Cross(u, f + r * -tanH), eye), new Plane(Vector3.Cross(u, f + r * tanH) * -1, eye),
                new Plane(Vector3.Cross(f + u * -tanV, r), eye), new Plane(Vector3.Cross(f + u * tanV, r) * -1, eye),
                new Plane(f, eye + f * camera.nearClipPlane), new Plane(-f, eye + f * camera.farClipPlane),
            };
        }
        // The box is outside when it lies entirely behind one plane.
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            foreach (Plane p in planes)
            {
                Vector3 far = bounds.center + new Vector3(p.normal.x >= 0 ? bounds.extents.x : -bounds.extents.x, p.normal.y >= 0 ? bounds.extents.y : -bounds.extents.y, p.normal.z >= 0 ? bounds.extents.z : -bounds.extents.z);
                if (p.GetDistanceToPoint(far) < 0) return false;
            }
            return true;
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public partial class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public Camera worldCamera;
    }
    public static partial class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam == null ? (Vector2)worldPoint : (Vector2)cam.WorldToScreenPoint(worldPoint);
    }
}

// The mod imports this namespace; the one type here keeps the import resolvable.
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}
