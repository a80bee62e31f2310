/*
 * A vertex resource whose buffer is created once in the constructor from caller-supplied data and
 * released on Dispose; device loss and reset are ignored, so the buffer is kept as it is.
 */
using System.Runtime.InteropServices;

namespace AudioPlayback
{
    public sealed unsafe partial class StaticVertex
        : Vertex
    {
        public StaticVertex(PrimType pt, int texture_count, [MarshalAs(UnmanagedType.U1)] bool use_diffuse, void* pvertex_data, int stride_size, int vertex_count): base(pt, texture_count, use_diffuse, stride_size, vertex_count)
        {
            bool a = false;
            try
            {
                // The size in bytes is stride times count, so six 24-byte vertices need 144; the
                // product is an int, so the inputs must not be large enough to overflow it.
                this.createVertexBuffer(pvertex_data, stride_size * vertex_count);
                a = true;
            }
            finally
            {
                // If createVertexBuffer threw, the base constructor has already registered this
                // object, so Dispose(true) removes it from the manager before the exception
                // propagates.
                if (!a)
                {
                    base.Dispose(true);
                }
            }
        }

        private void finalizeVertexBuffer()
        {
            releaseVertexBuffer();
        }

        private void destroyVertexBuffer()
        {
            releaseVertexBuffer();
        }

        public sealed override void onLostDevice()
        {
        }

        public sealed override void onResetDevice()
        {
        }

        public sealed override NativeVertexBuffer* D3D9_GetVertexBuffer()
        {
            return this.vertexBuffer;
        }

        public sealed override NativeVertexDeclaration* D3D9_GetVertexDcl()
        {
            return this.vertexDcl;
        }

        protected sealed override void Dispose([MarshalAs(UnmanagedType.U1)] bool a)
        {
            if (a)
            {
                try
                {
                    this.releaseVertexBuffer();
                    // The return does not skip the finally, so the buffer is released first and
                    // the base then unregisters; the block below runs only on the false path, in
                    // the same order.
                    return;
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            try
            {
                this.releaseVertexBuffer();
            }
            finally
            {
                base.Dispose(false);
            }
        }

        private NativeVertexBuffer* vertexBuffer;
        private NativeVertexDeclaration* vertexDcl;
        private int bufferSize;
    }
}
