/*
 * The rest of the texture classes: making and releasing each kind's native texture, the render
 * target's read-back into system memory, and the dynamic texture's upload of rows of pixels.
 */
using System;
using System.Collections.Generic;

namespace AudioPlayback
{
    public sealed partial class TargetTexture
    {
        private const uint D3DUSAGE_RENDERTARGET = 1;

        public TargetTexture(int width, int height, int actual_width, int actual_height)
            : this(width, height, actual_width, actual_height, ColorFmt.A8R8G8B8)
        {
        }

        /// <summary>
        /// A render target texture of the actual size (the buffer), drawn to as width x height.
        /// </summary>
        public TargetTexture(int width, int height, int actual_width, int actual_height, ColorFmt format)
        {
            this.width = width;
            this.height = height;
            this.backStore_actualWidth = actual_width;
            this.backStore_actualHeight = actual_height;
            this.privateFormat = format;
            create();
        }

        private unsafe void create()
        {
            NativeTexture* texture;
            Drawing.check(D3D9.CreateTexture(Drawing.D3D9_GetDevice(), backStore_actualWidth, backStore_actualHeight, 1,
                D3DUSAGE_RENDERTARGET, D3D9_GetFmt(), Direct3DPool.m_default, &texture), "CreateTexture (render target)");
            pTexture = texture;
            NativeHandle* surface;
            Drawing.check(D3D9.GetSurfaceLevel(texture, 0, &surface), "GetSurfaceLevel");
            pSurface = surface;
        }

        private unsafe void clear()
        {
            disposeAndNull(ref surfaceY);
            disposeAndNull(ref surfaceU);
            disposeAndNull(ref surfaceV);
            disposeAndNull(ref surfaceUV);
            disposeAndNull(ref vertexY);
            disposeAndNull(ref vertexUV);
            if (pSurface != null)
            {
                D3D9.Release(pSurface);
                pSurface = null;
            }
            if (pTexture != null)
            {
                D3D9.Release(pTexture);
                pTexture = null;
            }
        }

        private static void disposeAndNull<T>(ref T resource) where T : class, IDisposable
        {
            if (resource != null)
            {
                resource.Dispose();
                resource = null;
            }
        }

        /// <summary>
        /// The picture in system memory in the format asked for. RGB formats are read back as
        /// they are; YV12, NV12, YUY2 and UYVY are first converted on the device by the engine's
        /// RGB-to-YUV shaders (BT.601, studio range), each output pixel packing four samples of a
        /// plane, and the planes are read back (YUY2's and UYVY's Y and U, V planes interleave
        /// as they are copied out).
        /// </summary>
        public SystemMemorySurface GetResultSysSurface(SystemMemorySurface cached_surface, ColorFmt format)
        {
            if (format != ColorFmt.YV12 && format != ColorFmt.NV12 && format != ColorFmt.YUY2 && format != ColorFmt.UYVY)
            {
                return SystemMemorySurface.readRenderTarget(this, cached_surface, format);
            }
            int w = backStore_actualWidth;
            int h = backStore_actualHeight;
            prepareYUV(format);
            EngineResource resource = Engine.resource;
            // Y: four neighbouring pixels of a row each
            float texel = 1.0f / w;
            convert(surfaceY, vertexY, resource.psRGBtoY, TextureFiltering.Point,
                new Vector4(-1.5f * texel, 0f, 0f, 0f), new Vector4(-0.5f * texel, 0f, 0f, 0f),
                new Vector4(0.5f * texel, 0f, 0f, 0f), new Vector4(1.5f * texel, 0f, 0f, 0f),
                new Vector4(0.257f, 0.504f, 0.098f, 0f), new Vector4(16f / 255f, 16f / 255f, 16f / 255f, 16f / 255f));
            if (format == ColorFmt.YV12)
            {
                // U and V: the means of four 2 x 2 blocks of a row pair each (linear filtering)
                float[] u = { -0.148f, -0.291f, 0.439f };
                float[] v = { 0.439f, -0.368f, -0.071f };
                float[][] coefficients = { u, v };
                TargetSurface[] planes = { surfaceU, surfaceV };
                for (int i = 0; i < 2; i++)
                {
                    convert(planes[i], vertexUV, resource.psRGBtoUV, TextureFiltering.Linear,
                        new Vector4(-3f * texel, 0f, 0f, 0f), new Vector4(-1f * texel, 0f, 0f, 0f),
                        new Vector4(1f * texel, 0f, 0f, 0f), new Vector4(3f * texel, 0f, 0f, 0f),
                        new Vector4(coefficients[i][0], coefficients[i][1], coefficients[i][2], 0f),
                        new Vector4(128f / 255f, 128f / 255f, 128f / 255f, 128f / 255f));
                }
                return SystemMemorySurfaceYV12.readPlanes(cached_surface, w, h, surfaceY, surfaceU, surfaceV);
            }
            // UV: two U, V pairs of 2 x 2 blocks each for NV12, of 2 x 1 (one row) for YUY2 and
            // UYVY (w is the alpha, forced to 1)
            convert(surfaceUV, vertexUV, resource.psRGBtoUV_NV12, TextureFiltering.Linear,
                new Vector4(-1f * texel, 0f, 0f, 1f), new Vector4(1f * texel, 0f, 0f, 1f),
                new Vector4(-0.148f, -0.291f, 0.439f, 128f / 255f), new Vector4(0.439f, -0.368f, -0.071f, 128f / 255f));
            if (format != ColorFmt.NV12)
            {
                return SystemMemorySurfaceYUY2.readPlanes(cached_surface, w, h, format, surfaceY, surfaceUV);
            }
            return SystemMemorySurfaceNV12.readPlanes(cached_surface, w, h, surfaceY, surfaceUV);
        }

