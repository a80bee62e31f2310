/*
 * Keeps a decoded planar YUV frame as a set of 8-bit dynamic textures, one per plane, so the
 * planes can be sampled separately. width and height must be set before create allocates the
 * textures; device loss and reset are forwarded to each texture, and disposal releases them
 * through clear. The transfer methods split one contiguous frame buffer into planes by pitch and
 * row count and hand each plane to its texture.
 */
using System.Diagnostics;

namespace AudioPlayback
{
    /// <summary>
    /// テクスチャ面プレナー型YUVテクスチャです。IYVのフォーマットです
    /// </summary>
    public class PlanerYUVTextureSetYV : DrawingResource
    {
        /// <summary>
        /// One L8 texture per plane; they stay null until create runs and are null again after
        /// clear.
        /// </summary>
        public DynamicTexture texY = null;
        public DynamicTexture texU = null;
        public DynamicTexture texV = null;
        public int width = 0;
        public int height = 0;
        #region コンストラクタ
        public PlanerYUVTextureSetYV(int width, int height)
        {
            this.width = width;
            this.height = height;
            create();
        }
        /// <summary>
        /// Chroma textures are half size in each direction, e.g. 640x480 gives a 640x480 Y texture
        /// and two 320x240 ones; odd sizes round down, so 641 gives 320.
        /// </summary>
        protected void create()
        {
            texY = new DynamicTexture(width, height, ColorFmt.L8);
            texU = new DynamicTexture(width / 2, height / 2, ColorFmt.L8);
            texV = new DynamicTexture(width / 2, height / 2, ColorFmt.L8);
        }
        /// <summary>
        /// Disposes and nulls each texture that exists, so a second call finds nothing left to
        /// release.
        /// </summary>
        protected void clear()
        {
            if (texY != null)
            {
                texY.Dispose();
                texY = null;
            }
            if (texU != null)
            {
                texU.Dispose();
                texU = null;
            }
            if (texV != null)
            {
                texV.Dispose();
                texV = null;
            }
        }
        #endregion
        /// <summary>
        /// Forwards device loss to each texture, which releases its native object; null textures
        /// are skipped.
        /// </summary>
        public override void onLostDevice()
        {
            if (texY != null)
                texY.onLostDevice();
            if (texU != null)
                texU.onLostDevice();
            if (texV != null)
                texV.onLostDevice();
        }
        public override void onResetDevice()
        {
            if (texY != null)
                texY.onResetDevice();
            if (texU != null)
                texU.onResetDevice();
            if (texV != null)
                texV.onResetDevice();
        }

        /// <summary>
        /// The Y plane is height rows of y_pitch bytes, and the chroma planes follow it directly, V
        /// first and then U, the order YV12 stores them in. E.g. y_pitch 640 and height 480 put
        /// chroma at byte 307200; with uv_pitch 320 and 240 chroma rows, the U plane starts 76800
        /// bytes later, at 384000.
        /// </summary>
        public unsafe void transferYV12(sbyte* pdata,int y_pitch, int uv_pitch, int height)
        {
            Debug.Assert(texY != null && texU != null && texV != null);
            if (texY != null && texU != null && texV != null)
            {
                texY.Transfer(pdata, y_pitch,height);	// Y
                sbyte* uv = pdata + (y_pitch * height);				// UV
                int h = height / 2;
                texV.Transfer(uv, uv_pitch, h);
                texU.Transfer(uv + (h * uv_pitch), uv_pitch, h);
            }
        }
        /// <summary>
        /// Same layout as transferYV12 but with U first and V second, the I420 plane order.
        /// </summary>
        public unsafe void transferI420(sbyte* pdata, int y_pitch, int uv_pitch, int height)
        {
            Debug.Assert(texY != null && texU != null && texV != null);
            if (texY != null && texU != null && texV != null)
            {
                texY.Transfer(pdata, y_pitch, height);	// Y
                sbyte* uv = pdata + (y_pitch * height);				// UV
                int h = height / 2;
                texU.Transfer(uv, uv_pitch, h);
                texV.Transfer(uv + (h * uv_pitch), uv_pitch, h);
            }
        }

        #region Dispose
        /// <summary>
        /// Both paths dispose the plane textures through clear before base.Dispose.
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
        #endregion Dispose
    }
    /// <summary>
    /// テクスチャ面プレナー型YUVテクスチャです。NV12のフォーマットです
    /// </summary>
    public class PlanerYUVTextureSetNV : DrawingResource
    {
        /// <summary>
        /// Full-size L8 texture for luma, and a half-size A8L8 texture whose two 8-bit channels
        /// hold each interleaved U and V pair.
        /// </summary>
        public DynamicTexture texY = null;
        public DynamicTexture texUV = null;
        public int width = 0;
        public int height = 0;
        #region コンストラクタ
        public PlanerYUVTextureSetNV(int width, int height)
        {
            this.width = width;
            this.height = height;
            create();
        }
        protected void create()
        {
            texY = new DynamicTexture(width, height, ColorFmt.L8);
            // A8L8 holds two bytes per texel, so a row of 320 texels covers the 640 interleaved
            // chroma bytes of a 640-wide frame.
            texUV = new DynamicTexture(width / 2, height / 2, ColorFmt.A8L8);
        }
        protected void clear()
        {
            if (texY != null)
            {
                texY.Dispose();
                texY = null;
            }
            if (texUV != null)
            {
                texUV.Dispose();
                texUV = null;
            }
        }
        #endregion
        /// <summary>
        /// Forwards device loss and reset to both textures, skipping any that are null.
        /// </summary>
        public override void onLostDevice()
        {
            if (texY != null)
                texY.onLostDevice();
            if (texUV != null)
                texUV.onLostDevice();
        }
        public override void onResetDevice()
        {
            if (texY != null)
                texY.onResetDevice();
            if (texUV != null)
                texUV.onResetDevice();
        }

        /// <summary>
        /// Luma comes first, then the interleaved chroma plane of height/2 rows, starting at
        /// y_pitch times height; e.g. 1920x1080 with y_pitch 1920 puts it at byte 2073600, with 540
        /// rows.
        /// </summary>
        public unsafe void transferNV12(sbyte* pdata,int y_pitch, int uv_pitch, int height)
        {
            Debug.Assert(texY != null && texUV != null);
            if (texY != null && texUV != null)
            {
                texY.Transfer(pdata, y_pitch, height);	// Y
                sbyte* uv = pdata + (y_pitch * height);				// UV
                int h = height / 2;
                texUV.Transfer(uv, uv_pitch, h);
            }
        }
        #region Dispose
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
        #endregion Dispose
    }

}
