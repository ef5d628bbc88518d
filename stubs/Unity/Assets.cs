// Stand-in for the Unity engine (UnityEngine, UnityEngine.Rendering): the asset types - meshes, shaders, materials, textures, sprites and Graphics.Blit.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's asset types for the host. Meshes keep checked per-vertex channels, and
    /// shaders take their property ids from one process-wide table. Materials and property blocks
    /// hold values by those ids. Textures keep their texels in memory, and Graphics.Blit and
    /// Texture2D.ReadPixels move them between textures. Sprites cover a rectangle of a texture.
    /// </summary>
    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4,
        RGBAHalf = 17,
        RGBAFloat = 20,
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Default = 7,
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3,
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
    }

    public enum SpriteMeshType
    {
        FullRect = 0,
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            extents = size * 0.5f;
        }

        public Vector3 center { get; set; }

        // Half the size on each axis.
        public Vector3 extents { get; set; }

        public Vector3 min { get { return center - extents; } }
        public Vector3 max { get { return center + extents; } }

        // Grows the box just enough to hold the point.
        public void Encapsulate(Vector3 point)
        {
            Vector3 lo = min;
            Vector3 hi = max;
            lo = new Vector3(Math.Min(lo.x, point.x), Math.Min(lo.y, point.y), Math.Min(lo.z, point.z));
            hi = new Vector3(Math.Max(hi.x, point.x), Math.Max(hi.y, point.y), Math.Max(hi.z, point.z));
            extents = (hi - lo) * 0.5f;
            center = lo + extents;
        }
    }

    // One sub-mesh; every per-vertex channel holds either nothing or one entry per vertex.
    public class Mesh : Object
    {
        const int UvChannels = 8;

        Vector3[] _vertices = new Vector3[0];
        Vector3[] _normals = new Vector3[0];
        Vector4[] _tangents = new Vector4[0];
        readonly Vector2[][] _uvs = new Vector2[UvChannels][];
        int[] _triangles = new int[0];

        public Mesh()
        {
            for (int i = 0; i < UvChannels; i++) _uvs[i] = new Vector2[0];
        }

        public Bounds bounds { get; set; }

        // Setting fewer vertices than the triangles use is refused. When the count changes,
        // the other channels that hold data are cut or padded with zeros to match.
        public Vector3[] vertices
        {
            get { return (Vector3[])_vertices.Clone(); }
            set { PutVertices(Copy(value, "vertices")); }
        }

        public Vector3[] normals
        {
            get { return (Vector3[])_normals.Clone(); }
            set { _normals = Channel(Copy(value, "normals"), "normals"); }
        }

        // Every index must name a vertex and the count must be a multiple of 3. Setting them
        // recalculates the bounds.
        public int[] triangles
        {
            get { return (int[])_triangles.Clone(); }
            set { PutTriangles(Copy(value, "triangles")); }
        }

        public void SetVertices(List<Vector3> inVertices)
        {
            PutVertices(List(inVertices, "inVertices"));
        }

        public void SetNormals(List<Vector3> inNormals)
        {
            _normals = Channel(List(inNormals, "inNormals"), "normals");
        }

        public void SetUVs(int channel, List<Vector2> uvs)
        {
            if (channel < 0 || channel >= UvChannels)
                throw new ArgumentOutOfRangeException(nameof(channel), "UV channel must be 0 to " + (UvChannels - 1));
            _uvs[channel] = Channel(List(uvs, "uvs"), "uv" + (channel == 0 ? "" : (channel + 1).ToString()));
        }

        // Only sub-mesh 0 exists in this stand-in.
        public void SetTriangles(List<int> triangles, int submesh)
        {
            if (submesh != 0)
                throw new ArgumentOutOfRangeException(nameof(submesh), "Failed setting triangles. Submesh index is out of bounds.");
            PutTriangles(List(triangles, "triangles"));
        }

        // The smallest axis-aligned box holding every vertex; an empty box at the origin when there are none.
        public void RecalculateBounds()
        {
            if (_vertices.Length == 0)
            {
                bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            var box = new Bounds(_vertices[0], Vector3.zero);
            for (int i = 1; i < _vertices.Length; i++) box.Encapsulate(_vertices[i]);
            bounds = box;
        }

        // Per-vertex tangents from positions and UV channel 0: each triangle's direction of
        // growing u, summed per vertex, made perpendicular to the normal and normalized; w is -1
        // where the UVs are mirrored. Needs normals and UVs for every vertex.
        public void RecalculateTangents()
        {
            int n = _vertices.Length;
            if (_normals.Length != n || _uvs[0].Length != n)
                throw new InvalidOperationException("RecalculateTangents needs normals and uv for every vertex of mesh '" + name + "'");
            var along = new Vector3[n];
            var across = new Vector3[n];
            for (int t = 0; t + 2 < _triangles.Length; t += 3)
            {
                int i0 = _triangles[t], i1 = _triangles[t + 1], i2 = _triangles[t + 2];
                Vector3 e1 = _vertices[i1] - _vertices[i0];
                Vector3 e2 = _vertices[i2] - _vertices[i0];
                Vector2 d1 = _uvs[0][i1] - _uvs[0][i0];
                Vector2 d2 = _uvs[0][i2] - _uvs[0][i0];
                float det = d1.x * d2.y - d2.x * d1.y;
                if (Math.Abs(det) < 1e-12f) continue;
                float k = 1f / det;
                Vector3 sdir = (e1 * d2.y - e2 * d1.y) * k;
                Vector3 tdir = (e2 * d1.x - e1 * d2.x) * k;
                along[i0] += sdir; along[i1] += sdir; along[i2] += sdir;
                across[i0] += tdir; across[i1] += tdir; across[i2] += tdir;
            }
            var result = new Vector4[n];
            for (int i = 0; i < n; i++)
            {
                Vector3 normal = _normals[i].normalized;
                Vector3 t = (along[i] - normal * Vector3.Dot(normal, along[i])).normalized;
                if (t == Vector3.zero)
                {
                    // No usable UV direction here: any direction at right angles to the normal.
                    Vector3 other = Math.Abs(normal.x) < 0.9f ? Vector3.right : Vector3.up;
                    t = Vector3.Cross(other, normal).normalized;
                }
                float w = Vector3.Dot(Vector3.Cross(normal, t), across[i]) < 0f ? -1f : 1f;
                result[i] = new Vector4(t.x, t.y, t.z, w);
            }
            _tangents = result;
        }

        void PutVertices(Vector3[] values)
        {
            foreach (int index in _triangles)
                if (index >= values.Length)
                    throw new ArgumentException("Mesh.vertices is too small. The supplied vertex array has less vertices than are referenced by the triangles array of mesh '" + name + "'");
            if (values.Length != _vertices.Length)
            {
                _normals = Fit(_normals, values.Length);
                _tangents = Fit(_tangents, values.Length);
                for (int i = 0; i < UvChannels; i++) _uvs[i] = Fit(_uvs[i], values.Length);
            }
            _vertices = values;
        }

        void PutTriangles(int[] values)
        {
            if (values.Length % 3 != 0)
                throw new ArgumentException("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
            foreach (int index in values)
                if (index < 0 || index >= _vertices.Length)
                    throw new ArgumentException("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: "
                        + values.Length + ", VertexCount: " + _vertices.Length);
            _triangles = values;
            RecalculateBounds();
        }

        // A channel is either empty or one entry per vertex.
        T[] Channel<T>(T[] values, string what)
        {
            if (values.Length != 0 && values.Length != _vertices.Length)
                throw new ArgumentException("Mesh." + what + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
            return values;
        }

        static T[] Fit<T>(T[] values, int length)
        {
            if (values.Length == 0) return values;
            var fitted = new T[length];
            Array.Copy(values, fitted, Math.Min(length, values.Length));
            return fitted;
        }

        static T[] Copy<T>(T[] values, string what)
        {
            if (values == null) throw new ArgumentNullException(what);
            return (T[])values.Clone();
        }

        static T[] List<T>(List<T> values, string what)
        {
            if (values == null) throw new ArgumentNullException(what);
            return values.ToArray();
        }
    }

    // A name and a list of typed properties. Property ids are process-wide: one int per distinct name.
    public class Shader : Object
    {
        static readonly object IdsLock = new object();
        static readonly Dictionary<string, int> IdsByName = new Dictionary<string, int>(StringComparer.Ordinal);
        static readonly List<string> NamesById = new List<string>();

        readonly string[] _names;
        readonly ShaderPropertyType[] _types;
        readonly int[] _ids;

        // The engine makes shaders itself; here the host does, with this constructor.
        public Shader(string name, params (string name, ShaderPropertyType type)[] properties)
        {
            this.name = name;
            properties = properties ?? new (string, ShaderPropertyType)[0];
            _names = new string[properties.Length];
            _types = new ShaderPropertyType[properties.Length];
            _ids = new int[properties.Length];
            var seen = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < properties.Length; i++)
            {
                string property = properties[i].name;
                if (string.IsNullOrEmpty(property)) throw new ArgumentException("a shader property needs a name", nameof(properties));
                if (!seen.Add(property)) throw new ArgumentException("shader '" + name + "' declares '" + property + "' twice", nameof(properties));
                _names[i] = property;
                _types[i] = properties[i].type;
                _ids[i] = PropertyToID(property);
            }
        }

        // The same int for the same name, everywhere in the process.
        public static int PropertyToID(string name)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            lock (IdsLock)
            {
                if (IdsByName.TryGetValue(name, out int id)) return id;
                id = NamesById.Count + 1;
                NamesById.Add(name);
                IdsByName.Add(name, id);
                return id;
            }
        }

        public int GetPropertyCount() { return _names.Length; }

        public ShaderPropertyType GetPropertyType(int propertyIndex)
        {
            Check(propertyIndex);
            return _types[propertyIndex];
        }

        public string GetPropertyName(int propertyIndex)
        {
            Check(propertyIndex);
            return _names[propertyIndex];
        }

        internal bool Declares(int nameID)
        {
            return Array.IndexOf(_ids, nameID) >= 0;
        }

        void Check(int propertyIndex)
        {
            if (propertyIndex < 0 || propertyIndex >= _names.Length)
                throw new ArgumentOutOfRangeException(nameof(propertyIndex), "shader '" + name + "' has " + _names.Length + " properties");
        }
    }

    // Values by property id; floats and ints share one slot per id.
    // A value may be set on a property the shader lacks; it is stored all the same.
    public class Material : Object
    {
        const int FromShader = -1;
        /// <summary>
        /// Every shader reports Geometry here, so a material left at -1 reads 2000 whatever its
        /// shader. In Unity, -1 means the shader's own queue, which a transparent shader sets
        /// higher.
        /// </summary>
        const int ShaderQueue = (int)RenderQueue.Geometry;

        Shader _shader;
        readonly Dictionary<int, Vector4> _vectors = new Dictionary<int, Vector4>();
        readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
        readonly Dictionary<int, Texture> _textures = new Dictionary<int, Texture>();
        readonly List<string> _keywords = new List<string>();
        readonly Dictionary<string, string> _tags = new Dictionary<string, string>(StringComparer.Ordinal);
        int _queue = FromShader;

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader));
            _shader = shader;
        }

        // A copy: the same shader, name, values, keywords, tags and queue. Textures are shared, not copied.
        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            _shader = source._shader;
            name = source.name;
            foreach (KeyValuePair<int, Vector4> p in source._vectors) _vectors[p.Key] = p.Value;
            foreach (KeyValuePair<int, float> p in source._floats) _floats[p.Key] = p.Value;
            foreach (KeyValuePair<int, Texture> p in source._textures) _textures[p.Key] = p.Value;
            _keywords.AddRange(source._keywords);
            foreach (KeyValuePair<string, string> p in source._tags) _tags[p.Key] = p.Value;
            _queue = source._queue;
        }

        public Shader shader
        {
            get { return _shader; }
            set
            {
                if (value == null) throw new ArgumentNullException(nameof(value));
                _shader = value;
            }
        }

        // The stored queue, or the shader's (Geometry, 2000) while none is set or after setting -1.
        public int renderQueue
        {
            get { return _queue == FromShader ? ShaderQueue : _queue; }
            set { _queue = value < 0 ? FromShader : value; }
        }

        // True when the shader declares the property.
        public bool HasProperty(string name) { return name != null && _shader.Declares(Shader.PropertyToID(name)); }
        public bool HasProperty(int nameID) { return _shader.Declares(nameID); }

        public Color GetColor(string name) { return GetColor(Shader.PropertyToID(name)); }
        public Color GetColor(int nameID) { return PropertyValues.ToColor(Get(_vectors, nameID)); }
        public void SetColor(string name, Color value) { SetColor(Shader.PropertyToID(name), value); }
        public void SetColor(int nameID, Color value) { _vectors[nameID] = PropertyValues.ToVector(value); }

        public void SetFloat(string name, float value) { SetFloat(Shader.PropertyToID(name), value); }
        public void SetFloat(int nameID, float value) { _floats[nameID] = value; }

        // Ints are kept as floats.
        public void SetInt(string name, int value) { SetInt(Shader.PropertyToID(name), value); }
        public void SetInt(int nameID, int value) { SetFloat(nameID, value); }

        public Texture GetTexture(string name) { return GetTexture(Shader.PropertyToID(name)); }
        public Texture GetTexture(int nameID) { return _textures.TryGetValue(nameID, out Texture t) ? t : null; }
        public void SetTexture(string name, Texture value) { SetTexture(Shader.PropertyToID(name), value); }
        public void SetTexture(int nameID, Texture value) { _textures[nameID] = value; }

        public void EnableKeyword(string keyword)
        {
            if (!string.IsNullOrEmpty(keyword) && !_keywords.Contains(keyword)) _keywords.Add(keyword);
        }

        public void DisableKeyword(string keyword) { _keywords.Remove(keyword); }

        public bool IsKeywordEnabled(string keyword) { return _keywords.Contains(keyword); }

        // An empty value removes the override.
        public void SetOverrideTag(string tag, string val)
        {
            if (tag == null) throw new ArgumentNullException(nameof(tag));
            if (string.IsNullOrEmpty(val)) _tags.Remove(tag);
            else _tags[tag] = val;
        }

        static T Get<T>(Dictionary<int, T> values, int nameID)
        {
            return values.TryGetValue(nameID, out T value) ? value : default(T);
        }
    }

    // Per-renderer overrides of material values, by property id; colours and vectors share a slot.
    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<int, Vector4> _vectors = new Dictionary<int, Vector4>();
        readonly Dictionary<int, float> _floats = new Dictionary<int, float>();

        public void Clear()
        {
            _vectors.Clear();
            _floats.Clear();
        }

        public void SetColor(int nameID, Color value) { _vectors[nameID] = PropertyValues.ToVector(value); }
        public Color GetColor(string name) { return GetColor(Shader.PropertyToID(name)); }
        public Color GetColor(int nameID) { return PropertyValues.ToColor(GetVector(nameID)); }

        public void SetVector(int nameID, Vector4 value) { _vectors[nameID] = value; }
        public Vector4 GetVector(int nameID) { return _vectors.TryGetValue(nameID, out Vector4 v) ? v : Vector4.zero; }

        public void SetFloat(int nameID, float value) { _floats[nameID] = value; }
        public float GetFloat(string name) { return GetFloat(Shader.PropertyToID(name)); }
        public float GetFloat(int nameID) { return _floats.TryGetValue(nameID, out float f) ? f : 0f; }

        // Makes this block hold exactly the other's values (none for null); the two stay separate.
        internal void CopyFrom(MaterialPropertyBlock other)
        {
            if (ReferenceEquals(other, this)) return;
            Clear();
            if (other == null) return;
            foreach (KeyValuePair<int, Vector4> p in other._vectors) _vectors[p.Key] = p.Value;
            foreach (KeyValuePair<int, float> p in other._floats) _floats[p.Key] = p.Value;
        }
    }

    static class PropertyValues
    {
        public static Vector4 ToVector(Color c) { return new Vector4(c.r, c.g, c.b, c.a); }
        public static Color ToColor(Vector4 v) { return new Color(v.x, v.y, v.z, v.w); }
    }

    // A picture of width × height texels. What the graphics card holds (Texels) is what Blit reads
    // and writes; a Texture2D also keeps a copy for scripts, sent to the card by Apply.
    public class Texture : Object
    {
        readonly int _width;
        readonly int _height;
        Color[] _texels;

        internal Texture(int width, int height)
        {
            if (width <= 0 || height <= 0)
                throw new ArgumentException("a texture needs a width and height above 0, not " + width + " x " + height);
            _width = width;
            _height = height;
            _texels = new Color[width * height];
        }

        public int width { get { return _width; } }
        public int height { get { return _height; } }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        // The texels on the graphics card, the live array: width × height, row by row, row 0 at the bottom.
        internal Color[] Texels { get { return _texels; } }

        // Whether the format keeps 8 bits per channel (values clamped to 0..1 in steps of 1/255).
        internal virtual bool EightBit { get { return true; } }

        // Whether the format has no alpha (read back as 1).
        internal virtual bool NoAlpha { get { return false; } }

        // A colour as this texture's format stores it.
        internal Color Stored(Color c)
        {
            if (EightBit)
                c = new Color(Color.ToByte(c.r) / 255f, Color.ToByte(c.g) / 255f, Color.ToByte(c.b) / 255f, Color.ToByte(c.a) / 255f);
            if (NoAlpha) c.a = 1f;
            return c;
        }

        // A texel index on one axis for any whole-number coordinate, following the wrap mode.
        internal static int Address(int i, int size, TextureWrapMode mode)
        {
            switch (mode)
            {
                case TextureWrapMode.Repeat:
                    return ((i % size) + size) % size;
                case TextureWrapMode.Mirror:
                    {
                        int m = ((i % (2 * size)) + 2 * size) % (2 * size);
                        return m < size ? m : 2 * size - 1 - m;
                    }
                case TextureWrapMode.MirrorOnce:
                    return Mathf.Clamp(i < 0 ? -i - 1 : i, 0, size - 1);
                default:
                    return Mathf.Clamp(i, 0, size - 1);
            }
        }
    }

    public class Texture2D : Texture
    {
        readonly TextureFormat _format;
        Color[] _pixels; // the scripts' copy; null once no longer readable

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// mipChain is ignored and no mip levels are ever kept, unlike Unity, which allocates them
        /// for the texture. Only the four formats declared above are accepted, where Unity takes
        /// many more.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : base(width, height)
        {
            if (!Enum.IsDefined(typeof(TextureFormat), textureFormat))
                throw new ArgumentException("unsupported texture format " + textureFormat, nameof(textureFormat));
            _format = textureFormat;
            _pixels = new Color[width * height];
            for (int i = 0; i < _pixels.Length; i++) _pixels[i] = Stored(_pixels[i]);
            Array.Copy(_pixels, Texels, _pixels.Length);
        }

        internal override bool EightBit { get { return _format != TextureFormat.RGBAHalf && _format != TextureFormat.RGBAFloat; } }
        internal override bool NoAlpha { get { return _format == TextureFormat.RGB24; } }

        // Exactly width × height colours, row by row from the bottom row.
        public void SetPixels(Color[] colors)
        {
            Readable();
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (colors.Length != _pixels.Length)
                throw new ArgumentException("SetPixels needs " + _pixels.Length + " colours for " + width + " x " + height + ", not " + colors.Length, nameof(colors));
            for (int i = 0; i < colors.Length; i++) _pixels[i] = Stored(colors[i]);
        }

        public Color[] GetPixels()
        {
            Readable();
            return (Color[])_pixels.Clone();
        }

        public Color32[] GetPixels32()
        {
            Readable();
            var result = new Color32[_pixels.Length];
            for (int i = 0; i < _pixels.Length; i++) result[i] = _pixels[i];
            return result;
        }

        // Coordinates outside the texture wrap or clamp as the wrap mode says.
        public Color GetPixel(int x, int y)
        {
            Readable();
            return _pixels[Index(x, y)];
        }

        // Sends the scripts' copy to the graphics card; after makeNoLongerReadable the copy is gone.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            // updateMipmaps has no effect, since this texture has no mip levels; in Unity it
            // regenerates them from the new pixels.
            Readable();
            Array.Copy(_pixels, Texels, _pixels.Length);
            if (makeNoLongerReadable) _pixels = null;
        }

        // Copies a block of RenderTexture.active into the scripts' copy, its lower left corner at
        // (destX, destY). The block must lie inside both textures.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            Readable();
            RenderTexture from = RenderTexture.active;
            if (from == null) throw new InvalidOperationException("ReadPixels needs an active RenderTexture to read from");
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            if (w < 0 || h < 0 || sx < 0 || sy < 0 || sx + w > from.width || sy + h > from.height)
                throw new ArgumentException("Trying to read pixel out of bounds: " + source + " of a " + from.width + " x " + from.height + " render texture");
            if (destX < 0 || destY < 0 || destX + w > width || destY + h > height)
                throw new ArgumentException("ReadPixels destination (" + destX + ", " + destY + ") with " + w + " x " + h + " falls outside " + width + " x " + height);
            Color[] texels = from.Texels;
            for (int row = 0; row < h; row++)
                for (int col = 0; col < w; col++)
                    _pixels[(destY + row) * width + destX + col] = Stored(texels[(sy + row) * from.width + sx + col]);
        }

        int Index(int x, int y)
        {
            return Address(y, height, wrapMode) * width + Address(x, width, wrapMode);
        }

        void Readable()
        {
            if (_pixels == null)
                throw new InvalidOperationException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
        }
    }

    public class RenderTexture : Texture
    {
        /// <summary>
        /// Released temporaries stay in this pool for the life of the process. Unity frees
        /// temporaries left unused for a few frames.
        /// </summary>
        static readonly List<RenderTexture> Free = new List<RenderTexture>();

        readonly int _depth;
        readonly RenderTextureFormat _format;
        bool _temporary;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : base(width, height)
        {
            if (!Enum.IsDefined(typeof(RenderTextureFormat), format))
                throw new ArgumentException("unsupported render texture format " + format, nameof(format));
            _depth = depth;
            _format = format;
        }

        // The target that ReadPixels reads from; Graphics.Blit sets it to its destination.
        public static RenderTexture active { get; set; }

        internal override bool EightBit { get { return _format == RenderTextureFormat.ARGB32 || _format == RenderTextureFormat.Default; } }

        // A released temporary of the same size, depth and format when there is one (its texels
        // as they were left), otherwise a new one.
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default)
        {
            for (int i = 0; i < Free.Count; i++)
            {
                RenderTexture rt = Free[i];
                if (rt.width == width && rt.height == height && rt._depth == depthBuffer && rt._format == format)
                {
                    Free.RemoveAt(i);
                    return rt;
                }
            }
            return new RenderTexture(width, height, depthBuffer, format) { _temporary = true };
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if ((object)temp == null || !temp._temporary || Free.Contains(temp)) return;
            Free.Add(temp);
        }
    }

    public static class Graphics
    {
        // Scales the whole source onto the whole destination: shrinking, each destination texel is
        // the average of the source area it covers; growing, it samples the source bilinearly
        // (nearest with Point filtering). The destination becomes RenderTexture.active.
        public static void Blit(Texture source, RenderTexture dest)
        {
            if ((object)source == null) throw new ArgumentNullException(nameof(source));
            if ((object)dest == null) throw new ArgumentNullException(nameof(dest), "this stand-in has no screen to blit to");
            // Unity performs the blit with a shader that samples through the texture's filter mode
            // and mipmaps. A shrunken result there can differ from the exact area average worked
            // out here.
            bool point = source.filterMode == FilterMode.Point;
            Taps(source.width, dest.width, point, source.wrapMode, out int[][] xs, out float[][] xw);
            Taps(source.height, dest.height, point, source.wrapMode, out int[][] ys, out float[][] yw);
            Color[] from = (Color[])source.Texels.Clone();
            Color[] to = dest.Texels;
            int sw = source.width;
            for (int dy = 0; dy < dest.height; dy++)
            {
                for (int dx = 0; dx < dest.width; dx++)
                {
                    float r = 0f, g = 0f, b = 0f, a = 0f;
                    for (int j = 0; j < ys[dy].Length; j++)
                    {
                        int rowStart = ys[dy][j] * sw;
                        for (int i = 0; i < xs[dx].Length; i++)
                        {
                            float k = yw[dy][j] * xw[dx][i];
                            Color c = from[rowStart + xs[dx][i]];
                            r += c.r * k;
                            g += c.g * k;
                            b += c.b * k;
                            a += c.a * k;
                        }
                    }
                    to[dy * dest.width + dx] = dest.Stored(new Color(r, g, b, a));
                }
            }
            RenderTexture.active = dest;
        }

        // For each destination texel on one axis, the source texels it takes and their weights (summing to 1).
        static void Taps(int src, int dst, bool point, TextureWrapMode wrap, out int[][] index, out float[][] weight)
        {
            index = new int[dst][];
            weight = new float[dst][];
            double scale = src / (double)dst;
            for (int d = 0; d < dst; d++)
            {
                var idx = new List<int>();
                var w = new List<float>();
                if (src >= dst)
                {
                    double start = d * scale, end = (d + 1) * scale;
                    for (int s = (int)Math.Floor(start); s < end && s < src; s++)
                    {
                        double cover = Math.Min(end, s + 1) - Math.Max(start, s);
                        if (cover <= 1e-9) continue;
                        idx.Add(s);
                        w.Add((float)(cover / scale));
                    }
                }
                else if (point)
                {
                    idx.Add(Math.Min(src - 1, (int)Math.Floor((d + 0.5) * scale)));
                    w.Add(1f);
                }
                else
                {
                    double u = (d + 0.5) * scale - 0.5;
                    int i0 = (int)Math.Floor(u);
                    float f = (float)(u - i0);
                    idx.Add(Texture.Address(i0, src, wrap));
                    w.Add(1f - f);
                    idx.Add(Texture.Address(i0 + 1, src, wrap));
                    w.Add(f);
                }
                float sum = 0f;
                foreach (float x in w) sum += x;
                for (int i = 0; i < w.Count; i++) w[i] /= sum;
                index[d] = idx.ToArray();
                weight[d] = w.ToArray();
            }
        }
    }

    public class Sprite : Object
    {
        Texture2D _texture;
        Rect _rect;
        float _pixelsPerUnit;

        Sprite() { }

        // rect is in texels of the texture and must lie inside it.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            if (rect.x < 0f || rect.y < 0f || rect.width <= 0f || rect.height <= 0f
                || rect.x + rect.width > texture.width || rect.y + rect.height > texture.height)
                throw new ArgumentException("Could not create sprite: the rectangle " + rect + " is outside the " + texture.width + " x " + texture.height + " texture", nameof(rect));
            if (!(pixelsPerUnit > 0f)) throw new ArgumentException("pixelsPerUnit must be above 0", nameof(pixelsPerUnit));
            // pivot, extrude and meshType are dropped in this stub. Unity keeps the pivot,
            // readable as Sprite.pivot, and builds the sprite's mesh from the mesh type.
            return new Sprite
            {
                _texture = texture,
                _rect = rect,
                _pixelsPerUnit = pixelsPerUnit,
            };
        }

        public Texture2D texture { get { return _texture; } }
        public Rect rect { get { return _rect; } }

        public float pixelsPerUnit { get { return _pixelsPerUnit; } }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType
    {
        Color = 0,
        Float = 2,
        Range = 3,
        Texture = 4,
    }

    public enum BlendMode
    {
        Zero = 0,
        One = 1,
        SrcAlpha = 5,
        OneMinusSrcAlpha = 10,
    }

    public enum RenderQueue
    {
        Geometry = 2000,
        AlphaTest = 2450,
        Transparent = 3000,
    }

    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
    }
}
