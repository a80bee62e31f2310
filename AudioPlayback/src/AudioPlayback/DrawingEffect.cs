/*
 * Wraps one native effect pointer and releases it when the object is disposed or finalized.
 */
namespace AudioPlayback
{
    /// <summary>
    /// メインで使用しているエフェクトファイルを管理するだけのクラスです。
    /// 今後、非常に限定的な用途であれば、ほかのエフェクトをロードしても良いのですが
    /// 独自のパラメータなどが存在するため、引数などの処理をとりこぼさないように
    /// 簡易的には、この専用クラスに保持させます。
    /// </summary>
    public sealed partial class DrawingEffect : DrawingResource
    {
		unsafe NativeEffect* effect;

        #region Dispose
        /// <summary>
        /// Explicit disposal runs onDestruct and finalization runs onFinalize, with base.Dispose in
        /// a finally so it runs even if the release throws.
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
}