        /// <summary>
        /// Makes the planes a conversion draws into, once: Y is a quarter of the width; YV12's U
        /// and V an eighth of the width and half the height, NV12's UV a quarter and a half,
        /// YUY2's and UYVY's UV a quarter and the whole height.
        /// </summary>
        private void prepareYUV(ColorFmt format)
        {
            int w = backStore_actualWidth;
            int h = backStore_actualHeight;
            int uv_height = format == ColorFmt.NV12 ? h / 2 : h;
            if (surfaceY == null)
            {
                surfaceY = new TargetSurface(w / 4, h, ColorFmt.A8R8G8B8);
                vertexY = Drawing.CreateRectVertex(1, w / 4, h, true);
            }
            if (format == ColorFmt.YV12 && surfaceU == null)
            {
                disposeAndNull(ref surfaceUV);
                disposeAndNull(ref vertexUV);
                surfaceU = new TargetSurface(w / 8, h / 2, ColorFmt.A8R8G8B8);
                surfaceV = new TargetSurface(w / 8, h / 2, ColorFmt.A8R8G8B8);
                vertexUV = Drawing.CreateRectVertex(1, w / 8, h / 2, true);
            }
            else if (format != ColorFmt.YV12 && (surfaceUV == null || surfaceUV.Height != uv_height))
            {
                disposeAndNull(ref surfaceU);
                disposeAndNull(ref surfaceV);
                disposeAndNull(ref surfaceUV);
                disposeAndNull(ref vertexUV);
                surfaceUV = new TargetSurface(w / 4, uv_height, ColorFmt.A8R8G8B8);
                vertexUV = Drawing.CreateRectVertex(1, w / 4, uv_height, true);
            }
        }

        /// <summary>Draws this picture into one plane with the shader and its constants.</summary>
        private void convert(TargetSurface plane, Vertex vertex, PixelShader shader, TextureFiltering filter, params Vector4[] constants)
        {
            DrawArg arg = default(DrawArg);
            arg.RenderingTarget = plane;
            arg.Texture0 = this;
            arg.Vertex = vertex;
            arg.TextureFilter = filter;
            arg.PixelShader = shader;
            arg.PixelShaderConstant = new List<Vector4>(constants);
            try
            {
                Drawing.Draw(arg);
            }
            finally
            {
                foreach (Vector4 constant in constants)
                {
                    constant.Dispose();
                }
            }
        }
    }

    public sealed partial class TextureFromFile
    {
        public TextureFromFile(string file_path)
            : this(file_path, false)
        {
        }

        /// <summary>Reads the image file into an A8R8G8B8 texture, in system memory if asked.</summary>
        public unsafe TextureFromFile(string file_path, bool in_system_memory)
        {
            FilePath = file_path;
            inSystemMemory = in_system_memory;
            NativeTexture* texture;
            Drawing.check(D3DX.CreateTextureFromFile(Drawing.D3D9_GetDevice(), file_path,
                in_system_memory ? Direct3DPool.m_systemmem : Drawing.D3D9_getManagedPool(), &texture), "CreateTextureFromFile " + file_path);
            pTexture = texture;
            D3DFormat format;
            fixed (int* w = &width, h = &height)
            {
                D3D9.GetLevelDesc(texture, 0, w, h, &format);
            }
            privateFormat = ColorFmt.A8R8G8B8;
        }

        private unsafe void onDestruct()
        {
            if (pTexture != null)
            {
                D3D9.Release(pTexture);
                pTexture = null;
            }
        }

        private void onFinalize()
        {
            onDestruct();
        }
    }

