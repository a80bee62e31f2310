/*
 * A still-image source that measures an image file, loads it into textures on a thread-pool
 * worker, and draws it by render time. initMediaInfo probes the file with up to three readers, and
 * when the image is over 2048 pixels it switches to a downscaled cache file.
 * OnCreateInstanceResource queues createResourceEntry with a ResourceRequest, which is the only
 * state shared with the worker. isResourceReady polls that request and adopts its textures and
 * vertex once isRunning is false. OnDraw needs the READY state, and OnClearInstanceResource either
 * disposes adopted resources or asks the worker to abort.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;


namespace melvimex
{
//============================================
public sealed partial class WICDecoder : LocalFileSourceElement
{

	// create resource
	class ResourceRequest
	{
		/// <summary>
		/// Filled by the worker thread and read by isResourceReady only after isRunning turns
		/// false; abortRequested is the one field the owning instance writes while the worker runs.
		/// </summary>
		public Vertex vertex;
		public List<Texture> textures;
		public Exception error;
		public bool succeeded;
		public bool isQueued;
		public string sourcePath;
		public string proxyPath;
		public bool? proxyStreamFlag;
		public bool isRunning;
		public bool abortRequested;
	}

	/// <summary>
	/// The pending request while CREATING_INSTANCE; it becomes null once adopted or cleared.
	/// </summary>
	private ResourceRequest cr_params;
	private Vertex vtx;
	private List<Texture> textureList;
	/// <summary>
	/// initMediaInfo sets this to false when the DDS reader measured the file and to true when the
	/// WPF decoder was tried; it is copied into each request as proxyStreamFlag.
	/// </summary>
	private bool? useWPFMediaPlayer;
	private System.ValueType mediaInfo;

	public override void OnClearInstanceResource()
	{
		Debug.Print( "wic decoder clear! " + fileUri );

		// stop create resource thread
		if( InstanceResourceState != ResourceState.READY && cr_params != null )
		{
			// A request still in flight owns its textures, so raising the flag makes the worker
			// dispose them itself, since this instance drops the request below.
			cr_params.abortRequested = true;
		}

		// clear textures
		if( InstanceResourceState == ResourceState.READY )
		{
			// clear vertex
			if( vtx != null )
			{
				// vtx and textureList are owned here only in READY, after isResourceReady has
				// adopted them from a finished request.
				vtx.Dispose();
				vtx = null;
			}

			if( textureList != null )
			{
				foreach( Texture tex in textureList )
				{
					if( tex != null )
					{
						tex.Dispose();
					}
				}
				textureList.Clear();
			}
		}

		InstanceResourceState = ResourceState.EMPTY;
		cr_params = null;
	}

	public WICDecoder()
	{
		// If anything below throws before bOpen is set, the finally block disposes the base and
		// the exception still propagates.
		bool bOpen = false;

		try
		{
			Info.Name = "WICDecoder";
			Info.Auth = "DravoNia inc.";
			Info.DetailInfo = "picture source by WIC";
			Info.CharCode = "DravoNia.WICDecoder";
			Info.MajorVersion = 1;
			Info.MinorVersion = 0;
			Info.BuildVersion = 0;

			this.textureList = new List<Texture>();

			bOpen = true;

		}finally{
			if( bOpen == false ) {
				base.Dispose( true );
			}
		}
	}

	//-----------------------------------------
	protected override void Dispose( bool bManaged )
	{
		// Both paths release instance resources first, then pass the same flag to the base.
		if( bManaged == true ){
			try {
				OnClearInstanceResource();
			}finally{
				base.Dispose( true );
			}
		} else {
			try {

				OnClearInstanceResource();

			}finally{
				base.Dispose( false );
			}
		}
	}


	public override List<string> CreateExtList( )
	{
		// Extensions carry no leading dot, and a new list is built on each call.
		List<string> exts = new List<string>();
		exts.Add( "jpg");
		exts.Add( "jpeg");
		exts.Add( "gif");
		exts.Add( "tiff");
		exts.Add( "tif");
		exts.Add( "bmp");
		exts.Add( "png");
		exts.Add( "tga");
		exts.Add( "dib");
		exts.Add( "dds");
		exts.Add( "hdr");
		return exts;
	}


	public override void initMediaInfo( bool force_init )
	{
		try
		{
			// On TooBigSizeException the file is downscaled into the cache and kept as
			// proxyFileUri. It is then measured again with force set and the original dimensions;
			// a failed resize ends in NotSupportedFileException.
			initMediaInfo( force_init, 0, 0 );
		}
		catch( TooBigSizeException e )
		{
			proxyFileUri = getResizedTempFile( fileUri, false );

			if( proxyFileUri != null )
			{
				initMediaInfo( true, e.originalWidth, e.originalHeight );
			}
			else
			{
				throw new NotSupportedFileException( "failed to resize image" );
			}
		}
	}

	public override PluginResource CreatePluginResource()
	{
		return null;
	}

	public override void SetPluginResource( PluginResource res )
	{
	}


	private static object lockObj = new object();


	private static string getResizedTempFile( string srcFile, bool force )
	{
		// The static lock serializes cache-file checks and writes across all instances and worker
		// threads.
		Monitor.Enter( lockObj );

		try
		{
			string toFile = Engine.getCashFilePath( srcFile );

			bool exist;
			exist = File.Exists( toFile );

			// Unless forced, the cached file is reused only if its write time is not earlier than
			// both the source's write time and its creation time. Otherwise the image is
			// downscaled to the engine's maximum resolution, and null is returned if that fails.
			if( !force && exist ) {
				DateTime t_to = File.GetLastWriteTime( toFile );
				DateTime t_from = File.GetLastWriteTime( srcFile);
				if( t_to >= t_from )
				{
					DateTime t_create_from = File.GetCreationTime( srcFile);
					if( t_to >= t_create_from )
					{
						return toFile;
					}
				}
			}


			if( WPFUtil.downScaleImage( srcFile, toFile,Engine.ResolutionMaxWidth, Engine.ResolutionMaxHeight ) )
			{
				return toFile;
			}

			return null;
		}finally{
			Monitor.Exit( lockObj );
		}
	}




	//--------------------------------------
	// check media info and set status
	unsafe private bool useWPFDecoder( string uri, int* pixelWidth, int* pixelHeight, bool* matchSufix )
	{
		FileStream fs = null;

		try
		{
		    fs = new FileStream( uri, FileMode.Open, FileAccess.Read,FileShare.Read );

			// An empty file, a file with no frames, or any error other than TooBigSizeException
			// returns false.
			if( fs != null && fs.Length != 0 )
			{
				byte[] bytes = new byte[ fs.Length ];
				fs.Read( bytes, 0, (int)fs.Length );


				BitmapDecoder dec = BitmapDecoder.Create( new MemoryStream( bytes ), BitmapCreateOptions.PreservePixelFormat,BitmapCacheOption.None );

				if( dec.Frames.Count > 0 ) {

					*pixelWidth = dec.Frames[0].PixelWidth;
					*pixelHeight = dec.Frames[0].PixelHeight;

					// check error
					long totalBufferedSize = 0;
					// Every frame must be 2048 pixels or less per side; a larger frame aborts the
					// probe with that frame's dimensions.
					for( int i=0; i<dec.Frames.Count; i++ ) {
						int w = dec.Frames[i].PixelWidth;
						int h = dec.Frames[i].PixelHeight;

						if( w > 2048 || h > 2048 ) {
							throw new TooBigSizeException( "above 2048 image", w, h );
						}

						totalBufferedSize += w * h * 4;
					}

					// Four bytes per pixel are summed over all frames. One 2048x2048 frame gives
					// 16,777,216 bytes, exactly the limit, so matchSufix becomes true. Two such
					// frames exceed the limit and leave matchSufix unchanged, yet the method still
					// returns true.
					if( totalBufferedSize <= (16 * 1024 * 1024) ) {
						*matchSufix = true;
					}

					return true;
				}
			}


		}catch( TooBigSizeException ) {

			throw;

		}catch( Exception ) {
			*matchSufix = false;
		}finally {
			if( fs != null ) {
				fs.Dispose();
			}
		}

		return false;
	}

	unsafe private bool useDDSTexture( string file, int* pixelWidth, int* pixelHeight, bool* matchSufix )
	{
		try
		{
			// get texture info
			TextureFromFile tex = new TextureFromFile( file,true );
			// When both sides fit, the size is reported and true is returned. Otherwise the
			// texture is disposed and TooBigSizeException carries the size out; only NormalError
			// becomes false, and other exceptions propagate.
			if( tex.Width <= 2048 && tex.Height <= 2048 )
			{
				*pixelWidth = tex.Width;
				*pixelHeight = tex.Height;
				*matchSufix = true;

				if( tex != null ) {
					tex.Dispose();
					tex = null;
				}
				return true;
			}

			// recognized as big size image
			int width = tex.Width;
			int height = tex.Height;
			tex.Dispose();
			throw new TooBigSizeException( "above 2048 image", width, height );
		}
		catch( NormalError )
		{
		}

		return false;
	}

	unsafe private bool useS3DTC( string file, int* pixelWidth, int* pixelHeight, bool* matchSufix )
	{
		try
		{
			// Any exception is printed and yields false, so the caller tries the next reader.
			BitmapMediaInfo b = BitmapMediaInfo.create( file );
			*pixelWidth = b.pixelWidth;
			*pixelHeight = b.pixelHeight;
			*matchSufix = true;
			return true;
		}catch(Exception e) {
			Debug.Print(e.ToString());
		}
		return false;
	}


	unsafe private bool initMediaInfo( string uri, int* pixelWidth, int* pixelHeight, bool* matchSufix )
	{
		// The readers run in order: BitmapMediaInfo, then the DDS texture, then the WPF decoder.
		// The first that succeeds wins, and only the last two set useWPFMediaPlayer.
		if( useS3DTC( uri, pixelWidth, pixelHeight, matchSufix ) ) {
			return true;
		}
		bool? useWPF;

		if( useDDSTexture( uri, pixelWidth, pixelHeight, matchSufix ) ) {

			useWPF = false;
			this.useWPFMediaPlayer = useWPF;
			return true;
		}

		useWPF = true;
		this.useWPFMediaPlayer = useWPF;

		return useWPFDecoder( uri, pixelWidth, pixelHeight, matchSufix );
	}


	//-------------------------------
	// this code is executed in a worker thread.
	// can not write/read  inehrit data
	//
	static private void createResourceEntry( object s )
	{
		// Runs on a thread-pool thread and touches only the request. The abort checks before and
		// after loading lead to a handler that disposes the request's textures and vertex.
		ResourceRequest param = (ResourceRequest)s;

		try {
			if( param.abortRequested )
			{
				throw new CreateResourceAbortException( "canceled createResource" );
			}

			string uri = param.sourcePath;

			// When a proxy is already known, a failed load of it is retried once after a forced
			// resize from the original file.
			if( param.proxyPath != null )
			{
				// try cashed file
				try {
					param.sourcePath = param.proxyPath;
					createResource( param );
				} catch( Exception ) {
					param.succeeded = false;
				}
				if( param.succeeded == false )
				{
					// resize again
					string r0 = getResizedTempFile( uri, true);
					param.proxyPath = r0;
					param.sourcePath = r0;

					try {
						createResource( param );
					} catch( Exception ) {
						param.succeeded = false;
					}
				}
			}
			else
			{
				try {
					// create resource !
					createResource( param );

				}catch( TooBigSizeException e ) {
					// The image is too big, so the cached downscale is loaded, reusing it when
					// fresh. If that fails, a forced resize is tried once more; other exceptions
					// from the direct load reach the outer handler and set error.
					string r = getResizedTempFile( uri, false);
					param.proxyPath = r;
					param.sourcePath = r;

					// try cashed file
					try {
						createResource( param );

					} catch( Exception ) {
						param.succeeded = false;
					}
					if( param.succeeded == false )
					{
						// resize at std side until it become safe size
						string r1 = getResizedTempFile( uri, true);
						param.proxyPath = r1;
						param.sourcePath = r1;

						// resize
						try {
							createResource( param );
						} catch(Exception)
						{
							param.succeeded = false;
						}
					}
				}
			}

			if( param.abortRequested )
			{
				throw new CreateResourceAbortException( "canceled createResource" );
			}


		}
		catch( CreateResourceAbortException e )
		{
			Debug.Print( "(dispose)create resource thread exception : " + e.Message );

			foreach( Texture tex in param.textures )
			{
				if( tex != null )
				{
					tex.Dispose();
				}
			}
			param.textures.Clear();
			if( param.vertex != null )
			{
				param.vertex.Dispose();
			}
			param.vertex = null;
			param.error = e;
			param.succeeded = false;
		}
		catch( ThreadAbortException )
		{
			Debug.Print( "create resource thread thread abort!" );
			Debug.Assert(false);
		}
		catch( System.Exception e )
		{
			Debug.Print( "create resource thread exception : " + e.Message );
			param.error = e;
			param.succeeded = false;
		}

		// Written last, because isResourceReady reads the results only after seeing this false.
		param.isRunning = false;
	}



	//--------------------------------------
	public override void OnDraw( TargetTexture output, DrawSchedule info )
	{
		Debug.Assert( InstanceResourceState == ResourceState.READY );

		// use new resource
		if( textureList.Count > 0 )
		{
			// render !
			DrawArg arg = new DrawArg();
			arg.Vertex = vtx;
			arg.RenderingTarget = output;

			// important !
			DrawingEffect effect = Engine.resource.alphaModeEffect;
			arg.Effect = effect;
			// Draws with the alpha-mode effect, converting straight alpha to premultiplied.
			effect.setTechnique( "StraightToPremul" );

			// time loop!
			int framePos = (int)((info.renderTime / 67000000L) % textureList.Count);
			if( framePos < 0 ) {
				framePos = textureList.Count + framePos;
			}


			Texture texture = textureList[ framePos ];

			arg.Texture0 = texture;

			// scale up
			if( texture.Width != output.Width || texture.Height != output.Height ) {
				// Bilinear filtering is used only when the texture size differs from the target's.
				arg.TextureFilter = TextureFiltering.Bilinear;
			}

			// call shader !
			Drawing.Draw(arg);
		}
	}

	public override void OnCreateInstanceResource( DrawSchedule schd, AudioSetting setting )
	{
		WaitCallback cb = new WaitCallback( WICDecoder.createResourceEntry );

		// enter createResource thead
		cr_params = new ResourceRequest();
		// The proxy path is passed only when one exists, and it decides which branch the worker
		// takes.
		cr_params.sourcePath = fileUri;
		if( string.IsNullOrEmpty( proxyFileUri ) == false ) {
			cr_params.proxyPath = proxyFileUri;
		}

		cr_params.proxyStreamFlag = this.useWPFMediaPlayer;
		cr_params.textures = new List<Texture>();
		cr_params.isQueued = true;
		cr_params.isRunning = true;

		ThreadPool.QueueUserWorkItem( cb, cr_params );
		InstanceResourceState = ResourceState.CREATING_INSTANCE;
	}

	public override bool isReadyToDraw( DrawSchedule schd )
	{
		if( !base.isReadyToDraw( schd ) )
		{
			return false;
		}
		return true;
	}

	public override bool isResourceReady( DrawSchedule schd )
	{
		if( InstanceResourceState == ResourceState.CREATING_INSTANCE )
		{
			ResourceRequest chk_state = cr_params;
			Debug.Assert( chk_state != null );

			// While loading, readiness is refused at play time or on a start trigger; otherwise
			// the base decides.
			if( chk_state.isRunning == true )
			{
				if( isPlayTime( schd ) || schd.isStartTrigger )
				{
					return false;
				}
				return base.isResourceReady( schd );
			}

			// On failure the request is cleared before its stored error, or CouldNotPlayException,
			// is thrown.
			if( cr_params.succeeded == false )
			{
				ResourceRequest failed = cr_params;
				OnClearInstanceResource();
				if( failed.error != null )
					throw failed.error;
				throw new CouldNotPlayException( "picture create resource failed." );
			}

			// On success, ownership of the vertex and textures moves to this instance, and the
			// proxy path the worker settled on is kept for later loads.
			ResourceRequest curr_state = cr_params;
			vtx = curr_state.vertex;
			proxyFileUri = curr_state.proxyPath;

			textureList.Clear();
			foreach( Texture tex in cr_params.textures )
			{
				textureList.Add( tex );
			}

			InstanceResourceState = ResourceState.READY;

			cr_params = null;
		}

		// loaded resource things
		return base.isResourceReady( schd );
	}


	//--------------------------------------
	public override AudioPacket onRenderAudio( DrawSchedule info)
	{
		return null;
	}

	public override AudioPacket renderAudio(DrawSchedule info)
	{
		return null;
	}

	//--------------------
	// timetable construction
	//--------------------
	public override long OneFrameTime
	{
		get{
			// 1e9 / 30 truncates to 33,333,333 per frame.
			return (long)(1e9 / FrameRate);
		}
	}

	public override double FrameRate
	{
		get{
			return 30;
		}
	}


	public override bool hasAudio
	{
		get{
			return false;
		}
	}

	public override bool isMovieSource
	{
		get{
			return false;
		}
	}


	public override bool hasAnotherViewMode
	{
		get{
			return false;
		}
	}


	//--------------------
	public override bool isPlayTime( DrawSchedule schd )
	{
		// Play time follows the parent schedule.
		return schd.isParentPlayTime;
	}

	//--------------------
	public override System.ValueType getMediaInfo()
	{
		return mediaInfo;
	}

	public override void resetMediaInfo()
	{
		mediaInfo = null;
	}
}

}
