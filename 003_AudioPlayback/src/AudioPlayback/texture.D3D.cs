/*
 * The rest of the texture classes: making and releasing each kind's native texture, the render
 * target's read-back into system memory, and the dynamic texture's upload of rows of pixels.
 */
using System;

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

        public SystemMemorySurface GetResultSysSurface(SystemMemorySurface cached_surface, ColorFmt format)
        {
            return SystemMemorySurface.readRenderTarget(this, cached_surface, format);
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
        /// Reads the image this module keeps under the resource id. A module without that image
        /// gives no texture (D3D9_GetTexture returns null, and a draw samples nothing).
        /// </summary>
        public unsafe TextureFromResource(int resource_id)
        {
            ResourceId = resource_id;
            NativeTexture* texture = null;
            int hr = D3DX.CreateTextureFromResource(Drawing.D3D9_GetDevice(), typeof(TextureFromResource).Assembly, resource_id, &texture);
            if (hr == D3DX.D3DERR_NOTFOUND)
            {
                return;
            }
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
