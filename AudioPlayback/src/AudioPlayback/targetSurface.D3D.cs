/*
 * The rest of the surface classes: making and releasing the native surfaces, reading a render
 * target back into a system-memory surface, and copying a system-memory surface's pixels out to a
 * buffer (packed formats row by row; YV12 as its Y, V and U planes, NV12 as its Y and interleaved
 * UV planes, one after the other; YUY2 and UYVY with their Y and UV planes interleaved).
 */
using System;

namespace AudioPlayback
{
    public sealed partial class TargetSurface
    {
        /// <summary>A render target surface; YUV formats get an RGB surface (see D3D9_GetFmt).</summary>
        public TargetSurface(int width, int height, ColorFmt format)
        {
            this.width = width;
            this.height = height;
            this.privateFormat = format;
            create();
        }

        private unsafe void create()
        {
            NativeHandle* surface;
            Drawing.check(D3D9.CreateRenderTarget(Drawing.D3D9_GetDevice(), width, height, D3D9_GetFmt(), &surface), "CreateRenderTarget");
            pSurface = surface;
        }

        private unsafe void clear()
        {
            lock (lockObject)
            {
                if (pSurface != null)
                {
                    D3D9.Release(pSurface);
                    pSurface = null;
                }
            }
        }

        /// <summary>Releases the surface; onResetDevice makes it again.</summary>
        public sealed override void onLostDevice()
        {
            clear();
        }

        private void onDestruct()
        {
            clear();
        }

        private void onFinalize()
        {
            clear();
        }

        public SystemMemorySurface GetResultSysSurface(SystemMemorySurface cached_surface, ColorFmt format)
        {
            return SystemMemorySurface.readRenderTarget(this, cached_surface, format);
        }
    }

    public partial class SystemMemorySurface
    {
        /// <summary>
        /// A surface in system memory. Packed RGB formats get one surface now; the YUV subclasses
        /// make their plane surfaces themselves.
        /// </summary>
        public SystemMemorySurface(int w, int h, ColorFmt fmt)
        {
            width = w;
            height = h;
            privateFormat = fmt;
            if (fmt != ColorFmt.YV12 && fmt != ColorFmt.I420 && fmt != ColorFmt.NV12 && fmt != ColorFmt.YUY2 && fmt != ColorFmt.UYVY)
            {
                createSurface();
            }
        }

        protected static unsafe NativeHandle* createPlane(int w, int h, D3DFormat format)
        {
            NativeHandle* surface;
            Drawing.check(D3D9.CreateOffscreenPlainSurface(Drawing.D3D9_GetDevice(), w, h, format, Direct3DPool.m_systemmem, &surface),
                "CreateOffscreenPlainSurface");
            return surface;
        }

        protected static unsafe void releasePlane(ref NativeHandle* surface)
        {
            if (surface != null)
            {
                D3D9.Release(surface);
                surface = null;
            }
        }

        private unsafe void createSurface()
        {
            pSurface = createPlane(width, height, D3D9_GetFmt());
        }

        protected virtual unsafe void clear()
        {
            lock (lockObject)
            {
                NativeHandle* surface = pSurface;
                releasePlane(ref surface);
                pSurface = surface;
            }
        }

        public virtual unsafe void copySurface(byte* buffer_ptr, int buffer_size)
        {
            copySurface(buffer_ptr, buffer_size, COPYSURFACEMODE.NORMAL);
        }

        /// <summary>
        /// Copies height rows of block_copy_size bytes out of a plane into a packed buffer
        /// (bottom row first with INVERSE); answers the bytes written.
        /// </summary>
        protected unsafe int copyPlane(NativeHandle* plane, byte* buffer_ptr, int buffer_size, int block_copy_size, int height, COPYSURFACEMODE copy_mode)
        {
            void* bits;
            int pitch;
            Drawing.check(D3D9.LockRect(plane, &bits, &pitch), "LockRect");
            try
            {
                surfaceBlockMemcpy(buffer_ptr, buffer_size, (byte*)bits, pitch, block_copy_size, height, copy_mode == COPYSURFACEMODE.INVERSE);
            }
            finally
            {
                D3D9.UnlockRect(plane);
            }
            return Math.Min(buffer_size, block_copy_size * height);
        }

        /// <summary>Copies height rows of block_copy_size bytes (the packed surface) into the buffer.</summary>
        public virtual unsafe void copySurface(byte* buffer_ptr, int block_copy_size, int height, COPYSURFACEMODE copy_mode)
        {
            lock (lockObject)
            {
                copyPlane(pSurface, buffer_ptr, block_copy_size * height, block_copy_size, height, copy_mode);
            }
        }

