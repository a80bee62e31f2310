/*
 * The rest of Vertex (the description every vertex stream starts with) and of StaticVertex (its
 * buffer, made once on the device from the caller's data).
 */
namespace AudioPlayback
{
    public abstract unsafe partial class Vertex
    {
        protected Vertex(PrimType pt, int texture_count, bool use_diffuse, int stride_size, int vertex_count)
        {
            Type = pt;
            TextureCount = texture_count;
            bUseDiffuse = use_diffuse;
            StrideSize = stride_size;
            VertexCount = vertex_count;
        }
    }

    public sealed unsafe partial class StaticVertex
    {
        /// <summary>Makes the buffer, fills it with size bytes of pvertex_data, and declares its FVF.</summary>
        private void createVertexBuffer(void* pvertex_data, int size)
        {
            Direct3DDevice* device = Drawing.D3D9_GetDevice();
            NativeVertexBuffer* buffer;
            Drawing.check(D3D9.CreateVertexBuffer(device, size, &buffer), "CreateVertexBuffer");
            vertexBuffer = buffer;
            bufferSize = size;
            Drawing.check(D3D9.WriteVertexBuffer(buffer, pvertex_data, size), "VertexBuffer.Lock");
            NativeVertexDeclaration* declaration;
            Drawing.check(D3D9.CreateVertexDeclaration(device, D3D9_GetFVF(), &declaration), "CreateVertexDeclaration");
            vertexDcl = declaration;
        }

        private void releaseVertexBuffer()
        {
            if (vertexDcl != null)
            {
                D3D9.Release(vertexDcl);
                vertexDcl = null;
            }
            if (vertexBuffer != null)
            {
                D3D9.Release(vertexBuffer);
                vertexBuffer = null;
            }
            bufferSize = 0;
        }
    }
}
