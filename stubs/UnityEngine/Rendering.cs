// Stand-in for the Unity engine's meshes, renderers, materials and textures. A mesh made not readable
// (UploadMeshData(true)) keeps its data only in the vertex and index buffers that GetVertexBuffer and
// GetIndexBuffer return: positions at offset 0, then the first UV set, in one stream.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
    public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0 }
    public enum VertexAttributeFormat { Float32, Float16, UNorm8, SNorm8, UInt32 }

    public struct SubMeshDescriptor
    {
        public int indexStart, indexCount, baseVertex;
        public MeshTopology topology;
    }
}

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
    public enum TextureFormat { ARGB32 = 5, RGBA32 = 4, BGRA32 = 14 }
    public enum TextureWrapMode { Repeat, Clamp }

    /// <summary>A block of bytes standing for a buffer in graphics memory.</summary>
    public sealed class GraphicsBuffer(byte[] bytes) : IDisposable
    {
        public void GetData(Array data) => Buffer.BlockCopy(bytes, 0, data, 0, Math.Min(bytes.Length, Buffer.ByteLength(data)));
        /// <summary>
        /// Nothing is released here, unlike Unity, where Dispose frees the buffer's graphics
        /// memory.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class Mesh : Object
    {
        Vector3[] points = new Vector3[0];
        Vector2[] uvs;
        readonly List<int[]> subMeshes = new() { new int[0] };
        byte[] vertexBuffer, indexBuffer;
        public IndexFormat indexFormat = IndexFormat.UInt16;
        public bool isReadable { get; private set; } = true;
        public bool dynamic { get; private set; }

        public int vertexCount => isReadable ? points.Length : vertexBuffer.Length / GetVertexBufferStride(0);
        public int subMeshCount => subMeshes.Count;
        public Vector3[] vertices { get => Readable(points).ToArray(); set { points = value.ToArray(); uvs = null; } }
        public int[] triangles { get => Readable(subMeshes).SelectMany(s => s).ToArray(); set => SetTriangles(value, 0); }
        public Bounds bounds
        {
            get
            {
                var b = new Bounds(points.FirstOrDefault(), Vector3.zero);
                foreach (Vector3 p in points) b.Encapsulate(p);
                return b;
            }
        }

        T Readable<T>(T data) => isReadable ? data : throw new InvalidOperationException($"Mesh '{name}' is not readable");

        public void MarkDynamic() => dynamic = true;
        public void Clear() { points = new Vector3[0]; uvs = null; subMeshes.Clear(); subMeshes.Add(new int[0]); }
        public void SetVertices(List<Vector3> inVertices) => points = inVertices.ToArray();
        /// <summary>
        /// The channel argument is ignored, so every call replaces the first UV set, whereas Unity
        /// writes the channel it is given.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> inUvs) => uvs = inUvs.ToArray();
        public void SetTriangles(IEnumerable<int> inTriangles, int submesh)
        {
            while (subMeshes.Count <= submesh) subMeshes.Add(new int[0]);
            subMeshes[submesh] = inTriangles.ToArray();
        }

        /// <summary>Sends the data to the buffers; markNoLongerReadable drops the readable copy.</summary>
        public void UploadMeshData(bool markNoLongerReadable)
        {
            int stride = GetVertexBufferStride(0);
            vertexBuffer = new byte[points.Length * stride];
            for (int i = 0; i < points.Length; i++)
            {
                var values = new List<float> { points[i].x, points[i].y, points[i].z };
                if (uvs != null) values.AddRange(new[] { uvs[i].x, uvs[i].y });
                Buffer.BlockCopy(values.ToArray(), 0, vertexBuffer, i * stride, values.Count * 4);
            }
            int[] all = subMeshes.SelectMany(s => s).ToArray();
            indexBuffer = indexFormat == IndexFormat.UInt32 ? new byte[all.Length * 4] : new byte[all.Length * 2];
            if (indexFormat == IndexFormat.UInt32) Buffer.BlockCopy(all, 0, indexBuffer, 0, indexBuffer.Length);
            else Buffer.BlockCopy(all.Select(i => (ushort)i).ToArray(), 0, indexBuffer, 0, indexBuffer.Length);
            if (markNoLongerReadable) isReadable = false;
        }

        public SubMeshDescriptor GetSubMesh(int index) => new()
        {
            indexStart = subMeshes.Take(index).Sum(s => s.Length), indexCount = subMeshes[index].Length,
            topology = MeshTopology.Triangles
        };
        /// <summary>
        /// Format, dimension, stream and offset are fixed answers here whatever the mesh holds,
        /// whereas Unity reports the mesh's actual vertex layout.
        /// </summary>
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute attribute) => VertexAttributeFormat.Float32;
        public int GetVertexAttributeDimension(VertexAttribute attribute) => attribute == VertexAttribute.Position ? 3 : 2;
        public int GetVertexAttributeStream(VertexAttribute attribute) => 0;
        public int GetVertexAttributeOffset(VertexAttribute attribute) => attribute == VertexAttribute.Position ? 0 : 12;
        public int GetVertexBufferStride(int stream) => uvs != null ? 20 : 12;
        public GraphicsBuffer GetVertexBuffer(int index) => new(vertexBuffer ?? new byte[0]);
        public GraphicsBuffer GetIndexBuffer() => new(indexBuffer ?? new byte[0]);
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true, receiveShadows = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public Material sharedMaterial;
        /// <summary>
        /// Unity's isVisible is true only when some camera renders the object; this stub reports
        /// only that the renderer is enabled on an active GameObject.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;

        /// <summary>The world box around the corners of its mesh's box.</summary>
        public Bounds bounds
        {
            get
            {
                Matrix4x4 world = transform.localToWorldMatrix;
                if (!TryGetComponent(out MeshFilter filter) || !filter.sharedMesh) return new Bounds(transform.position, Vector3.zero);
                Bounds local = filter.sharedMesh.bounds;
                var box = new Bounds(world.MultiplyPoint3x4(local.min), Vector3.zero);
                for (int corner = 0; corner < 8; corner++)
                    box.Encapsulate(world.MultiplyPoint3x4(new Vector3(
                        (corner & 1) == 0 ? local.min.x : local.max.x,
                        (corner & 2) == 0 ? local.min.y : local.max.y,
                        (corner & 4) == 0 ? local.min.z : local.max.z)));
                return box;
            }
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class Shader : Object
    {
        /// <summary>Only the engine's built-in shaders are found.</summary>
        public static Shader Find(string name) =>
            name is "Sprites/Default" or "UI/Default" ? new Shader { name = name } : null;
    }

    public sealed class Material(Shader shader) : Object
    {
        public Shader shader { get; } = shader;
        public Texture mainTexture;
        public Color color = Color.white;
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode;
    }

    public sealed class Texture2D : Texture
    {
        public TextureFormat format { get; }
        byte[] data;
        public bool isReadable { get; private set; } = true;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height; format = textureFormat;
            data = new byte[width * height * 4];
        }

        /// <summary>Writes one pixel in the texture's own byte order, rows from the bottom.</summary>
        public void SetPixel(int x, int y, Color color)
        {
            byte[] c = { Byte(color.r), Byte(color.g), Byte(color.b), Byte(color.a) };
            byte[] order = format == TextureFormat.BGRA32 ? new[] { c[2], c[1], c[0], c[3] }
                : format == TextureFormat.ARGB32 ? new[] { c[3], c[0], c[1], c[2] } : c;
            Array.Copy(order, 0, data, (y * width + x) * 4, 4);
        }
        static byte Byte(float v) => (byte)Math.Round(Mathf.Clamp01(v) * 255);

        public void LoadRawTextureData(byte[] bytes) => data = (byte[])bytes.Clone();
        public byte[] GetRawTextureData() => (byte[])data.Clone();
        /// <summary>
        /// Making the texture not readable only sets the flag here: the pixel data stays, and
        /// SetPixel and GetRawTextureData still work, whereas Unity frees the CPU copy.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) isReadable = false; }
    }

    public sealed class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        public bool released { get; private set; }
        public void Release() => released = true;
    }
}
