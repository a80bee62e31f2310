/*
 * Wraps Direct3D 9 surfaces: render target surfaces tied to the device, and system-memory surfaces
 * that hold decoded video frames, including planar YV12 and NV12 forms. System-memory surfaces are
 * shared by reference count: addReference raises it, and releaseReference lowers it and disposes
 * the surface when it reaches zero. copySurface reads the packed pixel size from Surface to work
 * out row bytes and row count, and surfaceBlockMemcpy copies rows between buffers, top to bottom
 * or flipped. The planar subclasses hold one native pointer per plane instead of a single surface.
 */
using System;
using System.Diagnostics;

namespace AudioPlayback
{
    /// <summary>
    /// 描画先サーフェイスです。
    /// YUVのフォーマットの場合でもRGBのフォーマットのサーフェイスとして扱います。
    /// </summary>
    public sealed partial class TargetSurface : Surface, IRenderTarget
    {
		/// <summary>
		/// Native surface handed out unchanged by D3D9_GetSurface; onResetDevice rebuilds it
		/// through create.
		/// </summary>
		protected unsafe  NativeHandle* pSurface = null;
        protected object lockObject = new object();
        protected int referenceCount = 0;

        #region コンストラクタ
        /// <summary>
        /// Rebuilds the surface through create after a device reset.
        /// </summary>
        public sealed override void onResetDevice()
        {
            create();
        }
        #endregion
        public sealed override unsafe NativeHandle* D3D9_GetSurface()
        {
            return pSurface;
        }
        public unsafe IntPtr D3D9_GetSurfaceIntPtr()
        {
            IntPtr ptr = new IntPtr(pSurface);
            return ptr;
        }

        /// <summary>
        /// A target surface has no separate backing size, so its actual size is the logical Width
        /// and Height.
        /// </summary>
        public int actualWidth { get { return Width; } }
        public int actualHeight { get { return Height; } }

        #region Dispose
        /// <summary>
        /// onDestruct runs on explicit disposal and onFinalize from the finalizer, then
        /// base.Dispose runs in a finally.
        /// </summary>
        protected sealed override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // マネージオブジェクトの場合
                try
                {
                    onDestruct();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                    onFinalize();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }
        #endregion Dispose
    }
    /// <summary>
    /// システムメモリサーフェイスです
    /// ソフトウェアロックされた動画像のためのサーフェイスです。YUVのフォーマットのサーフェイスの場合
    /// Dispose()が呼ばれた際などに参照カウントが0であった場合、releaseされる点に注意してください。
    /// </summary>
    public partial class SystemMemorySurface : Surface, IReferenceCount
    {
		/// <summary>
		/// Native system-memory surface returned by D3D9_GetSurface; the YV12 subclass returns null
		/// from that getter instead.
		/// </summary>
		protected unsafe  NativeHandle* pSurface = null;
        protected object lockObject = new object();

        /// <summary>
        /// Share count used by addReference and releaseReference; it starts at 0, and the surface
        /// disposes itself when a release brings it back to 0.
        /// </summary>
        protected int referenceCount2 = 0;

        /// <summary>
        /// Surface をソフトウェアコピーする場合のメモリコピーの汎用ブロックメソッド
        /// </summary>
        /// <param name="buffer">コピー先アドレス</param>
        /// <param name="buffer_size">コピー先のバッファのバイト数</param>
        /// <param name="src_buffer">コピー元アドレス</param>
        /// <param name="src_pitch">src_buffer 終端から次行の先頭までのバイト数</param>
        /// <param name="block_copy_size">ブロックあたりのバイト数</param>
        /// <param name="height">高さ（行数）</param>
        unsafe protected void surfaceBlockMemcpy(byte* buffer, int buffer_size, byte* src_buffer, int src_pitch, int block_copy_size, int height, bool is_inverse)
        {
            // Copies height rows of block_copy_size bytes into a tightly packed destination and
            // moves the source by src_pitch per row, so any padding in the source rows is dropped.
            // Copying stops early once the remaining destination size is 0 or below. With
            // is_inverse the source rows are read from the last one up, which flips the image
            // vertically.
            if (!is_inverse)
            {
                for (int y = 0; y < height; ++y)
                {
                    if (buffer_size <= 0)
                        break;

                    // Copies one row; the remaining destination size is passed along with the row
                    // length.
                    Module1.MemCopy(buffer, (uint)(buffer_size), src_buffer, (uint)(block_copy_size));	// CopySize x height copy to dst buffer

                    src_buffer += src_pitch;
                    buffer_size -= block_copy_size;
                    buffer += block_copy_size;
                }
            }
            else
            {
                // Offset of the last source row; e.g. height 3 and src_pitch 100 give 200, so rows
                // are read at offsets 200, 100 and 0 and land in the destination in that order.
                int h = (height - 1) * src_pitch;
                for (int y = 0; y < height; ++y)
                {
                    if (buffer_size <= 0)
                        break;
                    Module1.MemCopy((void*)buffer, (uint)(buffer_size), src_buffer + h, (uint)(block_copy_size));	// CopySize x height copy to dst buffer

                    h -= src_pitch;
                    buffer_size -= block_copy_size;
                    buffer += block_copy_size;
                }
            }
        }
        #region コンストラクタ
        public override void onLostDevice()
        {
            //OFシステムメモリサーフェイスはロストデバイス処理は無い
        }
        public override void onResetDevice()
        {
            //OFシステムメモリサーフェイスはリセット処理は無い
        }
        #endregion
        public override unsafe NativeHandle* D3D9_GetSurface()
        {
            return pSurface;
        }
        /// <summary>
        /// Row bytes are pixel size times width, and the row count is the buffer size divided by
        /// that. E.g. width 640 in A8R8G8B8 gives 2560 bytes a row, and a 1,228,800-byte buffer
        /// gives 480 rows. A partial last row is dropped by the integer division.
        /// </summary>
        public virtual unsafe void copySurface(byte* buffer_ptr, int buffer_size, COPYSURFACEMODE copy_mode)
        {
            int pixel_size = GetPixelSize();
            copySurface(buffer_ptr, pixel_size * width, buffer_size / (pixel_size * width), copy_mode);
        }
        #region 参照カウント管理
        /// <summary>
        /// Adds i to the share count in one step.
        /// </summary>
        public virtual void addReference(int i)
        {
            referenceCount2 += i;
        }
        public virtual void addReference()
        {
            referenceCount2++;
        }
        /// <summary>
        /// Drops one share and disposes the surface when none are left, so the release by the last
        /// holder frees it; the assert catches more releases than adds.
        /// </summary>
        public virtual void releaseReference()
        {
            referenceCount2--;
            Debug.Assert(referenceCount2 >= 0);
            if (referenceCount2 == 0)
            {
                if (this != null)
                {
                    this.Dispose();
                }
            }
        }
        #endregion

