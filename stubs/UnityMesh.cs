// Stand-in for the Unity engine's meshes and their GPU buffers. The buffers are plain bytes in
// memory, so reading them back gives the real positions and indices; nothing is drawn.
using System;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private VertexAttributeDescriptor[] attributes = { new VertexAttributeDescriptor(VertexAttribute.Position) };
        private byte[][] streams = { new byte[0] };
        private byte[] indices = new byte[0];
        private SubMeshDescriptor[] subMeshes = { default };
        private Matrix4x4[] bindposeArray = new Matrix4x4[0];
        private BoneWeight[] weights = new BoneWeight[0];

        public IndexFormat indexFormat { get; set; }
        public int vertexCount { get; private set; }
        public GraphicsBuffer.Target vertexBufferTarget { get; set; } = GraphicsBuffer.Target.Vertex;
        public GraphicsBuffer.Target indexBufferTarget { get; set; } = GraphicsBuffer.Target.Index;
        public int vertexBufferCount => streams.Length;

        public Matrix4x4[] bindposes { get => (Matrix4x4[])bindposeArray.Clone(); set => bindposeArray = (Matrix4x4[])value.Clone(); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])weights.Clone(); set => weights = (BoneWeight[])value.Clone(); }

        // Position is the only attribute here, so each vertex of stream 0 starts with its
        // position. Setting them gives the mesh the plain layout: positions only, in one stream.
        public Vector3[] vertices
        {
            get
            {
                var stride = Stride(0);
                return Enumerable.Range(0, vertexCount).Select(i => new Vector3(
                    BitConverter.ToSingle(streams[0], i * stride),
                    BitConverter.ToSingle(streams[0], i * stride + 4),
                    BitConverter.ToSingle(streams[0], i * stride + 8))).ToArray();
            }
            set
            {
                SetVertexBufferParams(value.Length, new VertexAttributeDescriptor(VertexAttribute.Position));
                streams[0] = value.SelectMany(v => new[] { v.x, v.y, v.z }).SelectMany(BitConverter.GetBytes).ToArray();
            }
        }

        // One sub-mesh over all the indices, written in the mesh's index format.
        public int[] triangles
        {
            // Only a setter here; Unity's Mesh.triangles can also be read back.
            set
            {
                SetIndexBufferParams(value.Length, indexFormat);
                indices = value.SelectMany(i => indexFormat == IndexFormat.UInt16
                    ? BitConverter.GetBytes((ushort)i) : BitConverter.GetBytes(i)).ToArray();
                subMeshes = new[] { new SubMeshDescriptor(0, value.Length) };
            }
        }

        public int subMeshCount { get => subMeshes.Length; set => Array.Resize(ref subMeshes, value); }
        public SubMeshDescriptor GetSubMesh(int index) => subMeshes[index];
        /// <summary>
        /// The flags are ignored here, and in SetVertexBufferData and SetIndexBufferData too; in
        /// Unity they decide whether indices are validated and bounds recalculated.
        /// </summary>
        public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags) => subMeshes[index] = desc;

        // Bounds serve only drawing, which the stand-in does not do.
        public void RecalculateBounds() { }

        public VertexAttributeDescriptor[] GetVertexAttributes() => (VertexAttributeDescriptor[])attributes.Clone();

        public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes)
        {
            this.vertexCount = vertexCount;
            this.attributes = (VertexAttributeDescriptor[])attributes.Clone();
            streams = Enumerable.Range(0, attributes.Max(a => a.stream) + 1)
                .Select(stream => new byte[vertexCount * Stride(stream)]).ToArray();
        }

        // Every attribute format here is four bytes a component.
        private int Stride(int stream) => attributes.Where(a => a.stream == stream).Sum(a => a.dimension * 4);
        private int IndexSize => indexFormat == IndexFormat.UInt16 ? 2 : 4;

        public void SetVertexBufferData(byte[] data, int dataStart, int meshBufferStart, int count, int stream, MeshUpdateFlags flags) =>
            Array.Copy(data, dataStart, streams[stream], meshBufferStart, count);

        public void SetIndexBufferParams(int indexCount, IndexFormat format)
        {
            indexFormat = format;
            indices = new byte[indexCount * IndexSize];
        }

        public void SetIndexBufferData(byte[] data, int dataStart, int meshBufferStart, int count, MeshUpdateFlags flags) =>
            Array.Copy(data, dataStart, indices, meshBufferStart, count);

        public GraphicsBuffer GetVertexBuffer(int index) => new GraphicsBuffer(streams[index], vertexCount, Stride(index));
        public GraphicsBuffer GetIndexBuffer() => new GraphicsBuffer(indices, indices.Length / IndexSize, IndexSize);
    }

    public sealed class GraphicsBuffer : IDisposable
    {
        [Flags]
        public enum Target { Vertex = 1, Index = 2, Raw = 32 }

        private readonly byte[] data;

        internal GraphicsBuffer(byte[] data, int count, int stride)
        {
            this.data = data;
            this.count = count;
            this.stride = stride;
        }

        public int count { get; }
        public int stride { get; }
        public void GetData(Array data) => Buffer.BlockCopy(this.data, 0, data, 0, Math.Min(Buffer.ByteLength(data), this.data.Length));
        /// <summary>
        /// Does nothing here; in Unity a buffer from GetVertexBuffer or GetIndexBuffer holds native
        /// memory that Dispose releases.
        /// </summary>
        public void Dispose() { }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }

    [Flags]
    public enum MeshUpdateFlags { Default = 0 }

    public enum VertexAttribute { Position }

    public struct VertexAttributeDescriptor
    {
        public VertexAttributeDescriptor(VertexAttribute attribute, int dimension = 3, int stream = 0)
        {
            this.attribute = attribute;
            this.dimension = dimension;
            this.stream = stream;
        }

        public VertexAttribute attribute { get; }
        public int dimension { get; }
        public int stream { get; }
    }

    public struct SubMeshDescriptor
    {
        public SubMeshDescriptor(int indexStart, int indexCount)
        {
            this.indexStart = indexStart;
            this.indexCount = indexCount;
        }

        public int indexStart { get; }
        public int indexCount { get; }
    }
}
