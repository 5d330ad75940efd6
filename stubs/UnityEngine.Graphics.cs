// Stand-in for Unity's rendering, animation and physics components, written for this project
// from what its code calls. Nothing is drawn: materials, property blocks and renderers keep
// their properties, a texture reads its size from a PNG header, BakeMesh gives the source's
// bounds, and an Animator finds its states from its controller's clips.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Clamp }
    public enum FilterMode { Bilinear }
    public enum RenderTextureFormat { ARGB32, RGB111110Float }
    public enum SpriteMeshType { FullRect }
    public enum SkinQuality { Auto }
    public enum CameraClearFlags { SolidColor }
    public enum LightType { Point }
    public enum LightShadows { None }
    public enum RenderMode { ScreenSpaceOverlay }
    public enum AnimatorCullingMode { AlwaysAnimate }
    public enum AnimatorControllerParameterType { Float = 1, Bool = 4 }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }

        // Takes the size from a PNG's header chunk; anything else does not decode.
        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            // Only the width and height are read from the header and no pixels are kept, whereas
            // Unity decodes PNG or JPG data into the texture's pixels.
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (data.Length < 24 || !data.Take(8).SequenceEqual(signature)) return false;
            int Read(int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
            width = Read(16); height = Read(20);
            return true;
        }
    }

    public sealed class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.width = width; this.height = height; }
        public static RenderTexture active { get; set; }
        /// <summary>
        /// Always reports success and allocates nothing, while Unity creates the GPU-side texture
        /// here.
        /// </summary>
        public bool Create() => true;
        public void Release() { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude,
            SpriteMeshType meshType, Vector4 border) => new() { texture = texture, rect = rect, border = border };
    }

    public sealed class Shader : Object
    {
        private static readonly List<string> ids = new();
        public bool isSupported { get; set; } = true;

        public static int PropertyToID(string name)
        {
            int id = ids.IndexOf(name);
            if (id < 0) { ids.Add(name); id = ids.Count - 1; }
            return id;
        }
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<int, object> values = new();
        public Shader shader;
        public int renderQueue;

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            name = source.name; shader = source.shader; renderQueue = source.renderQueue;
            values = new(source.values);
        }

        public bool HasProperty(string name) => values.ContainsKey(Shader.PropertyToID(name));
        public Texture GetTexture(string name) => values.TryGetValue(Shader.PropertyToID(name), out object v) ? v as Texture : null;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int id, Texture value) => values[id] = value;
        public void SetInt(int id, int value) => values[id] = value;
    }

    public sealed class MaterialPropertyBlock
    {
        internal Dictionary<int, object> values = new();
        public bool isEmpty => values.Count == 0;
        public void SetInt(int id, int value) => values[id] = value;
        public void SetTexture(int id, Texture value) => values[id] = value;
        public bool HasTexture(int id) => values.TryGetValue(id, out object v) && v is Texture;
    }

    public sealed class Mesh : Object
    {
        public Bounds bounds { get; set; }
        /// <summary>
        /// Empty body: the bounds stay whatever was last assigned, whereas Unity recomputes them
        /// from the mesh's vertices.
        /// </summary>
        public void RecalculateBounds() { }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        private Material[] slots = Array.Empty<Material>();
        private List<Material> instances = new();
        private Dictionary<int, Dictionary<int, object>> blocks = new();
        public bool enabled = true, forceRenderingOff;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;

        public Material[] sharedMaterials { get => (Material[])slots.Clone(); set => slots = (Material[])value.Clone(); }
        public Material sharedMaterial => slots.FirstOrDefault();

        // Reading material gives this renderer its own " (Instance)" copy of the first material.
        public Material material
        {
            get
            {
                if (slots.Length == 0) return null;
                if (!instances.Contains(slots[0]))
                {
                    slots[0] = new Material(slots[0]) { name = slots[0].name + " (Instance)" };
                    instances.Add(slots[0]);
                }
                return slots[0];
            }
        }

        /// <summary>
        /// Reading materials returns a copy of the shared array with no per-renderer instances,
        /// unlike Unity, which instantiates every material on first read.
        /// </summary>
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }

        // The world-space box of the renderer's local bounds.
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBounds;
                var world = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    world.Encapsulate(transform.TransformPoint(new Vector3(
                        (i & 1) == 0 ? local.min.x : local.max.x, (i & 2) == 0 ? local.min.y : local.max.y,
                        (i & 4) == 0 ? local.min.z : local.max.z)));
                return world;
            }
        }

        internal virtual Bounds LocalBounds => TryGetComponent(out MeshFilter f) && f.sharedMesh ? f.sharedMesh.bounds : default;

        public void GetPropertyBlock(MaterialPropertyBlock block) => GetPropertyBlock(block, -1);
        public void GetPropertyBlock(MaterialPropertyBlock block, int index) =>
            block.values = blocks.TryGetValue(index, out var v) ? new(v) : new();
        public void SetPropertyBlock(MaterialPropertyBlock block) => SetPropertyBlock(block, -1);
        public void SetPropertyBlock(MaterialPropertyBlock block, int index)
        {
            if (block == null) blocks.Remove(index);
            else blocks[index] = new(block.values);
        }

        internal override void Renew(GameObject o)
        {
            base.Renew(o);
            instances = new();
            blocks = blocks.ToDictionary(b => b.Key, b => new Dictionary<int, object>(b.Value));
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = Array.Empty<Transform>();
        public Transform rootBone;
        public Bounds localBounds;
        public SkinQuality quality;
        public bool updateWhenOffscreen;

        internal override Bounds LocalBounds => localBounds;

        public void BakeMesh(Mesh mesh) => mesh.bounds = sharedMesh ? sharedMesh.bounds : localBounds;
    }

    public sealed class Camera : Behaviour
    {
        public bool orthographic, allowHDR, allowMSAA, useOcclusionCulling;
        public float aspect, nearClipPlane, farClipPlane, orthographicSize;
        public int cullingMask = -1;
        public CameraClearFlags clearFlags;
        public RenderTexture targetTexture;
        public Color backgroundColor;
        /// <summary>
        /// Draws nothing, so targetTexture is never written, unlike Unity, which renders the
        /// camera's view into it.
        /// </summary>
        public void Render() { }
    }

    public sealed class Light : Behaviour
    {
        public LightType type;
        public float intensity, range;
        public int cullingMask;
        public LightShadows shadows;
    }

    public class Collider : Component
    {
        public bool enabled = true;
    }

    public sealed class Rigidbody : Component
    {
        public bool isKinematic, detectCollisions = true;
    }

    public sealed class Avatar : Object { }

    public sealed class AnimationClip : Object
    {
        public float length;
        /// <summary>
        /// Empty body: the target is not posed, whereas Unity applies the clip's curves at the
        /// given time.
        /// </summary>
        public void SampleAnimation(GameObject target, float time) { }
    }

    public sealed class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
        public int nameHash => Animator.StringToHash(name);
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips = Array.Empty<AnimationClip>();
        public AnimatorControllerParameter[] parameters = Array.Empty<AnimatorControllerParameter>();
    }

    public struct AnimatorStateInfo
    {
        public float length;
    }

    public sealed class Animator : Behaviour
    {
        private const string Layer = "Base Layer";
        private AnimationClip playing;
        public RuntimeAnimatorController runtimeAnimatorController;
        public Avatar avatar;
        public bool fireEvents = true, applyRootMotion, keepAnimatorStateOnDisable;
        public AnimatorCullingMode cullingMode;

        public AnimatorControllerParameter[] parameters =>
            runtimeAnimatorController ? runtimeAnimatorController.parameters : Array.Empty<AnimatorControllerParameter>();
        public int layerCount => 1;

        // Unity hashes state names to ints; any stable string hash does here.
        public static int StringToHash(string name)
        {
            uint hash = 2166136261;
            foreach (char c in name) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }

        private AnimationClip State(int hash) => runtimeAnimatorController?.animationClips.FirstOrDefault(c => c &&
            (StringToHash(c.name) == hash || StringToHash(Layer + "." + c.name) == hash));

        public string GetLayerName(int layer) => Layer;
        public bool HasState(int layer, int hash) => State(hash);
        public void Play(int hash, int layer, float normalizedTime) => playing = State(hash);
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => new() { length = playing ? playing.length : 0 };
        public void Rebind() => playing = null;
        /// <summary>
        /// Does nothing, while Unity advances the state machine by deltaTime.
        /// </summary>
        public void Update(float deltaTime) { }
        /// <summary>
        /// Parameter values are ignored and not stored, unlike Unity, which keeps them for
        /// transitions and GetBool/GetFloat.
        /// </summary>
        public void SetBool(int id, bool value) { }
        public void SetFloat(int id, float value) { }
        public void SetLayerWeight(int layer, float weight) { }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Always true here, whereas Unity's answer depends on the graphics device.
        /// </summary>
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

    public class RenderPipelineAsset : Object { }

    public static class GraphicsSettings
    {
        public static RenderPipelineAsset currentRenderPipeline { get; set; }
    }

    public static class RenderPipeline
    {
        public struct StandardRequest { public RenderTexture destination; }
        /// <summary>
        /// Always true, and SubmitRenderRequest below renders nothing, unlike Unity, which draws
        /// into the request's destination.
        /// </summary>
        public static bool SupportsRenderRequest<T>(Camera camera, T request) => true;
        public static void SubmitRenderRequest<T>(Camera camera, T request) { }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public class ScriptableRenderer { }

    public sealed class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public ScriptableRenderer[] renderers = Array.Empty<ScriptableRenderer>();
    }

    public static class UniversalRenderPipeline
    {
        public struct SingleCameraRequest { public RenderTexture destination; }
    }

    public sealed class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing, requiresDepthTexture, requiresColorTexture;
        public ScriptableRenderer scriptableRenderer { get; private set; }
        /// <summary>
        /// The index is ignored and scriptableRenderer is never set, so it stays null, unlike
        /// Unity, which switches to that renderer from the pipeline asset.
        /// </summary>
        public void SetRenderer(int index) { }
    }
}