        /// <summary>
        /// clear runs on both paths before base.Dispose, so the native memory is released whether
        /// the surface is disposed explicitly or finalized.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // マネージオブジェクトの場合
                try
                {
                    clear();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                    clear();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }
    }

    /// <summary>
    /// システムメモリサーフェイスのYV12フォーマットです。
    /// </summary>
    public partial class SystemMemorySurfaceYV12 : SystemMemorySurface
    {
		/// <summary>
		/// One native system-memory surface per Y, U and V plane, used in place of the single
		/// surface pointer of the base class.
		/// </summary>
		protected unsafe  NativeHandle* sysmemSurfaceY = null;
		protected unsafe  NativeHandle* sysmemSurfaceU = null;
		protected unsafe  NativeHandle* sysmemSurfaceV = null;
        protected int referenceCount = 0;
        #region コンストラクタ
        /// <summary>
        /// Passes size and format straight to the base; the format comes from the caller and is not
        /// fixed to YV12.
        /// </summary>
        public SystemMemorySurfaceYV12(int w, int h, ColorFmt fmt)
            : base(w, h, fmt)
        {
            createPlanes();
        }
        #endregion
        public override void onLostDevice()
        {
            //OFシステムメモリサーフェイスはロストデバイス処理は無い
        }
        public override void onResetDevice()
        {
            //OFシステムメモリサーフェイスはリセット処理は無い
        }
        /// <summary>
        /// Returns null because the frame lives in three plane surfaces rather than in one.
        /// </summary>
        public override unsafe NativeHandle* D3D9_GetSurface()
        {
            return null;
        }
        /// <summary>
        /// The two-argument form copies with COPYSURFACEMODE.NORMAL.
        /// </summary>
        public override unsafe void copySurface(byte* buffer_ptr, int buffer_size)
        {
            copySurface(buffer_ptr, buffer_size, COPYSURFACEMODE.NORMAL);
        }
        /// <summary>
        /// Releases through clear, then chains to SystemMemorySurface.Dispose, which calls clear
        /// again before reaching the base of all resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // マネージオブジェクトの場合
                try
                {
                    clear();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                    clear();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }
    }
    /// <summary>
    /// システムメモリサーフェイスのNV12フォーマットです。
    /// </summary>
    public partial class SystemMemorySurfaceNV12 : SystemMemorySurface
    {
		/// <summary>
		/// Y plane and the interleaved UV plane, one native surface each.
		/// </summary>
		protected unsafe  NativeHandle* sysmemSurfaceY = null;
		protected unsafe  NativeHandle* sysmemSurfaceUV = null;
        protected int referenceCount = 0;
        #region コンストラクタ
        /// <summary>
        /// The format is fixed to NV12 here, unlike the YV12 class, which takes it from the caller.
        /// </summary>
        public unsafe SystemMemorySurfaceNV12(int w, int h)
            : base(w, h, ColorFmt.NV12)
        {
            sysmemSurfaceY = null;
            sysmemSurfaceUV = null;
            createPlanes();
        }
        #endregion
        public override void onLostDevice()
        {
            //OFシステムメモリサーフェイスはロストデバイス処理は無い
        }
        public override void onResetDevice()
        {
            //OFシステムメモリサーフェイスはリセット処理は無い
        }
        /// <summary>
        /// Copies with COPYSURFACEMODE.NORMAL, as the YV12 class does.
        /// </summary>
        public override unsafe void copySurface(byte* buffer_ptr, int buffer_size)
        {
            copySurface(buffer_ptr, buffer_size, COPYSURFACEMODE.NORMAL);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // マネージオブジェクトの場合
                try
                {
                    clear();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                    clear();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }
    }
}
