/*
 * Wraps Direct3D 9 vertex and pixel shaders and hands out their native pointers for drawing calls.
 * None of these classes does anything on device loss or reset, so the shader objects are kept as
 * is across a reset. Each concrete class does its own release before base.Dispose: onDestruct or
 * onFinalize for file-based shaders, and Finish for shaders built from HLSL text.
 */
namespace AudioPlayback
{
    /// <summary>
    /// 頂点シェーダです
    /// </summary>
    public sealed partial class VertexShader : DrawingResource, IVertexShader
    {
		/// <summary>
		/// Native shader and its file path; D3D9_GetVertexShader returns the pointer unchanged.
		/// </summary>
		unsafe NativeVertexShader* shader;
        string filepath;

        public unsafe NativeVertexShader* D3D9_GetVertexShader()
        {
            return shader;
        }

        public sealed override void onLostDevice()
        {
        }
        public sealed override void onResetDevice()
        {
        }
        #region Dispose
        /// <summary>
        /// onDestruct runs on explicit disposal and onFinalize from the finalizer; base.Dispose
        /// runs in a finally either way.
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
    /// ピクセルシェーダ（基底）です。
    /// </summary>
    public abstract class PixelShaderBase : DrawingResource
    {
		/// <summary>
		/// Pointer returned by D3D9_GetPixelShader for every subclass.
		/// </summary>
		protected unsafe NativePixelShader* Shader = null;

        public unsafe NativePixelShader* D3D9_GetPixelShader()
        {
            return Shader;
        }
        #region Dispose
        /// <summary>
        /// Only forwards the flag, so each subclass releases its own native objects before calling
        /// it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                base.Dispose(true);
            }
            else
            {
                base.Dispose(false);
            }
        }
        #endregion Dispose
    }
    /// <summary>
    /// ピクセルシェーダです。
    /// </summary>
    public partial class PixelShader : PixelShaderBase
    {
        string filepath;

        public override void onLostDevice()
        {
        }
        public override void onResetDevice()
        {
        }
        #region Dispose
        protected override void Dispose(bool disposing)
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
    /// HLSLの文字列を指定して作成するピクセルシェーダです。
    /// </summary>
    public partial class PixelShaderHLSL : PixelShaderBase
    {
		/// <summary>
		/// Compiled HLSL object and the file it came from, held apart from the base Shader
		/// pointer.
		/// </summary>
		unsafe NativeHlslShader* shader;
        string code;

        public override void onLostDevice()
        {
        }
        public override void onResetDevice()
        {
        }
        #region Dispose
        /// <summary>
        /// Both paths call Finish, so explicit disposal and finalization release the same way.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // マネージオブジェクトの場合
                try
                {
                    Finish();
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
                    Finish();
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