        /// <summary>
        /// Reads the render target's pixels into cached_surface when it has the target's actual
        /// size and the format asked for, else into a new surface, and returns it. A 4-byte RGB
        /// format asked of a 4-byte RGB target is read in the target's own, the one format
        /// GetRenderTargetData copies to.
        /// </summary>
        internal static unsafe SystemMemorySurface readRenderTarget(IRenderTarget target, SystemMemorySurface cached_surface, ColorFmt format)
        {
            ColorFmt own = ((Surface)target).Format;
            format = (format == ColorFmt.A8R8G8B8 || format == ColorFmt.X8R8G8B8) && (own == ColorFmt.A8R8G8B8 || own == ColorFmt.X8R8G8B8) ? own : format;
            SystemMemorySurface result = cached_surface;
            if (result == null || result.Width != target.actualWidth || result.Height != target.actualHeight || result.Format != format)
            {
                result = new SystemMemorySurface(target.actualWidth, target.actualHeight, format);
            }
            readPlane(target, result.D3D9_GetSurface());
            return result;
        }

        /// <summary>Copies a render target's pixels into a system-memory surface of its size and format.</summary>
        protected static unsafe void readPlane(IRenderTarget target, NativeHandle* plane)
        {
            Drawing.@lock();
            try
            {
                Drawing.check(D3D9.GetRenderTargetData(Drawing.D3D9_GetDevice(), target.D3D9_GetSurface(), plane),
                    "GetRenderTargetData");
            }
            finally
            {
                Drawing.unlock();
            }
        }
    }

    public partial class SystemMemorySurfaceYV12
    {
        /// <summary>
        /// Y is width x height bytes, V and U each (width / 2) x (height / 2). Each plane is kept
        /// four samples to a 32-bit pixel, the form TargetTexture's conversion draws them in, so a
        /// plane reads back from its render target as it is.
        /// </summary>
        private unsafe void createPlanes()
        {
            sysmemSurfaceY = createPlane(width / 4, height, D3DFormat.A8R8G8B8);
            sysmemSurfaceU = createPlane(width / 8, height / 2, D3DFormat.A8R8G8B8);
            sysmemSurfaceV = createPlane(width / 8, height / 2, D3DFormat.A8R8G8B8);
        }

        /// <summary>
        /// Reads the Y, U and V planes a TargetTexture converted its w x h picture into, into
        /// cached_surface when it is a YV12 surface of that size, else into a new one.
        /// </summary>
        internal static unsafe SystemMemorySurfaceYV12 readPlanes(SystemMemorySurface cached_surface, int w, int h,
            IRenderTarget y, IRenderTarget u, IRenderTarget v)
        {
            SystemMemorySurfaceYV12 result = cached_surface as SystemMemorySurfaceYV12;
            if (result == null || result.Width != w || result.Height != h)
            {
                result = new SystemMemorySurfaceYV12(w, h, ColorFmt.YV12);
            }
            lock (result.lockObject)
            {
                readPlane(y, result.sysmemSurfaceY);
                readPlane(u, result.sysmemSurfaceU);
                readPlane(v, result.sysmemSurfaceV);
            }
            return result;
        }

        protected override unsafe void clear()
        {
            lock (lockObject)
            {
                NativeHandle* y = sysmemSurfaceY, u = sysmemSurfaceU, v = sysmemSurfaceV;
                releasePlane(ref y);
                releasePlane(ref u);
                releasePlane(ref v);
                sysmemSurfaceY = y;
                sysmemSurfaceU = u;
                sysmemSurfaceV = v;
            }
            base.clear();
        }

        /// <summary>Copies Y, then V, then U (the YV12 order) into the buffer, as far as it holds.</summary>
        public override unsafe void copySurface(byte* buffer_ptr, int buffer_size, COPYSURFACEMODE copy_mode)
        {
            lock (lockObject)
            {
                int written = copyPlane(sysmemSurfaceY, buffer_ptr, buffer_size, width, height, copy_mode);
                written += copyPlane(sysmemSurfaceV, buffer_ptr + written, buffer_size - written, width / 2, height / 2, copy_mode);
                copyPlane(sysmemSurfaceU, buffer_ptr + written, buffer_size - written, width / 2, height / 2, copy_mode);
            }
        }
    }

    public partial class SystemMemorySurfaceNV12
    {
        /// <summary>
        /// Y is width x height bytes; UV is height / 2 rows of width bytes (U, V pairs). Both are
        /// kept four samples to a 32-bit pixel, as TargetTexture's conversion draws them.
        /// </summary>
        private unsafe void createPlanes()
        {
            sysmemSurfaceY = createPlane(width / 4, height, D3DFormat.A8R8G8B8);
            sysmemSurfaceUV = createPlane(width / 4, height / 2, D3DFormat.A8R8G8B8);
        }

