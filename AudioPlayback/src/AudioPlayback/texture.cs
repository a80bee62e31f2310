/*
 * Wraps native Direct3D 9 textures behind one Texture base; the classes differ in where the
 * texture comes from and how it lives through a lost device. Render targets and dynamic textures
 * drop their native objects through clear on device loss and rebuild them through create on reset,
 * while file, resource, static and external textures keep theirs. Every class hands out its raw
 * texture pointer, and a surface pointer where it has one, for native drawing calls. Disposal runs
 * the class's own release step inside try so that base.Dispose still runs if that step throws.
 */
using System;

namespace AudioPlayback
{
    /// <summary>
    /// render target
    /// </summary>
    public sealed partial class TargetTexture : Texture, IRenderTarget
    {
		/// <summary>
		/// Raw native pointers handed out unchanged by the getters below; they belong to this
		/// object and are rebuilt around device loss and reset.
		/// </summary>
		protected unsafe NativeTexture   *pTexture = null;
		protected unsafe NativeHandle   *pSurface = null;

        /// <summary>
        /// Real buffer size reported by actualWidth and actualHeight; it can differ from the
        /// logical Width and Height, as CycleTarget passes both pairs when it creates targets.
        /// </summary>
        protected int           backStore_actualWidth = 0;
        protected int           backStore_actualHeight = 0;

        //
        // YV12用のサーフェイス
        //
        protected TargetSurface surfaceY = null;
        protected TargetSurface surfaceU = null;
        protected TargetSurface surfaceV = null;
        protected Vertex        vertexY = null;

        //
        // NV12用のサーフェイス
        //
        protected Vertex        vertexUV = null;
        protected TargetSurface surfaceUV = null;
        #region コンストラクタ
        /// <summary>
        /// Device loss releases the native objects through clear and onResetDevice rebuilds them
        /// through create, so the pair must run in that order around a device reset.
        /// </summary>
        public sealed override void onLostDevice()
        {
            clear();
        }
        public sealed override void onResetDevice()
        {
            create();
        }
        #endregion
        public sealed override unsafe NativeHandle* D3D9_GetSurface()
        {
            return pSurface;
        }
        public sealed override unsafe NativeTexture* D3D9_GetTexture()
        {
            return pTexture;
        }
        /// <summary>
        /// Same surface pointer wrapped in IntPtr for callers that cannot use pointers.
        /// </summary>
        public unsafe IntPtr D3D9_GetSurfaceIntPtr()
        {
            IntPtr ptr = new IntPtr(pSurface);
            return ptr;
        }

        public int actualWidth { get { return backStore_actualWidth; } }
        public int actualHeight { get { return backStore_actualHeight; } }


        #region Dispose
        /// <summary>
        /// Both paths call clear; disposing only decides the flag passed to base.Dispose, which
        /// runs even if clear throws.
        /// </summary>
        protected sealed override void Dispose(bool disposing)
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
        #endregion Dispose
    }
    /// <summary>
    /// from file
    /// </summary>
    public sealed partial class TextureFromFile : Texture
    {
		/// <summary>
		/// Holds the native texture and the path handed back by GetFilePath.
		/// </summary>
		protected unsafe NativeTexture* pTexture = null;
		protected string FilePath = null;
        protected bool inSystemMemory = false;

        /// <summary>
        /// 読み込んだファイルパスを返却します
        /// </summary>
        /// <returns></returns>
        public string GetFilePath()
        {
            return FilePath;
        }
        #region コンストラクタ
        /// <summary>
        /// Device loss and reset leave the texture untouched, so it stays usable across a reset
        /// without loading the file again.
        /// </summary>
        public sealed override void onLostDevice()
        {
            //OFファイルはロストデバイス処理は無い
        }
        public sealed override void onResetDevice()
        {
            //OFファイルはリセット処理は無い
        }
        #endregion
        /// <summary>
        /// Returns null, so this texture cannot be used where a surface pointer is required; only
        /// D3D9_GetTexture gives a native object.
        /// </summary>
        public sealed override unsafe NativeHandle* D3D9_GetSurface()
        {
            return null;
        }
        public sealed override unsafe NativeTexture* D3D9_GetTexture()
        {
            return pTexture;
        }
        #region Dispose
        /// <summary>
        /// Explicit disposal runs onDestruct and finalization runs onFinalize; base.Dispose follows
        /// in a finally either way.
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
    /// from Resource
    /// </summary>
    public sealed partial class TextureFromResource : Texture
    {
		protected unsafe NativeTexture* pTexture = null;
        protected int ResourceId = 0;

