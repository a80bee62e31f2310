
namespace AudioPlayback
{
	/// <summary>
	/// ソースを合成して出力するエレメントの抽象クラスです。
	/// </summary>
	public abstract class MixElement : SourceElement
	{
		/// <summary>
		/// 入力ソースの追加
		/// </summary>
		public abstract void AddInput( SourceElement input );

		/// <summary>
		/// 入力ソースの削除
		/// </summary>
		public abstract void RemoveInput( int index );

		/// <summary>
		/// 入力ソースの削除
		/// </summary>
		public abstract void RemoveInput( SourceElement input );
		public abstract void RemoveAllInput();

		/// <summary>
		/// 入力ソースの登録数を取得
		/// </summary>
		public abstract int GetInputCount();

		/// <summary>
		/// 指定した入力ソースを取得
		/// </summary>
		public abstract SourceElement GetInput( int index );

		//------------------------------------------------------------------------------
		/**
			指定出力情報からプレビューでの出力サイズを決定する.

			@param		maxWidth		出力解像度（X）.
			@param		maxHeight		出力解像度（Y）.
			@param		srcWidth		大元の（動画）解像度（X）.
			@param		srcHeight		大元の（動画）解像度（Y）.
			@param		outWidth		出力される値（X）.
			@param		outHeight		出力される値（Y）.
		*/
		private static unsafe void getOutputPreviewResolution( int maxWidth, int maxHeight, int srcWidth,
																int srcHeight, int* outWidth, int* outHeight )
		{
			*outWidth = srcWidth;
			*outHeight = srcHeight;
			if( srcWidth >= srcHeight ) {
				if( srcWidth > maxWidth ) {
					*outWidth = maxWidth;
					*outHeight = (maxWidth * srcHeight) / srcWidth;
				}
			} else {
				if( srcHeight > maxHeight ) {
					*outHeight = maxHeight;
					*outWidth = (maxHeight * srcWidth) / srcHeight;
				}
			}

			if( *outWidth > maxWidth || *outHeight > maxHeight ) {
				if( srcWidth >= srcHeight ) {
					if( srcHeight > maxHeight ) {
						*outHeight = maxHeight;
						*outWidth = (maxHeight * srcWidth) / srcHeight;
					}
				} else {
					if( srcWidth > maxWidth ) {
						*outWidth = maxWidth;
						*outHeight = (maxWidth * srcHeight) / srcWidth;
					}
				}
			}

			if( *outWidth > maxWidth || *outHeight > maxHeight ) {
				*outWidth = maxWidth;
				*outHeight = maxHeight;
			}
		}
		private int privatePreviewWidth;
		private int privatePreviewHeight;
		/// <summary>
		/// プレビューでの出力サイズ (未設定ならオリジナルの解像度)
		/// </summary>
		public virtual int previewWidth
		{
			get { return ( 0 != privatePreviewWidth ) ? privatePreviewWidth : Width; }
			set { privatePreviewWidth = value; }
		}
		public virtual int previewHeight
		{
			get { return ( 0 != privatePreviewHeight ) ? privatePreviewHeight : Height; }
			set { privatePreviewHeight = value; }
		}
		/// <summary>
		/// プレビューでのピクセル数 (pixelWidth/pixelHeight をプレビューの縮小率で縮めたもの)
		/// </summary>
		public virtual int previewPixelWidth
		{
			get { return ( 0 != Width ) ? (int)( (long)pixelWidth * previewWidth / Width ) : pixelWidth; }
		}
		public virtual int previewPixelHeight
		{
			get { return ( 0 != Height ) ? (int)( (long)pixelHeight * previewHeight / Height ) : pixelHeight; }
		}
		/// <summary>
		/// プレビュー解像度がオリジナルのままかどうかの状態
		/// </summary>
		public virtual bool isFullResolutionPreview
		{
			get
			{
				if( previewWidth == Width && previewHeight == Height )
				{
					return true;
				}

				return false;
			}
		}

		//------------------------------------------------------------------------------
		/**
			@param	disposing		アンマネージド リソースとマネージド リソースの
									両方を解放するには true を指定し、アンマネージド リソース
									だけを解放するには false を指定します.
			@retval	なし.
		*/
		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}
	}
}
