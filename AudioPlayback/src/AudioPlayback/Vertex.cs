/*
 * Describes a vertex stream for Direct3D 9 drawing. Subclasses supply the native vertex buffer and
 * declaration, and this base turns its stored primitive type, texture count, diffuse flag, stride
 * and vertex count into the values a draw call needs: primitive type, primitive count and FVF
 * code. As a DrawingResource, every vertex object is registered for device loss and reset
 * callbacks.
 */
using System;
using System.Diagnostics;

namespace AudioPlayback
{
    public abstract unsafe partial class Vertex
        : DrawingResource
    {
        public abstract NativeVertexBuffer* D3D9_GetVertexBuffer();
        public abstract NativeVertexDeclaration* D3D9_GetVertexDcl();

        public int D3D9_GetVertexStrideSize()
        {
            return this.StrideSize;
        }
        
        public int D3D9_GetVertexCount()
        {
            return this.VertexCount;
        }
        
        /// <summary>
        /// A triangle list of 9 vertices gives 3, and a point list returns the vertex count
        /// unchanged.
        /// </summary>
        public int D3D9_GetPrimitiveCount()
        {
            switch (this.Type)
            {
                case PrimType.LINELIST:
                    return this.VertexCount / 2;

                case PrimType.TRIANGLELIST:
                    return this.VertexCount / 3;
                   
                case PrimType.LINESTRIP:
                    return Math.Max(this.VertexCount - 1, 0);

                case PrimType.TRIANGLESTRIP:
                    return Math.Max(this.VertexCount - 2, 0);
                     
                case PrimType.POINTLIST:
                    return this.VertexCount;
                    
                case PrimType.TRIANGLEFAN:
                    // A fan of n vertices gives n − 2 triangles, so 5 vertices give 3; fewer than
                    // 2 vertices are clamped to 0 instead of going negative.
                    int num = (this.VertexCount - 2);
                    int num2;
                    if (num >= 0)
                    {
                        num2 = num;
                    }
                    else
                    {
                        num2 = 0;
                    }
                    return num2;
                    
            }
            // Reached only for a Type outside the listed cases; in release builds the assert is
            // compiled out and 0 is returned.
            Debug.Assert(false);
            return 0;
        }

        /// <summary>
        /// Texture counts 1 to 8 select one of eight codes from the table for the diffuse setting,
        /// and any other count, 0 included, misses every case and gets the fallback. For example,
        /// bUseDiffuse true with TextureCount 2 hits case 1 and returns 578, while TextureCount 0
        /// returns 66.
        /// </summary>
        public uint D3D9_GetFVF()
        {
            if (this.bUseDiffuse)
            {
                switch (this.TextureCount - 1)
                {
                    case 0:
                        return 322;

                    case 1:
                        return 578;

                    case 2:
                        return 834;

                    case 3:
                        return 1090;

                    case 4:
                        return 1346;

                    case 5:
                        return 1602;

                    case 6:
                        return 1858;

                    case 7:
                        return 2114;
                }
                return 66;
            }
            switch (this.TextureCount - 1)
            {
                case 0:
                    return 258;

                case 1:
                    return 514;

                case 2:
                    return 770;

                case 3:
                    return 1026;

                case 4:
                    return 1282;

                case 5:
                    return 1538;

                case 6:
                    return 1794;

                case 7:
                    return 2050;
            }
            return 2;
        }

        /// <summary>
        /// POINTLIST and any value not listed both map to D3DPT_POINTLIST.
        /// </summary>
        public NativePrimitiveType D3D9_GetPT()
        {
            switch (this.Type)
            {
                case PrimType.LINELIST:
                    return NativePrimitiveType.D3DPT_LINELIST;

                case PrimType.LINESTRIP:
                    return NativePrimitiveType.D3DPT_LINESTRIP;

                case PrimType.TRIANGLELIST:
                    return NativePrimitiveType.D3DPT_TRIANGLELIST;

                case PrimType.TRIANGLESTRIP:
                    return NativePrimitiveType.D3DPT_TRIANGLESTRIP;

                case PrimType.TRIANGLEFAN:
                    return NativePrimitiveType.D3DPT_TRIANGLEFAN;
            }
            return NativePrimitiveType.D3DPT_POINTLIST;
        }

        /// <summary>
        /// Returns the base field VertexDecl, whereas the abstract D3D9_GetVertexDcl asks the
        /// subclass, so the two can differ.
        /// </summary>
        public NativeVertexDeclaration* D3D9_GetVertexDecl()
        {
            return this.VertexDecl;
        }

        protected int TextureCount;
        protected bool bUseDiffuse;
        /// <summary>
        /// Bytes per vertex; StaticVertex multiplies it by the vertex count to size its buffer.
        /// </summary>
        protected int StrideSize;
        protected int VertexCount;
        protected PrimType Type;
        protected NativeVertexDeclaration* VertexDecl;
    }
}
