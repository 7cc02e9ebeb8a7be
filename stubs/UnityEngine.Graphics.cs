// Stand-in for Unity's graphics objects: textures (Texture2D keeps its pixels, every mip level, in
// memory, and apart from them what the GPU holds, as Apply last uploaded it; RenderTexture keeps
// one RGBA8 colour buffer), ImageConversion (PNG/JPG through StbImageSharp / StbImageWriteSharp),
// Graphics.Blit/CopyTexture, Sprite, Mesh, MeshFilter,
// renderers, Material (properties by name or Shader.PropertyToID id), MaterialPropertyBlock, Camera,
// Light, Animator, LayerMask. The renderer is not rebuilt: a camera's Render clears its target
// texture to its HDRP clear colour and draws nothing else. Texture rows run from the bottom, as in
// Unity; image files are turned over on the way in and out.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
    }

    public enum FilterMode
    {
        Bilinear = 1,
        Trilinear = 2,
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
    }

    public enum RenderTextureReadWrite
    {
        sRGB = 2,
    }

    public enum CameraClearFlags
    {
        SolidColor = 2,
    }

    public enum LightType
    {
        Directional = 1,
    }

    public struct LayerMask
    {
        private int m_Mask;

        public static implicit operator LayerMask(int mask) => new LayerMask { m_Mask = mask };
    }

    public class Texture : Object
    {
        private FilterMode _filterMode = FilterMode.Bilinear;
        private TextureWrapMode _wrapMode = TextureWrapMode.Repeat;
        private float _mipMapBias;

        public Texture() { }
        public Texture(IntPtr pointer) : base(pointer) { }

        public virtual int width => 0;
        public virtual int height => 0;

        public FilterMode filterMode { get => _filterMode; set => _filterMode = value; }
        public TextureWrapMode wrapMode { get => _wrapMode; set => _wrapMode = value; }
        public float mipMapBias { get => _mipMapBias; set => _mipMapBias = value; }

        /// <summary>The colour at a pixel of the top level, for the GPU-side copies (Blit).</summary>
        internal virtual Color32 Texel(int x, int y) => default;
    }

    public sealed class Texture2D : Texture
    {
        private int _width;
        private int _height;
        private TextureFormat _format;
        private bool _mipChain;
        private bool _readable = true;
        // Every mip level, the largest first, each level's rows from the bottom.
        private byte[] _data;
        // The GPU's copy, which draws and GPU copies (Blit, CopyTexture) read.
        private byte[] _gpu;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Reinit(width, height, textureFormat, mipChain);
        }

        public Texture2D(IntPtr pointer) : base(pointer) { }

        private void Reinit(int width, int height, TextureFormat format, bool mipChain)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture has out of range width / height");
            // Only RGBA32 and RGB24 pass this check, so a Texture2D made with ARGB32 throws
            // ArgumentException here, whereas Unity accepts that format.
            BytesPerPixel(format);
            _width = width;
            _height = height;
            _format = format;
            _mipChain = mipChain;
            _data = new byte[LevelOffset(mipmapCount)];
            _gpu = new byte[_data.Length];
        }

        public override int width => _width;
        public override int height => _height;

        public TextureFormat format => _format;

        public int mipmapCount => _mipChain ? (int)Math.Log2(Math.Max(_width, _height)) + 1 : 1;

        public bool isReadable => _readable;

        // ---- layout ----

        private static int BytesPerPixel(TextureFormat format) =>
            format == TextureFormat.RGBA32 ? 4 : format == TextureFormat.RGB24 ? 3
                : throw new ArgumentException("unsupported texture format " + format);

        private int LevelWidth(int level) => Math.Max(1, _width >> level);
        private int LevelHeight(int level) => Math.Max(1, _height >> level);

        private int LevelOffset(int level)
        {
            var offset = 0;
            for (int i = 0; i < level; i++) offset += LevelWidth(i) * LevelHeight(i) * BytesPerPixel(_format);
            return offset;
        }

        private void CheckReadable()
        {
            if (!_readable)
                throw new UnityException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
        }

        private Color32 Get(int level, int x, int y, byte[] d = null)
        {
            var p = LevelOffset(level) + (y * LevelWidth(level) + x) * BytesPerPixel(_format);
            d ??= _data;
            return new Color32(d[p], d[p + 1], d[p + 2], _format == TextureFormat.RGB24 ? (byte)255 : d[p + 3]);
        }

        private void Put(int level, int x, int y, Color32 c)
        {
            var p = LevelOffset(level) + (y * LevelWidth(level) + x) * BytesPerPixel(_format);
            var d = _data;
            d[p] = c.r; d[p + 1] = c.g; d[p + 2] = c.b;
            if (_format != TextureFormat.RGB24) d[p + 3] = c.a;
        }

        internal override Color32 Texel(int x, int y) => Get(0, x, y, _gpu);

        // ---- pixels ----

        public Color GetPixel(int x, int y)
        {
            CheckReadable();
            // Coordinates outside the texture are neither clamped nor repeated by wrap mode as
            // Unity does; here they land in another row or mip level, or throw
            // IndexOutOfRangeException.
            return Get(0, x, y);
        }

        public void SetPixel(int x, int y, Color color)
        {
            CheckReadable();
            if (x < 0 || y < 0 || x >= _width || y >= _height) return;
            Put(0, x, y, color);
        }

        public void SetPixels32(Il2CppStructArray<Color32> colors)
        {
            CheckReadable();
            int w = LevelWidth(0), h = LevelHeight(0);
            for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                Put(0, x, y, colors[y * w + x]);
        }

        /// <summary>A copy of the texture's bytes, every mip level, in an IL2CPP array block.</summary>
        public Il2CppStructArray<byte> GetRawTextureData()
        {
            CheckReadable();
            return new Il2CppStructArray<byte>(_data);
        }

        public void LoadRawTextureData(Il2CppStructArray<byte> data)
        {
            CheckReadable();
            if (data == null || data.Length < _data.Length)
                throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            for (int i = 0; i < _data.Length; i++) _data[i] = data[i];
        }

        /// <summary>
        /// Rebuilds the smaller mip levels from the top one when asked and uploads the pixels to the
        /// GPU; makeNoLongerReadable drops CPU access.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            CheckReadable();
            if (updateMipmaps)
                for (int level = 1; level < mipmapCount; level++)
                {
                    int w = LevelWidth(level), h = LevelHeight(level);
                    int pw = LevelWidth(level - 1), ph = LevelHeight(level - 1);
                    for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        int r = 0, g = 0, b = 0, a = 0, n = 0;
                        for (int dy = 0; dy < 2; dy++)
                        for (int dx = 0; dx < 2; dx++)
                        {
                            int sx = Math.Min(x * 2 + dx, pw - 1), sy = Math.Min(y * 2 + dy, ph - 1);
                            var c = Get(level - 1, sx, sy);
                            r += c.r; g += c.g; b += c.b; a += c.a; n++;
                        }
                        Put(level, x, y, new Color32((byte)((r + n / 2) / n), (byte)((g + n / 2) / n),
                            (byte)((b + n / 2) / n), (byte)((a + n / 2) / n)));
                    }
                }
            Array.Copy(_data, _gpu, _data.Length);
            if (makeNoLongerReadable) _readable = false;
        }

        /// <summary>Reads a rectangle of RenderTexture.active into the top level at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            CheckReadable();
            // With no active render texture this throws, while Unity reads from the screen;
            // recalculateMipMaps is ignored, so only the top level changes, whereas Unity rebuilds
            // the mip levels when it is true.
            var from = RenderTexture.active
                       ?? throw new UnityException("ReadPixels: no render texture is active (the stand-in has no screen)");
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int fx = sx + x, fy = sy + y, tx = destX + x, ty = destY + y;
                if (fx < 0 || fy < 0 || fx >= from.width || fy >= from.height) continue;
                if (tx < 0 || ty < 0 || tx >= _width || ty >= _height) continue;
                Put(0, tx, ty, from.Texel(fx, fy));
            }
        }

        // ---- used by ImageConversion and Graphics ----

        internal byte[] TopLevelRgba()
        {
            var rgba = new byte[_width * _height * 4];
            for (int y = 0; y < _height; y++)
            for (int x = 0; x < _width; x++)
            {
                var c = Get(0, x, _height - 1 - y);
                var p = (y * _width + x) * 4;
                rgba[p] = c.r; rgba[p + 1] = c.g; rgba[p + 2] = c.b; rgba[p + 3] = c.a;
            }
            return rgba;
        }

        internal void LoadRgbaTopDown(int width, int height, byte[] rgba, bool markNonReadable)
        {
            Reinit(width, height, TextureFormat.RGBA32, _mipChain);
            for (int y = 0; y < height; y++)
                Array.Copy(rgba, (height - 1 - y) * width * 4, _data, y * width * 4, width * 4);
            Apply(true, markNonReadable);
        }

        internal void CopyFrom(Texture2D source)
        {
            Array.Copy(source._gpu, _gpu, Math.Min(source._gpu.Length, _gpu.Length));
            if (_readable && source._readable)
                Array.Copy(source._data, _data, Math.Min(source._data.Length, _data.Length));
        }
    }

    public sealed class RenderTexture : Texture
    {
        private readonly int _width;
        private readonly int _height;
        private Color32[] _pixels;
        private int _antiAliasing;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            // depth, format and readWrite are ignored here: the buffer is always one Color32 per
            // pixel with no depth buffer, and nothing is allocated until Create or the first pixel
            // access.
            _width = width;
            _height = height;
        }

        public RenderTexture(IntPtr pointer) : base(pointer) { }

        public override int width => _width;
        public override int height => _height;
        public int antiAliasing { get => _antiAliasing; set => _antiAliasing = value; }

        /// <summary>The one render target reads go to; null is the screen, which the stand-in has not.</summary>
        public static RenderTexture active { get; set; }

        public bool Create()
        {
            _pixels ??= new Color32[_width * _height];
            return true;
        }

        public void Release() => _pixels = null;

        internal Color32[] Pixels
        {
            get
            {
                Create();
                return _pixels;
            }
        }

        internal override Color32 Texel(int x, int y) => Pixels[y * _width + x];

        /// <summary>
        /// Always a new texture here, whereas Unity may hand back one from its pool of temporaries.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format,
            RenderTextureReadWrite readWrite) => new RenderTexture(width, height, depthBuffer, format, readWrite);

        /// <summary>
        /// Does nothing here, unlike Unity, which returns the texture to its pool for reuse.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public static class Graphics
    {
        /// <summary>
        /// Draws source over the whole of dest, reading it at uv * scale + offset (nearest texel, the
        /// texture's wrap mode at the edges).
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            // Unlike Unity, this takes the nearest texel whatever the source's filterMode, and it
            // leaves RenderTexture.active as it was, whereas Unity's Blit makes dest the active
            // target.
            var pixels = dest.Pixels;
            for (int y = 0; y < dest.height; y++)
            for (int x = 0; x < dest.width; x++)
            {
                var u = (x + 0.5f) / dest.width * scale.x + offset.x;
                var v = (y + 0.5f) / dest.height * scale.y + offset.y;
                int sx = Wrap((int)Math.Floor(u * source.width), source.width, source.wrapMode);
                int sy = Wrap((int)Math.Floor(v * source.height), source.height, source.wrapMode);
                pixels[y * dest.width + x] = source.Texel(sx, sy);
            }
        }

        private static int Wrap(int i, int size, TextureWrapMode mode) =>
            mode == TextureWrapMode.Clamp ? Math.Clamp(i, 0, size - 1) : ((i % size) + size) % size;

        /// <summary>
        /// A GPU copy: every mip level both have, whether or not the textures are readable; the CPU
        /// pixels too when both are.
        /// </summary>
        public static void CopyTexture(Texture src, Texture dst)
        {
            ((Texture2D)dst).CopyFrom((Texture2D)src);
        }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// Replaces the texture with a PNG or JPG image: its size, RGBA32, the texture's mip setting;
        /// false when the bytes are not an image.
        /// </summary>
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data, bool markNonReadable)
        {
            StbImageSharp.ImageResult image;
            try
            {
                image = StbImageSharp.ImageResult.FromMemory(data.ToArray(), StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            if (image?.Data == null || image.Width <= 0 || image.Height <= 0) return false;
            tex.LoadRgbaTopDown(image.Width, image.Height, image.Data, markNonReadable);
            return true;
        }

        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data) => LoadImage(tex, data, false);

        public static Il2CppStructArray<byte> EncodeToPNG(Texture2D tex)
        {
            using var stream = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WritePng(tex.TopLevelRgba(), tex.width, tex.height,
                StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
            return stream.ToArray();
        }

        public static Il2CppStructArray<byte> EncodeToJPG(Texture2D tex, int quality)
        {
            using var stream = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WriteJpg(tex.TopLevelRgba(), tex.width, tex.height,
                StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream, quality);
            return stream.ToArray();
        }
    }

    public sealed class Sprite : Object
    {
        private Texture2D _texture;
        private Rect _rect;

        public Sprite() { }
        public Sprite(IntPtr pointer) : base(pointer) { }

        /// <summary>A sprite over a rectangle of the texture.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { _texture = texture, _rect = rect };

        public Texture2D texture => _texture;
        public Rect rect => _rect;
        public Rect textureRect => _rect;
    }

    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = Array.Empty<Vector3>();
        private Vector3[] _normals = Array.Empty<Vector3>();
        private Vector2[] _uv = Array.Empty<Vector2>();
        private int[] _triangles = Array.Empty<int>();
        private IndexFormat _indexFormat = IndexFormat.UInt16;
        private Bounds _bounds;

        public Mesh() { }
        public Mesh(IntPtr pointer) : base(pointer) { }

        public IndexFormat indexFormat { get => _indexFormat; set => _indexFormat = value; }

        public int vertexCount => _vertices.Length;

        /// <summary>Setting the vertices recalculates the bounds, as Unity does.</summary>
        public Il2CppStructArray<Vector3> vertices
        {
            get => _vertices;
            set
            {
                _vertices = value?.ToArray() ?? Array.Empty<Vector3>();
                RecalculateBounds();
            }
        }

        public Il2CppStructArray<Vector3> normals
        {
            get => _normals;
            set => _normals = value?.ToArray() ?? Array.Empty<Vector3>();
        }

        public Il2CppStructArray<Vector2> uv
        {
            get => _uv;
            set => _uv = value?.ToArray() ?? Array.Empty<Vector2>();
        }

        public Il2CppStructArray<int> triangles
        {
            get => _triangles;
            // Indices are stored without the check Unity makes that each one is below vertexCount.
            set => _triangles = value?.ToArray() ?? Array.Empty<int>();
        }

        public Bounds bounds => _bounds;

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0)
            {
                _bounds = default;
                return;
            }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (var v in _vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            var b = new Bounds();
            b.SetMinMax(min, max);
            _bounds = b;
        }
    }

    public sealed class MeshFilter : Component
    {
        private Mesh _sharedMesh;

        public MeshFilter() { }
        public MeshFilter(IntPtr pointer) : base(pointer) { }

        public Mesh sharedMesh { get => _sharedMesh; set => _sharedMesh = value; }
    }

    public static class Shader
    {
        private static readonly Dictionary<string, int> Ids = new();

        /// <summary>One id per property name, the same for the whole run.</summary>
        public static int PropertyToID(string name)
        {
            lock (Ids)
            {
                if (!Ids.TryGetValue(name, out var id)) Ids[name] = id = Ids.Count + 1;
                return id;
            }
        }
    }

    public sealed class Material : Object
    {
        [NotCopied] private Dictionary<int, Texture> _textures = new();

        public Material() { }
        public Material(IntPtr pointer) : base(pointer) { }

        /// <summary>A copy of the material: its name and properties.</summary>
        public Material(Material source)
        {
            name = source.name;
            _textures = new Dictionary<int, Texture>(source._textures);
        }

        /// <summary>Whether the material has the property; the stand-in knows those it was given.</summary>
        public bool HasProperty(int nameID) => _textures.ContainsKey(nameID);

        public Texture GetTexture(int nameID) => _textures.TryGetValue(nameID, out var t) ? t : null;
        public void SetTexture(int nameID, Texture value) => _textures[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
    }

    public sealed class MaterialPropertyBlock : Il2CppSystem.Object
    {
        internal readonly Dictionary<int, Texture> textures = new();

        public MaterialPropertyBlock() { }
        public MaterialPropertyBlock(IntPtr pointer) : base(pointer) { }

        public Texture GetTexture(int nameID) => textures.TryGetValue(nameID, out var t) ? t : null;
        public void SetTexture(int nameID, Texture value) => textures[nameID] = value;
    }

    public class Renderer : Component
    {
        private bool _enabled = true;
        [NotCopied] private Material[] _sharedMaterials = Array.Empty<Material>();
        [NotCopied] private Dictionary<int, Texture> _block = new();

        public Renderer() { }
        public Renderer(IntPtr pointer) : base(pointer) { }

        public bool enabled { get => _enabled; set => _enabled = value; }

        public Material sharedMaterial
        {
            get => _sharedMaterials.Length > 0 ? _sharedMaterials[0] : null;
            set => _sharedMaterials = new[] { value };
        }

        /// <summary>The renderer's properties into the block (replacing what it held).</summary>
        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.textures.Clear();
            foreach (var pair in _block) properties.textures[pair.Key] = pair.Value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) =>
            _block = properties == null ? new() : new Dictionary<int, Texture>(properties.textures);

        /// <summary>The mesh drawn, whose bounds the renderer's are.</summary>
        internal virtual Mesh DrawnMesh => null;

        /// <summary>The world-space box around the drawn mesh; a point at the object when there is none.</summary>
        public Bounds bounds
        {
            get
            {
                var t = transform;
                var mesh = DrawnMesh;
                if (mesh == null) return new Bounds(t.position, Vector3.zero);
                var local = mesh.bounds;
                var result = new Bounds(t.TransformPoint(local.center), Vector3.zero);
                for (int corner = 0; corner < 8; corner++)
                    result.Encapsulate(t.TransformPoint(local.center + new Vector3(
                        (corner & 1) == 0 ? -local.extents.x : local.extents.x,
                        (corner & 2) == 0 ? -local.extents.y : local.extents.y,
                        (corner & 4) == 0 ? -local.extents.z : local.extents.z)));
                return result;
            }
        }

        protected override void CopyStateFrom(Object original, IReadOnlyDictionary<Object, Object> clones)
        {
            base.CopyStateFrom(original, clones);
            var o = (Renderer)original;
            _sharedMaterials = (Material[])o._sharedMaterials.Clone();
            _block = new Dictionary<int, Texture>(o._block);
        }
    }

    public class MeshRenderer : Renderer
    {
        public MeshRenderer() { }
        public MeshRenderer(IntPtr pointer) : base(pointer) { }

        internal override Mesh DrawnMesh => GetComponent<MeshFilter>()?.sharedMesh;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private Mesh _sharedMesh;

        public SkinnedMeshRenderer() { }
        public SkinnedMeshRenderer(IntPtr pointer) : base(pointer) { }

        public Mesh sharedMesh { get => _sharedMesh; set => _sharedMesh = value; }

        internal override Mesh DrawnMesh => _sharedMesh;
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderer() { }
        public ParticleSystemRenderer(IntPtr pointer) : base(pointer) { }
    }

    public class Animator : Behaviour
    {
        public Animator() { }
        public Animator(IntPtr pointer) : base(pointer) { }

        /// <summary>Advances the animation by deltaTime; the stand-in has no animation clips to play.</summary>
        public void Update(float deltaTime) { }
    }

    public sealed class Camera : Behaviour
    {
        private RenderTexture _targetTexture;
        private Color _backgroundColor;
        private CameraClearFlags _clearFlags;
        private int _cullingMask;
        private bool _orthographic;
        private float _orthographicSize;
        private float _aspect;
        private float _nearClipPlane;
        private float _farClipPlane;
        private bool _allowHDR;
        private bool _allowMSAA;

        public Camera() { }
        public Camera(IntPtr pointer) : base(pointer) { }

        public RenderTexture targetTexture { get => _targetTexture; set => _targetTexture = value; }
        public Color backgroundColor { get => _backgroundColor; set => _backgroundColor = value; }
        public CameraClearFlags clearFlags { get => _clearFlags; set => _clearFlags = value; }
        public int cullingMask { get => _cullingMask; set => _cullingMask = value; }
        public bool orthographic { get => _orthographic; set => _orthographic = value; }
        public float orthographicSize { get => _orthographicSize; set => _orthographicSize = value; }
        public float nearClipPlane { get => _nearClipPlane; set => _nearClipPlane = value; }
        public float farClipPlane { get => _farClipPlane; set => _farClipPlane = value; }
        public bool allowHDR { get => _allowHDR; set => _allowHDR = value; }
        public bool allowMSAA { get => _allowMSAA; set => _allowMSAA = value; }

        public float aspect { get => _aspect; set => _aspect = value; }

        /// <summary>
        /// Renders into the target texture: clears it as its HDAdditionalCameraData's clear mode and
        /// colour say (the scene is not drawn).
        /// </summary>
        public void Render()
        {
            var hd = GetComponent<HDAdditionalCameraData>();
            // Unity would draw the scene here; this only clears, and it reads neither the camera's
            // own clearFlags nor its backgroundColor. A camera without HDAdditionalCameraData
            // throws a NullReferenceException, and so does one with no target texture when the
            // clear mode is Color, where Unity would render to the screen.
            if (hd.clearColorMode == HDAdditionalCameraData.ClearColorMode.Color)
                Array.Fill(_targetTexture.Pixels, (Color32)hd.backgroundColorHDR);
        }

        /// <summary>0..1 across the orthographic view from the lower left; z is the distance in front of the camera.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var t = transform;
            var local = Quaternion.Inverse(t.rotation) * (position - t.position);
            // The orthographic flag is not checked, so a perspective camera also gets this
            // orthographic mapping, unlike Unity, which applies the camera's projection.
            return new Vector3(0.5f + local.x / (2f * _orthographicSize * _aspect), 0.5f + local.y / (2f * _orthographicSize), local.z);
        }
    }

    public sealed class Light : Behaviour
    {
        private LightType _type;

        public Light() { }
        public Light(IntPtr pointer) : base(pointer) { }

        public LightType type { get => _type; set => _type = value; }
    }
}