        #region コンストラクタ
        /// <summary>
        /// Like the file texture, the native texture is kept as is through device loss and reset.
        /// </summary>
        public sealed override void onLostDevice()
        {
            //OFリソースはロストデバイス処理は無い
        }
        public sealed override void onResetDevice()
        {
            //OFリソースはリセット処理は無い
        }
        #endregion
        public sealed override unsafe NativeHandle* D3D9_GetSurface()
        {
            return null;
        }
        public sealed override unsafe NativeTexture* D3D9_GetTexture()
        {
            return pTexture;
        }
        #region Dispose
        /// <summary>
        /// Same two-path release as the file texture: onDestruct when disposing, onFinalize
        /// otherwise.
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

    public sealed partial class StaticTexture : Texture
    {
		protected unsafe NativeTexture* pTexture = null;
        #region コンストラクタ
        /// <summary>
        /// Empty handlers, so a static texture does nothing on device loss or reset.
        /// </summary>
        public sealed override void onLostDevice()
        {
        }
        public sealed override void onResetDevice()
        {
        }
        #endregion
        public sealed override unsafe NativeHandle* D3D9_GetSurface()
        {
            return null;
        }
        public sealed override unsafe NativeTexture* D3D9_GetTexture()
        {
            return pTexture;
        }

        #region Dispose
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
    /// D3D9上の外部リソースへのテクスチャ
    /// </summary>
    public sealed partial class ExternalTexture : Texture
    {
		/// <summary>
		/// Pointers to a texture and a surface made outside this class; they are only stored and
		/// returned, and stay null until the setters are called.
		/// </summary>
		protected unsafe NativeTexture* pTexture = null;
		protected unsafe NativeHandle* pSurface = null;
        /// <summary>
        /// Casts the handle straight to a native pointer and stores it; passing IntPtr.Zero makes
        /// isSetTexture false again.
        /// </summary>
        public unsafe void SetTexture(IntPtr texture)
        {
            pTexture = (NativeTexture*)texture.ToPointer();
        }
        public unsafe bool isSetTexture()
        {
            return pTexture != null;
        }
        /// <summary>
        /// Same for the surface; D3D9_GetSurface returns null until this is called.
        /// </summary>
        public unsafe void SetSurface(IntPtr surface)
        {
            pSurface = (NativeHandle*)surface.ToPointer();
        }
        public unsafe bool isSetSurface()
        {
            return pSurface != null;
        }
        #region コンストラクタ
        public sealed override void onLostDevice()
        {
            //OFリソースはロストデバイス処理は無い
        }
        public sealed override void onResetDevice()
        {
            //OFリソースはリセット処理は無い
        }
        #endregion
        public sealed override unsafe NativeHandle* D3D9_GetSurface()
        {
            return pSurface;
        }
        public sealed override unsafe NativeTexture* D3D9_GetTexture()
        {
            return pTexture;
        }
        #region Dispose
        /// <summary>
        /// Explicit disposal calls onDestruct and finalization calls onFinalize, then base.Dispose
        /// runs in a finally.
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
    /// 動的テクスチャ
    /// </summary>
    public sealed partial class DynamicTexture : Texture
    {
		/// <summary>
		/// Native texture rebuilt through clear and create around device loss; lockObject is a
		/// monitor object private to this instance.
		/// </summary>
		protected unsafe NativeTexture* pTexture = null;
        protected object lockObject = new object();
        #region コンストラクタ
        public sealed override void onLostDevice()
        {
            clear();
        }
        public sealed override void onResetDevice()
        {
            create();
        }
        #endregion
        /// <summary>
        /// A dynamic texture exposes no surface; only the texture pointer is available.
        /// </summary>
        public sealed override unsafe NativeHandle* D3D9_GetSurface()
        {
            return null;
        }
        public sealed override unsafe NativeTexture* D3D9_GetTexture()
        {
            return pTexture;
        }
        /// <summary>
        /// Wraps the texture pointer in IntPtr, giving IntPtr.Zero when no texture exists.
        /// </summary>
        public unsafe IntPtr D3D9_GetTextureIntPtr()
        {
            IntPtr ptr = new IntPtr(pTexture);
            return ptr;
        }

        #region Dispose
        /// <summary>
        /// Both paths use clear, the same step as device loss, so disposal and device loss release
        /// the same objects.
        /// </summary>
        protected sealed override void Dispose(bool disposing)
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
        #endregion Dispose
    }
}
