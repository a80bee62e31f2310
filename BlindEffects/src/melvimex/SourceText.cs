/*
 * Renders formatted text into a dynamic texture and draws that texture onto an output target.
 * OnCreateInstanceResource queues createResourceThreadFunc on the thread pool with a
 * ResourceRequest, and isResourceReady polls that request until it can adopt the texture and
 * vertex or must throw its error. runDraw lays out the text geometries, rasterizes them to a
 * BitmapSource, copies the pixels into unmanaged memory and transfers them into the texture;
 * onPreDraw calls it directly when no background rendering thread is running.
 * m_renderingThreadLock serializes texture swaps, transfers and drawing across threads, and
 * clearing stops the thread before disposing or cancelling resources.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Documents;
using melvimex;

namespace melvimex
{
	public sealed partial class SourceText : TextSourceElement
	{
		/// <summary>
		/// Created in OnCreateInstanceResource and set to null on clear; Monitor.Enter throws on a
		/// null object, so every locked path needs the instance resources to exist.
		/// </summary>
		object m_renderingThreadLock;
		/// <summary>
		/// Request shared with the pool thread. isResourceReady sets it to null once the results
		/// are adopted, while clearInstanceResource only marks it cancelled.
		/// </summary>
		private ResourceRequest m_createResourceInfo;
		private Vertex m_contentsVertex;
		private DynamicTexture m_contentsTexture;
		private bool m_writeTexture;
		/// <summary>
		/// Set true whenever the rasterized image is dropped and false at the end of runDraw;
		/// OnDraw draws nothing while it is true.
		/// </summary>
		private bool m_contensTextureIsEmpty;
		private BaseTextProperty m_textProp;
		/// <summary>
		/// Geometries from the last layout, kept between calls so runDraw only lays out again when
		/// a rendering request is queued or nothing is cached.
		/// </summary>
		private List<FlowDocumentHelper.DrawFormattedTextGeometryInfo> m_fechedRSList;
		/// <summary>
		/// Layout-space rectangle that the cached image covers; for HighSpeedSurface it is twice
		/// the property height.
		/// </summary>
		private Rect m_fechedRS;
		/// <summary>
		/// Layout-space rectangle currently shown, always prop.height tall.
		/// </summary>
		private Rect m_region;
		/// <summary>
		/// Region last copied into the texture; Rect.Empty forces the next comparison to differ.
		/// </summary>
		private Rect m_writedSurfaceRect;
		private bool m_wasVisible;
		private int m_dispCount;
		private int m_prevDispCount;
		/// <summary>
		/// Integer part of m_scrollPosition when the text is paged.
		/// </summary>
		private int m_pageIndex;
		/// <summary>
		/// The previous-value fields start at int.MinValue in OnCreateInstanceResource, so the
		/// first runDraw always sees a change.
		/// </summary>
		private int m_prevPageIndex;
		private bool m_prevPaged;
		/// <summary>
		/// Last rasterized image, compared by reference in runDraw to detect a fresh rendering that
		/// must be transferred.
		/// </summary>
		private BitmapSource backUp_imageSource;
		private double m_scrollPosition;
		/// <summary>
		/// Set by stopRenderingThread just before it joins the thread.
		/// </summary>
		private bool m_renderingThreadStopFlag;
		private Thread m_renderingThread;
		/// <summary>
		/// Schedule handed to the rendering thread and read by FrameRate; replaced under the lock
		/// in onPreDraw.
		/// </summary>
		private DrawSchedule m_preDrawSchedule;

		//-------------------------------------------------
		// 高速固定時に確保するサーフェスの高さの倍率
		private static double s_highSpeedSurfaceSampleRate = 2.0;

		public override double FrameRate {
			get {
				// Scroll text runs at 10 only while a non-strict pre-draw schedule exists; with a
				// null schedule, strict mode or any other text type the rate is 30.
				BaseTextProperty prop = getProperty();

				if( prop.textType == BaseTextProperty.TextType.Scroll )
				{
					DrawSchedule drawSchd = m_preDrawSchedule;
					if( drawSchd != null && drawSchd.isStrictMode == false )
					{
						return 10.0;
					}
				}

				return 30.0;
			}
		}

		/// <summary>
		/// Plain Monitor calls, so every caller pairs them in try/finally to release the lock on
		/// exceptions.
		/// </summary>
		void lockRendering()
		{
			System.Threading.Monitor.Enter(m_renderingThreadLock);
		}
		void unlockRendering()
		{
			System.Threading.Monitor.Exit(m_renderingThreadLock);
		}

		//-------------------------------------------------
		/// <summary>
		/// 非同期にリソース生成を行うスレッドに渡す引数
		/// </summary>
		private class ResourceRequest
		{
			/// <summary>
			/// Texture size to allocate; for HighSpeedSurface, Height is the property height times
			/// s_highSpeedSurfaceSampleRate, so 540 becomes 1080.
			/// </summary>
			public int Width;
			public int Height;
			public Vertex Vertex;
			public DynamicTexture Texture;
			public Exception Error;

			// true で処理完了
			public bool Succeeded;

			// 非同期側の処理中は true
			public bool IsPending;

			// trueで、処理を打ち切る
			public bool IsCanceled;
		}

		private class GeometryStyle
		{
			public Brush Brush;
			public Pen Pen;
			public Geometry Geometry;

			public GeometryStyle( Brush brush, Pen pen, Geometry geometry )
			{
				Brush		= brush;
				Pen			= pen;
				Geometry	= geometry;
			}
		}

		#region rendering thread

		/// <summary>
		/// Runs on a pool thread. It checks IsCanceled before allocating, after allocating and
		/// after publishing results; a cancel at any of these points disposes whatever was built
		/// and clears the published fields. Arguments that are not a ResourceRequest are ignored.
		/// </summary>
		private static void createResourceThreadFunc( object o )
		{
			ResourceRequest arg = o as ResourceRequest;

			if( arg != null ) {
				DynamicTexture ttex = null;
				Vertex	vtx = null;
				try {
					if( arg.IsCanceled )
					{
						throw new CreateResourceAbortException("canceled createResource");
					}

					ttex = new DynamicTexture(	arg.Width,
												arg.Height,
												ColorFmt.ARGB32
												);

					if( arg.IsCanceled )
					{
						throw new CreateResourceAbortException("canceled createResource");
					}

					if( ttex != null ) {
						
						vtx = Drawing.CreateRectVertex(Draw3DResourceReplaceVertexMode.UV_TYPE_0|Draw3DResourceReplaceVertexMode.Z_NEAR_FLAG,
															ttex.Width,
															ttex.Height,
															true );

						//---------------------------------
						// 結果を反映
						arg.Texture		= ttex;
						// Results are published before the last cancel check, so a cancel arriving
						// now still reaches the abort handler, which disposes them and sets
						// Succeeded back to false.
						arg.Vertex		= vtx;
						arg.Succeeded	= true;
						//---------------------------------

						if( arg.IsCanceled )
						{
							throw new CreateResourceAbortException("canceled createResource");
						}
					}
				}
				catch( CreateResourceAbortException ea ) {
					Debug.Print("(dispose)create resource thread exception : " + ea.Message);
					
					if (ttex != null )
					{
						ttex.Dispose();
					}
					
					if (vtx != null)
					{
						vtx.Dispose();
					}
					
					arg.Texture		= null;
					arg.Vertex		= null;
					arg.Error		= ea;
					arg.Succeeded	= false;
				}
				catch( System.Threading.ThreadAbortException ) {
					// 起こってはいけない系
					Debug.Print("create resource thread abort!");
					
					Debug.Assert(false);
				}
				catch( Exception e )
				{
					Debug.Print("create resource thread exception : " + e.Message );
					
					arg.Error		= e;
					arg.Succeeded	= false;
				}
				
				// Cleared last on every path, so isResourceReady reads Texture, Vertex, Error and
				// Succeeded only after they are final.
				arg.IsPending	= false;
			}
		}

		/// <summary>
		/// For Resourced state, stops the thread and disposes the adopted vertex and texture.
		/// Otherwise it marks the pending request cancelled; if the worker has already finished
		/// successfully, its outputs are disposed here, and if not, disposal is left to the
		/// worker's own cancel checks.
		/// </summary>
		private void clearInstanceResource()
		{
			// Any state other than NotResource stops the rendering thread; the second call below
			// finds no thread and does nothing.
			if( InstanceResourceState != ResourceState.NotResource ) {
				stopRenderingThread();
			}

			if( InstanceResourceState == ResourceState.Resourced ) {
				//-----------------
				// 確保済み
				stopRenderingThread();

				Vertex vtx = m_contentsVertex;
				if ( vtx != null ) {
					vtx.Dispose();
					m_contentsVertex	= null;
				}

				DynamicTexture tex = m_contentsTexture;
				if ( tex != null ) {
					tex.Dispose();
					m_contentsTexture	= null;
				}
			} else {
				//-----------------
				// 未確保
				ResourceRequest arg = m_createResourceInfo;
				if ( arg != null ) {
					arg.IsCanceled	= true;
					if ( !arg.IsPending && arg.Succeeded ) {
						if ( arg.Texture != null ) {
							arg.Texture.Dispose();
							arg.Texture = null;
						}
						if ( arg.Vertex != null ) {
							arg.Vertex.Dispose();
							arg.Vertex = null;
						}
					}
				}
			}

			// Left as is, m_createResourceInfo still references the request, so isResourceReady
			// can read its Error after calling this.
			InstanceResourceState = ResourceState.NotResource;
		}

		/// <summary>
		/// preDraw is true when called from onPreDraw. Only a pre-draw transfer picks up a region
		/// move, and only a pre-draw transfer slices the HighSpeedSurface image to the visible
		/// region.
		/// </summary>
		private unsafe void runDraw( bool preDraw )
		{
			BaseTextProperty prop = m_textProp;
			int surfaceWidth = prop.width;
			int surfaceHeight;
			if( prop.textType == BaseTextProperty.TextType.HighSpeedSurface ) {
				// High-speed surfaces are rasterized at twice the visible height so scrolling can
				// move within one image before a re-render.
				surfaceHeight = (int)(s_highSpeedSurfaceSampleRate * prop.height);
			} else {
				surfaceHeight = prop.height;
			}
			int transferHeight = surfaceHeight;
			double layoutWidth = prop.width;
			double layoutHeight = prop.height;

			List<FlowDocumentHelper.DrawFormattedTextGeometryInfo> geometries = m_fechedRSList;
			BitmapSource image = backUp_imageSource;

			//---------------------------------
			// ページ指定のあるテキストか
			bool paged = false;
			// Text counts as paged if any geometry has a drawPage above zero.
			if( geometries != null ) {
				foreach( FlowDocumentHelper.DrawFormattedTextGeometryInfo info in geometries ) {
					if( 0 < info.drawPage ) {
						paged = true;
						break;
					}
				}
			}

			// Re-layout drops the cached image and rebases the fetched rectangle. Example:
			// resolutionHeight 1080, scroll position 1.0, height 540 gives Y = 1080 − 540 = 540,
			// so the surface covers 540 to 1620.
			if( checkRequestRendering() || geometries == null ) {
				dequeueRequestRendering();
				List<Block> blocks = FlowDocumentHelper.ParseXamlReaderFormats( prop.serializedBlocks );
				Thickness padding = BaseTextProperty.GetSafePadding( prop.resolutionWidth, prop.resolutionHeight );
				geometries = FlowDocumentHelper.GetFormattedTextGeometrySet( blocks, Engine.CultureInfo, layoutWidth, layoutHeight, padding, prop.isVertical );
				image = null;
				m_contensTextureIsEmpty = true;
				m_fechedRS.X = 0.0;
				if( prop.textType == BaseTextProperty.TextType.HighSpeedSurface && !(m_scrollPosition < 0.0) && prop.scrollSpeedRate != 0.0 ) {
					m_fechedRS.Y = prop.resolutionHeight * m_scrollPosition - prop.height;
				} else {
					m_fechedRS.Y = 0.0;
				}
				m_fechedRS.Width = surfaceWidth;
				m_fechedRS.Height = surfaceHeight;
			}
			Debug.Assert( geometries != null );

			//---------------------------------
			// 表示領域
			m_region.X = 0.0;
			// Same formula as the fetched rectangle; a negative scroll position or a zero scroll
			// speed pins the region to the top.
			if( prop.textType == BaseTextProperty.TextType.HighSpeedSurface && !(m_scrollPosition < 0.0) && prop.scrollSpeedRate != 0.0 ) {
				m_region.Y = prop.resolutionHeight * m_scrollPosition - prop.height;
			} else {
				m_region.Y = 0.0;
			}
			double regionWidth = surfaceWidth;
			m_region.Width = regionWidth;
			m_region.Height = prop.height;

			// For paged text the scroll position selects the page (2.7 gives page 2), and all
			// vertical offsets stay at zero.
			if( paged ) {
				m_pageIndex = (int)m_scrollPosition;
				m_fechedRS.Y = 0.0;
				m_region.Y = 0.0;
				m_writedSurfaceRect.Y = 0.0;
			}

			// Refetch when the region leaves the cached surface. Example: fetched 540..1620 and
			// region Y 1200 with height 540 ends at 1740, so the fetched rectangle is rebased to Y
			// 1200.
			if( !m_fechedRS.Contains( m_region ) || paged != m_prevPaged || (paged && m_pageIndex != m_prevPageIndex) ) {
				image = null;
				m_contensTextureIsEmpty = true;
				m_fechedRS.X = 0.0;
				if( prop.textType == BaseTextProperty.TextType.HighSpeedSurface && !(m_scrollPosition < 0.0) && prop.scrollSpeedRate != 0.0 ) {
					m_fechedRS.Y = prop.resolutionHeight * m_scrollPosition - prop.height;
				} else {
					m_fechedRS.Y = 0.0;
				}
				m_fechedRS.Width = regionWidth;
				m_fechedRS.Height = surfaceHeight;
				if( paged ) {
					m_fechedRS.Y = 0.0;
				}
			}

			int dispCount;
			// Normal text passes prop.textDispCount to the renderer; other types pass the full
			// geometry count.
			if( prop.textType == BaseTextProperty.TextType.Normal ) {
				dispCount = prop.textDispCount;
			} else {
				dispCount = geometries.Count;
			}
			m_dispCount = dispCount;

			// A re-render gives a new image reference, which by itself forces the texture transfer
			// below.
			if( image == null || dispCount != m_prevDispCount || (paged && m_pageIndex != m_prevPageIndex) ) {
				image = renderTextImage( geometries, prop, prop.dropShadowBitmapEffect, dispCount, m_fechedRS, m_pageIndex );
				m_writedSurfaceRect = Rect.Empty;
			}

			//---------------------------------
			// 表示領域に文字がかかっているか
			bool visible = false;
			// Clears each geometry's Transform before reading Bounds. Bounds are inflated by half
			// the width on each side and the full height above and below, so a 100×20 box tests as
			// 200×60.
			foreach( FlowDocumentHelper.DrawFormattedTextGeometryInfo info in geometries ) {
				Geometry geometry = info.geometry;
				if( !geometry.IsEmpty() ) {
					geometry.Transform = null;
					Rect bounds = Rect.Inflate( geometry.Bounds, geometry.Bounds.Width * 0.5, geometry.Bounds.Height );
					if( m_region.IntersectsWith( bounds ) ) {
						visible = true;
						break;
					}
				}
			}

			if( m_contentsTexture != null ) {
				// Transfer when visible text moved during a pre-draw, the page or paging state
				// changed, the image is new, or nothing has been written yet.
				if( ((visible || m_wasVisible) && (preDraw && m_region != m_writedSurfaceRect))
					|| paged != m_prevPaged
					|| (paged && m_pageIndex != m_prevPageIndex)
					|| image != backUp_imageSource
					|| !m_writeTexture ) {

					Int32Rect sourceRect = Int32Rect.Empty;
					// A pre-draw on a high-speed surface shrinks the texture to the visible size
					// and copies only the region's slice. Example: region Y 900 with fetched Y 540
					// reads rows from 360.
					if( prop.textType == BaseTextProperty.TextType.HighSpeedSurface && preDraw ) {
						if( m_contentsTexture.Width != prop.width || m_contentsTexture.Height != prop.height ) {
							lockRendering();
							try {
								DynamicTexture tex = new DynamicTexture( prop.width, prop.height, ColorFmt.ARGB32 );
								m_contentsTexture.Dispose();
								if( m_contentsVertex != null ) {
									m_contentsVertex.Dispose();
								}
								m_contentsTexture = tex;
								m_contentsVertex = Drawing.CreateRectVertex( Draw3DResourceReplaceVertexMode.UV_TYPE_0|Draw3DResourceReplaceVertexMode.Z_NEAR_FLAG,
																			m_contentsTexture.Width,
																			tex.Height,
																			true );
							} finally {
								unlockRendering();
							}
						}
						sourceRect.X = (int)(m_region.X - m_fechedRS.X);
						sourceRect.Y = (int)(m_region.Y - m_fechedRS.Y);
						sourceRect.Width = (int)m_region.Width;
						sourceRect.Height = (int)m_region.Height;
					} else if( m_contentsTexture.Width != surfaceWidth || m_contentsTexture.Height != surfaceHeight ) {
						lockRendering();
						try {
							DynamicTexture tex = new DynamicTexture( surfaceWidth, surfaceHeight, ColorFmt.ARGB32 );
							m_contentsTexture.Dispose();
							if( m_contentsVertex != null ) {
								m_contentsVertex.Dispose();
							}
							m_contentsTexture = tex;
							m_contentsVertex = Drawing.CreateRectVertex( Draw3DResourceReplaceVertexMode.UV_TYPE_0|Draw3DResourceReplaceVertexMode.Z_NEAR_FLAG,
																		m_contentsTexture.Width,
																		tex.Height,
																		true );
						} finally {
							unlockRendering();
						}
					}

					// Four bytes per ARGB32 pixel, so a width of 1920 gives a stride of 7680 bytes
					// and a height of 1080 gives 8,294,400 bytes.
					int stride = m_contentsTexture.Width << 2;
					int bufferSize = m_contentsTexture.Height * stride;
					transferHeight = m_contentsTexture.Height;
					sbyte* buffer = null;
					try {
						// Allocation failure is rethrown as CriticalError carrying the texture
						// size.
						buffer = (sbyte*)Marshal.AllocHGlobal( bufferSize ).ToPointer();
					} catch( Exception e ) {
						int allocHeight = m_contentsTexture.Height;
						int allocWidth = m_contentsTexture.Width;
						throw new CriticalError( "text alloc\tW : " + allocWidth.ToString() + "\tH : " + allocHeight.ToString(), e );
					}

					// Pixels are copied outside the lock; only the transfer into the texture is
					// locked, so OnDraw never sees it half-written.
					image.CopyPixels( sourceRect, new IntPtr( buffer ), bufferSize, stride );

					lockRendering();
					try {
						DynamicTexture tex = m_contentsTexture;
						if( tex != null ) {
							tex.Transfer( buffer, stride, transferHeight );
							m_writeTexture = true;
						}
					} finally {
						unlockRendering();
					}

					if( buffer != null ) {
						Marshal.FreeHGlobal( new IntPtr( buffer ) );
					}
				}
			}

			// Commits this pass's state, which the next call compares against.
			m_fechedRSList			= geometries;
			backUp_imageSource		= image;
			m_writedSurfaceRect		= m_region;
			m_wasVisible			= visible;
			m_prevDispCount			= m_dispCount;
			m_prevPageIndex			= m_pageIndex;
			m_prevPaged				= paged;
			m_contensTextureIsEmpty	= false;
		}

		/// <summary>
		/// Starts a background, below-normal-priority thread that passes this instance to
		/// renderingThreadFunc; at most one may exist, as the assert checks.
		/// </summary>
		private void runPreDraw()
		{
			Debug.Assert( m_renderingThread == null );

			m_renderingThreadStopFlag = false;
			Thread thread = new Thread( new ParameterizedThreadStart( renderingThreadFunc ) );
			m_renderingThread = thread;
			thread.IsBackground = true;
			m_renderingThread.Priority = ThreadPriority.BelowNormal;
			m_renderingThread.Start( this );
		}

		/// <summary>
		/// Join blocks until the thread exits. Nulling the schedule afterwards makes FrameRate fall
		/// back to 30.
		/// </summary>
		private void stopRenderingThread()
		{
			Thread thread = m_renderingThread;
			if( thread != null ) {
				m_renderingThreadStopFlag = true;
				thread.Join();
				m_renderingThread = null;
				m_preDrawSchedule = null;
			}
		}

		/// <summary>
		/// Rethrows an Exception argument wrapped in NormalError; any other argument yields null.
		/// </summary>
		private static object renderingErrorCallback( object o )
		{
			Exception e = o as Exception;
			if( e == null ) {
				return null;
			}
			throw new NormalError("Error in SourceText::renderingThreadFunc", e);
		}

		/// <summary>
		/// Runs a non-pre-draw pass on the given instance.
		/// </summary>
		private static object runDrawCallback( object o )
		{
			(o as SourceText).runDraw( false );
			return null;
		}

		#endregion

		//-------------------------------------------------
		// コンストラクタ
		//-------------------------------------------------
		public SourceText()
		{
			// If setting the descriptive Info fields throws, the finally block disposes the partly
			// built instance.
			bool success = false;
			try {
				Info.Name			= "SourceText";
				Info.Auth			= "DravoNia inc.";
				Info.DetailInfo		= "picture source created by SourceText";
				Info.CharCode		= "DravoNia.SourceText";
				Info.MajorVersion	= 1;
				Info.MinorVersion	= 1;
				Info.BuildVersion	= 0;

				success = true;
			} finally {
				if( success == false ) {
					Dispose(true);
				}
			}
		}

		//-------------------------------------------------
		// ファイナライズ時の解放
		//-------------------------------------------------
		private void finalizeInstance()
		{
			OnClearInstanceResource();
		}

		/// <summary>
		/// The disposing path goes straight to the base. The finalizer path clears instance
		/// resources first, and the finally block still runs the base cleanup if that throws.
		/// </summary>
		protected sealed override void Dispose( bool disposing )
		{
			if( disposing ) {
				base.Dispose(true);
				return;
			}

			try {
				finalizeInstance();
			} finally {
				base.Dispose(false);
			}
		}

		//-------------------------------------------------
		// コンストラクタから呼ばれる関数
		//-------------------------------------------------
		private void initPluginInstanceResources()
		{
		}
		
		/// <summary>
		/// Copies under the lock while a rendering thread runs. The copy then drops all runtime
		/// resources, including the lock object, so it shares no texture or thread and needs
		/// OnCreateInstanceResource before any locked path.
		/// </summary>
		public sealed override object deepCopy()
		{
			SourceText newInstance = null;

			if ( m_renderingThread != null ) {
				lockRendering();
				try {
					newInstance = base.deepCopy() as SourceText;
					if ( newInstance == null )
						return null;
				} finally {
					unlockRendering();
				}
			}
			else {
				newInstance = base.deepCopy() as SourceText;

				if ( newInstance == null )
					return null;
			}

			//---------------------------------------------
			newInstance.m_renderingThreadLock	= null;
			newInstance.m_createResourceInfo	= null;
			newInstance.m_contentsVertex		= null;
			newInstance.m_contentsTexture		= null;
			newInstance.m_textProp				= null;
			newInstance.m_fechedRSList			= null;
			newInstance.backUp_imageSource		= null;
			newInstance.m_renderingThread		= null;
			newInstance.m_preDrawSchedule		= null;

			//---------------------------------------------
			return newInstance;
		}

		
		public sealed override void initMediaInfo()
		{
			// A zero duration means unbounded; it becomes the default duration with in and out
			// points spanning it.
			if( Duration == 0 ) {
				// 無限大
				Duration = UnBoundedDefaultDuration;
				setInPoint(0);
				setOutPoint(Duration);
			}
		}

		public sealed override PluginResource CreatePluginResource()
		{
			return null;
		}

		public sealed override void SetPluginResource( PluginResource res )
		{
		}

        /// <summary>
        /// Nothing is drawn until runDraw completes a pass. High-speed text with a running thread
        /// is shifted by the region's offset inside the fetched surface, less the output height.
        /// </summary>
        public sealed override void OnDraw(TargetTexture output, DrawSchedule info)
        {
            Debug.Assert(InstanceResourceState == ResourceState.Resourced);

            if (m_contensTextureIsEmpty)
            {
                return;
            }

            lockRendering();
            try {
                DrawArg da = default(DrawArg);
                da.Vertex = m_contentsVertex;
                da.RenderingTarget = output;
                da.Texture0 = m_contentsTexture;
                if (m_textProp.textType == BaseTextProperty.TextType.HighSpeedSurface && m_renderingThread != null)
                {
                    double ofsY = m_region.Y - m_fechedRS.Y;
                    da.LocalWorldMatrix = createWorldTransform(output.Width, output.Height, 0.0f, (float)(ofsY - output.Height));
                }
                Drawing.Draw(da);
            } finally {
                unlockRendering();
            }
        }

		public sealed override void OnCreateInstanceResource( DrawSchedule schd, AudioSetting setting )
		{
			// The lock must exist before runPreDraw can start a thread that uses it.
			m_renderingThreadLock	= new object();

			// Properties are sampled once, at the source time of the schedule's render time.
			m_textProp				= getProperty( GetSourceTime( schd.renderTime ) );

			m_createResourceInfo 				= new ResourceRequest();
			m_createResourceInfo.Width			= m_textProp.width;
			m_createResourceInfo.Height			= m_textProp.height;

			BaseTextProperty txtProp = m_textProp;
			if( txtProp.textType == BaseTextProperty.TextType.HighSpeedSurface) {
				// 高速固定時はフレームバッファの範囲以上の表示を行うので、広めに確保するように変更
				m_createResourceInfo.Height			= (int)(s_highSpeedSurfaceSampleRate * txtProp.height);
			}

			m_createResourceInfo.Error			= null;
			m_createResourceInfo.Succeeded		= false;
			m_createResourceInfo.IsPending		= true;
			m_createResourceInfo.IsCanceled		= false;
			// Creation runs asynchronously; the state below stays CreatingInstanceResource until
			// isResourceReady sees the request finish.
			ThreadPool.QueueUserWorkItem(new WaitCallback(createResourceThreadFunc), m_createResourceInfo );

			InstanceResourceState = ResourceState.CreatingInstanceResource;

			//--------------------------------------------------
			m_writeTexture				= false;
			m_contensTextureIsEmpty		= false;
			m_renderingThread		= null;
			m_preDrawSchedule		= null;
			m_fechedRSList			= null;
			m_writedSurfaceRect		= Rect.Empty;
			m_wasVisible			= false;
			m_dispCount				= 0;
			m_prevDispCount			= int.MinValue;
			m_pageIndex				= 0;
			m_prevPageIndex			= int.MinValue;
			m_prevPaged				= false;
			backUp_imageSource		= null;

			// Non-strict schedules use the background rendering thread; strict ones render
			// synchronously through onPreDraw.
			if ( schd.isStrictMode == false ) {
				runPreDraw();
			}
		}
			
		public sealed override void OnClearInstanceResource()
		{
			// レンダリングスレッドを止め、実リソースを解放する
			clearInstanceResource();

			//---------------------
			m_createResourceInfo		= null;
			m_textProp					= null;

			if ( m_fechedRSList != null ) {
				m_fechedRSList.Clear();
			}
			m_fechedRSList			= null;
			backUp_imageSource		= null;
			m_renderingThreadLock	= null;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public sealed override bool isReadyToDraw(DrawSchedule schd)
		{
			Debug.Assert( InstanceResourceState == ResourceState.Resourced );

			return m_writeTexture;
		}
	
		[return: MarshalAs(UnmanagedType.U1)] 
		public sealed override bool isResourceReady( DrawSchedule schd )
		{
			if( InstanceResourceState == ResourceState.CreatingInstanceResource ) {
				Debug.Assert( m_createResourceInfo != null );

				ResourceRequest arg = m_createResourceInfo;
				if ( arg.IsPending ) 
				{
					if ( isPlayTime ( schd ) == true || schd.isStartTrigger != false )
					{
						return false;
					}
					return base.isResourceReady ( schd );
				}
				if( arg.Succeeded ) {
					m_contentsVertex	= arg.Vertex;
					m_contentsTexture	= arg.Texture;
					InstanceResourceState = ResourceState.Resourced;

					m_preDrawSchedule		= schd;

					m_createResourceInfo	= null;
				} else {
					clearInstanceResource();
					// Still valid here because clearInstanceResource does not null the request.
					ResourceRequest cra = m_createResourceInfo;
					if ( cra.Error != null )
						throw cra.Error;
					else
						throw new CouldNotPlayException( "source text create resource failed." );
				}
			} 

			return base.isResourceReady ( schd );
		}

		/// <summary>
		/// Without a rendering thread, draws synchronously when needPreDraw agrees; with one, it
		/// only hands over the next schedule under the lock.
		/// </summary>
		public sealed override void onPreDraw( DrawSchedule next_schedule )
		{
			if ( m_renderingThread == null ) {
				if ( needPreDraw( next_schedule ) == true ) {
					runDraw( true );
				}
			}
			else {
				lockRendering();
				try {
					m_preDrawSchedule = next_schedule;
				} finally {
					unlockRendering();
				}
			}

		}

		/// <summary>
		/// Builds a 2D transform with its origin at the centre of the source size, unit scale and
		/// no rotation, translated to the target. From OnDraw with an offset of 0 and an output
		/// height of 1080, the target Y is −1080.
		/// </summary>
		private Matrix44 createWorldTransform( float sourceX, float sourceY, float targetPosX, float targetPosY)
		{
			Vector2 originPos;

			float rotateZ = 0.0f;

			float scaleX = 1.0f;
			float scaleY = 1.0f;
			
			Vector2	 targetPos = new Vector2( targetPosX, targetPosY );

			originPos = new Vector2( sourceX * 0.5f, sourceY * 0.5f );

			Vector2 scale		= new Vector2( scaleX, scaleY );
			Matrix44 result = new Matrix44();
			result.SetTransform2D( originPos,
								   scale,
								   rotateZ,
								   targetPos);
			
			return result;
		}

		protected sealed override void saveOptionalData( System.Collections.Generic.Dictionary<string, string> table )
		{
		}

		public sealed override void setOptionalData( System.Collections.Generic.Dictionary<string, string> table )
		{
		}
	}
}