    public sealed partial class TextureFromResource
    {
        /// <summary>
        /// Reads the image this module keeps under the resource id.
        /// </summary>
        public unsafe TextureFromResource(int resource_id)
        {
            ResourceId = resource_id;
            NativeTexture* texture = null;
            int hr = D3DX.CreateTextureFromResource(Drawing.D3D9_GetDevice(), typeof(TextureFromResource).Assembly, resource_id, &texture);
            Drawing.check(hr, "CreateTextureFromResource " + resource_id);
            pTexture = texture;
            D3DFormat format;
            fixed (int* w = &width, h = &height)
            {
                D3D9.GetLevelDesc(texture, 0, w, h, &format);
            }
            privateFormat = ColorFmt.A8R8G8B8;
        }

        private unsafe void onDestruct()
        {
            if (pTexture != null)
            {
                D3D9.Release(pTexture);
                pTexture = null;
            }
        }

        private void onFinalize()
        {
            onDestruct();
        }
    }

    public sealed partial class StaticTexture
    {
        /// <summary>A texture filled once from data (rows of width pixels, packed).</summary>
        public unsafe StaticTexture(int width, int height, ColorFmt format, void* data, int data_size)
        {
            this.width = width;
            this.height = height;
            this.privateFormat = format;
            NativeTexture* texture;
            Drawing.check(D3D9.CreateTexture(Drawing.D3D9_GetDevice(), width, height, 1, Drawing.D3D9_getManagedUsageFlag(),
                D3D9_GetFmt(), Drawing.D3D9_getManagedPool(), &texture), "CreateTexture (static)");
            pTexture = texture;
            DynamicTexture.copyRows(texture, (sbyte*)data, width * GetPixelSize(), data_size / (width * GetPixelSize()), height, width * GetPixelSize());
        }

        private unsafe void onDestruct()
        {
            if (pTexture != null)
            {
                D3D9.Release(pTexture);
                pTexture = null;
            }
        }

        private void onFinalize()
        {
            onDestruct();
        }
    }

    public sealed partial class ExternalTexture
    {
        /// <summary>The texture and surface belong to whoever set them; only the pointers go.</summary>
        private unsafe void onDestruct()
        {
            pTexture = null;
            pSurface = null;
        }

        private void onFinalize()
        {
            onDestruct();
        }
    }

    public sealed partial class DynamicTexture
    {
        /// <summary>A texture the CPU writes each frame through Transfer.</summary>
        public DynamicTexture(int width, int height, ColorFmt format)
        {
            this.width = width;
            this.height = height;
            this.privateFormat = format;
            create();
        }

        private unsafe void create()
        {
            bool dynamic = DrawingCaps.canUseDynamicTexture();
            NativeTexture* texture;
            Drawing.check(D3D9.CreateTexture(Drawing.D3D9_GetDevice(), width, height, 1,
                dynamic ? D3D9.D3DUSAGE_DYNAMIC : Drawing.D3D9_getManagedUsageFlag(), D3D9_GetFmt(),
                dynamic ? Direct3DPool.m_default : Drawing.D3D9_getManagedPool(), &texture), "CreateTexture (dynamic)");
            pTexture = texture;
        }

        private unsafe void clear()
        {
            lock (lockObject)
            {
                if (pTexture != null)
                {
                    D3D9.Release(pTexture);
                    pTexture = null;
                }
            }
        }

        /// <summary>
        /// Copies rows of pixels into level 0: rows source rows, pitch bytes apart, each giving
        /// row_bytes bytes; at most the texture's height rows and its row size are written.
        /// </summary>
        internal static unsafe void copyRows(NativeTexture* texture, sbyte* source, int pitch, int rows, int height, int row_bytes)
        {
            void* bits;
            int dest_pitch;
            Drawing.check(D3D9.LockRect(texture, 0, &bits, &dest_pitch), "LockRect");
            try
            {
                int copy_rows = Math.Min(rows, height);
                int copy_bytes = Math.Min(Math.Min(row_bytes, pitch), dest_pitch);
                for (int y = 0; y < copy_rows; y++)
                {
                    Buffer.MemoryCopy(source + (long)y * pitch, (byte*)bits + (long)y * dest_pitch, dest_pitch, copy_bytes);
                }
            }
            finally
            {
                D3D9.UnlockRect(texture, 0);
            }
        }

        /// <summary>Uploads rows rows of pitch bytes each (a plane of a decoded frame).</summary>
        public unsafe void Transfer(sbyte* source, int pitch, int rows)
        {
            lock (lockObject)
            {
                if (pTexture == null)
                {
                    return;
                }
                copyRows(pTexture, source, pitch, rows, height, width * GetPixelSize());
            }
        }
    }
}
