/*
 * The rest of the WIC picture source: media info (the picture's size, or its resized proxy's with
 * the original size kept), the copy of a clip, and the worker's resource creation: the picture's
 * frames as textures (through the WPF decoder, or Direct3D's file loader for DDS) and a vertex.
 */
using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace melvimex
{
	public sealed partial class WICDecoder
	{
		/// <summary>
		/// Reads the picture (the proxy when there is one). original_width and original_height are
		/// the picture's own size when the proxy stands in for a picture too big, or 0.
		/// </summary>
		private unsafe void initMediaInfo( bool force_init, int original_width, int original_height )
		{
			if( mediaInfo != null && !force_init )
			{
				return;
			}
			string uri = string.IsNullOrEmpty( proxyFileUri ) ? fileUri : proxyFileUri;
			int width = 0, height = 0;
			bool match = false;
			if( !initMediaInfo( uri, &width, &height, &match ) || !match )
			{
				throw new NotSupportedFileException( "not a picture : " + uri );
			}
			MediaInfo info = new MediaInfo();
			info.FilePath = fileUri;
			info.HasVisual = true;
			info.Width = width;
			info.Height = height;
			info.IsProxy = original_width != 0;
			info.OriginalWidth = original_width != 0 ? original_width : width;
			info.OriginalHeight = original_height != 0 ? original_height : height;
			info.videoStreamType = VideoStreamType.None;
			info.audioStreamType = AudioStreamType.None;
			setMediaInfo( info );
		}

		/// <summary>
		/// A picture lasts until it is given its length: the default length of unbounded sources.
		/// </summary>
		public override void setMediaInfo( ValueType info )
		{
			mediaInfo = info;
			MediaInfo media_info = (MediaInfo)info;
			hasVisual = true;
			Width = media_info.Width;
			Height = media_info.Height;
			if( Duration == 0 )
			{
				Duration = UnBoundedDefaultDuration;
				setInPoint( 0 );
				setOutPoint( Duration );
			}
		}

		public override object deepCopy()
		{
			WICDecoder copy = new WICDecoder();
			copy.useWPFMediaPlayer = useWPFMediaPlayer;
			return deepCopyTo( copy );
		}

		/// <summary>
		/// Loads the picture at param.sourcePath: each of its frames as a 32-bit texture, or a DDS
		/// file through Direct3D; a frame past 2048 pixels throws TooBigSizeException, so the
		/// caller resizes it.
		/// </summary>
		static private unsafe void createResource( ResourceRequest param )
		{
			param.succeeded = false;
			foreach( Texture loaded in param.textures )
			{
				loaded.Dispose();
			}
			param.textures.Clear();
			if( param.proxyStreamFlag == false )
			{
				TextureFromFile tex = new TextureFromFile( param.sourcePath );
				if( tex.Width > 2048 || tex.Height > 2048 )
				{
					int w = tex.Width, h = tex.Height;
					tex.Dispose();
					throw new TooBigSizeException( "above 2048 image", w, h );
				}
				param.textures.Add( tex );
			}
			else
			{
				BitmapDecoder dec = BitmapDecoder.Create( new MemoryStream( File.ReadAllBytes( param.sourcePath ) ), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad );
				foreach( BitmapFrame frame in dec.Frames )
				{
					if( param.abortRequested )
					{
						throw new CreateResourceAbortException( "canceled createResource" );
					}
					int w = frame.PixelWidth, h = frame.PixelHeight;
					if( w > 2048 || h > 2048 )
					{
						throw new TooBigSizeException( "above 2048 image", w, h );
					}
					byte[] pixels = new byte[ w * h * 4 ];
					new FormatConvertedBitmap( frame, PixelFormats.Bgra32, null, 0 ).CopyPixels( pixels, w * 4, 0 );
					fixed( byte* p = pixels )
					{
						param.textures.Add( new StaticTexture( w, h, ColorFmt.A8R8G8B8, p, pixels.Length ) );
					}
				}
			}
			if( param.textures.Count > 0 )
			{
				param.vertex = Drawing.CreateRectVertex( 1, param.textures[ 0 ].Width, param.textures[ 0 ].Height );
				param.succeeded = true;
			}
		}
	}
}