        /// <summary>
        /// Reads the Y and UV planes a TargetTexture converted its w x h picture into, into
        /// cached_surface when it is an NV12 surface of that size, else into a new one.
        /// </summary>
        internal static unsafe SystemMemorySurfaceNV12 readPlanes(SystemMemorySurface cached_surface, int w, int h,
            IRenderTarget y, IRenderTarget uv)
        {
            SystemMemorySurfaceNV12 result = cached_surface as SystemMemorySurfaceNV12;
            if (result == null || result.Width != w || result.Height != h)
            {
                result = new SystemMemorySurfaceNV12(w, h);
            }
            lock (result.lockObject)
            {
                readPlane(y, result.sysmemSurfaceY);
                readPlane(uv, result.sysmemSurfaceUV);
            }
            return result;
        }

        protected override unsafe void clear()
        {
            lock (lockObject)
            {
                NativeHandle* y = sysmemSurfaceY, uv = sysmemSurfaceUV;
                releasePlane(ref y);
                releasePlane(ref uv);
                sysmemSurfaceY = y;
                sysmemSurfaceUV = uv;
            }
            base.clear();
        }

        /// <summary>Copies Y, then the interleaved UV plane, into the buffer, as far as it holds.</summary>
        public override unsafe void copySurface(byte* buffer_ptr, int buffer_size, COPYSURFACEMODE copy_mode)
        {
            lock (lockObject)
            {
                int written = copyPlane(sysmemSurfaceY, buffer_ptr, buffer_size, width, height, copy_mode);
                copyPlane(sysmemSurfaceUV, buffer_ptr + written, buffer_size - written, (width / 2) * 2, height / 2, copy_mode);
            }
        }
    }

    /// <summary>
    /// A YUY2 or UYVY picture in system memory, kept as the Y and U, V planes a TargetTexture
    /// converts its picture into (four samples to a 32-bit pixel, the UV plane one row of U, V
    /// pairs per picture row), interleaved as it is copied out.
    /// </summary>
    public class SystemMemorySurfaceYUY2 : SystemMemorySurface
    {
        protected unsafe NativeHandle* sysmemSurfaceY = null;
        protected unsafe NativeHandle* sysmemSurfaceUV = null;

        public unsafe SystemMemorySurfaceYUY2(int w, int h, ColorFmt fmt)
            : base(w, h, fmt)
        {
            sysmemSurfaceY = createPlane(w / 4, h, D3DFormat.A8R8G8B8);
            sysmemSurfaceUV = createPlane(w / 4, h, D3DFormat.A8R8G8B8);
        }

        /// <summary>
        /// Reads the Y and UV planes into cached_surface when it is one of this size and format,
        /// else into a new one.
        /// </summary>
        internal static unsafe SystemMemorySurfaceYUY2 readPlanes(SystemMemorySurface cached_surface, int w, int h, ColorFmt fmt,
            IRenderTarget y, IRenderTarget uv)
        {
            SystemMemorySurfaceYUY2 result = cached_surface as SystemMemorySurfaceYUY2;
            if (result == null || result.Width != w || result.Height != h || result.Format != fmt)
            {
                result = new SystemMemorySurfaceYUY2(w, h, fmt);
            }
            lock (result.lockObject)
            {
                readPlane(y, result.sysmemSurfaceY);
                readPlane(uv, result.sysmemSurfaceUV);
            }
            return result;
        }

        protected override unsafe void clear()
        {
            lock (lockObject)
            {
                NativeHandle* y = sysmemSurfaceY, uv = sysmemSurfaceUV;
                releasePlane(ref y);
                releasePlane(ref uv);
                sysmemSurfaceY = y;
                sysmemSurfaceUV = uv;
            }
            base.clear();
        }

        /// <summary>
        /// Two bytes a pixel, as far as the buffer holds: Y0 U Y1 V per pixel pair for YUY2,
        /// U Y0 V Y1 for UYVY.
        /// </summary>
        public override unsafe void copySurface(byte* buffer_ptr, int buffer_size, COPYSURFACEMODE copy_mode)
        {
            byte[] y = new byte[width * height], uv = new byte[width * height];
            lock (lockObject)
            {
                fixed (byte* py = y, puv = uv)
                {
                    copyPlane(sysmemSurfaceY, py, y.Length, width, height, copy_mode);
                    copyPlane(sysmemSurfaceUV, puv, uv.Length, width, height, copy_mode);
                }
            }
            int luma = Format == ColorFmt.YUY2 ? 0 : 1;
            for (int i = 0; i < Math.Min(buffer_size, y.Length * 2); i++)
            {
                buffer_ptr[i] = (i & 1) == luma ? y[i >> 1] : uv[i >> 1];
            }
        }
    }
}
