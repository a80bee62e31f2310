/*
 * Decodes local media files through a DShowPlayer and draws each decoded frame onto the output.
 * The shader path is chosen from DXVA mode or the player's media format, and the same element also
 * hands out audio packets. Per-instance decoder and texture objects live in fields while the state
 * is OPEN. ReleaseInstanceResources moves them into a bag, clears the fields and disposes the bag
 * on a thread-pool thread. If the state is not OPEN, it instead flags any pending decode state as
 * cancelled. Both finalization and Dispose end in OnClearInstanceResource.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using MediaEncoders;

namespace melvimex
{
	public sealed class DirectShowDecoderResource : PluginResource
	{
	}


sealed public partial class DirectShowDecoder : LocalFileSourceElement, IForceIntegratedCodecState
{
		/// <summary>
		/// Of these fields, ReleaseInstanceResources uses only Cancelled, which it sets when
		/// resources are released before they have opened.
		/// </summary>
		private class PendingDecodeState
		{
			public DShowPlayer Player;
			public Vertex QuadVertex;
			public DynamicTexture DynamicFrame;
			public PlanerYUVTextureSetYV Yv12Textures;
			public PlanerYUVTextureSetNV Nv12Textures;
			public StaticTexture FieldTopTexture;
			public StaticTexture FieldBottomTexture;
			public Exception Error;
			public bool IsReady;
			public ValueType MediaInfo;
			public long Timestamp;
			public TargetTexture DxvaTarget;
			public bool IsSeeked;
			public bool IsFlushing;
			public bool IsPaused;
			public bool IsStopped;
			public bool HasAudio;
			public DXVAScheduleHelper Scheduler;
			public bool Cancelled;
			public bool? IntegratedCodecOverride;
		}
		/// <summary>
		/// Carries resource references to the background disposal thread after the instance fields
		/// have been cleared.
		/// </summary>
		private class ResourceDisposeBag
		{
			public DShowPlayer Player;
			public Vertex QuadVertex;
			public DynamicTexture DynamicFrame;
			public PlanerYUVTextureSetYV Yv12Textures;
			public PlanerYUVTextureSetNV Nv12Textures;
			public StaticTexture FieldTopTexture;
			public StaticTexture FieldBottomTexture;
			public TargetTexture DxvaTarget;
		}
	private	Vertex vertex;
private	DynamicTexture zimage;
private	DShowPlayer pluginClass;
	private	PlanerYUVTextureSetYV sYV12Image2;
	private	PlanerYUVTextureSetNV sNV12Image2;
		private StaticTexture iImageYField;
	private	StaticTexture iImageUVField;
	private	TargetTexture renderImage;
private	DirectShowDecoderResource mypluginRes;
	/// <summary>
	/// The class declares this field but never reads or writes it.
	/// </summary>
	private	bool internalStreamComplete;
	private	ValueType mInfo;
	private	PendingDecodeState pendingState;
/// <summary>
/// Set when an audio reset is due but no packet has yet been returned to carry it.
/// </summary>
private	bool rateScheduled;
		/// <summary>
		/// Set to true after a DXVA blit fails and resources have been cleared.
		/// </summary>
		private bool overTest;
		private bool? useIntegratedCodec;
		public override int integratedCodecPriority {
			get { return 1000;}
		}
		public override int defaultPriority {
			get { return 10;}
		}
		/// <summary>
		/// The fields are cleared before the work item is queued, so later calls on this instance
		/// cannot touch objects that are being disposed on another thread. The flags and the state
		/// are reset in both branches.
		/// </summary>
		private void ReleaseInstanceResources()
		{
			if(InstanceResourceState == ResourceState.OPEN){
				ResourceDisposeBag x = new ResourceDisposeBag();

				x.Player = pluginClass;
				x.QuadVertex = vertex;
				x.DynamicFrame = zimage;
				x.DxvaTarget = renderImage;
				x.Yv12Textures = sYV12Image2;
				x.Nv12Textures = sNV12Image2;
				x.FieldTopTexture = iImageYField;
				x.FieldBottomTexture = iImageUVField;

				
				pluginClass = null;
				vertex = null;
				zimage = null;
				renderImage = null;
				sNV12Image2 = null;
				sYV12Image2 = null;
				iImageYField = null;
				iImageUVField = null;

				ThreadPool.QueueUserWorkItem(new WaitCallback(DisposeResourceBag),x);
			}else//未初期化
			{
				PendingDecodeState th = this.pendingState;
				if(th != null)
					th.Cancelled = true;
			}
			rateScheduled = false;
			overTest = false;
			InstanceResourceState = ResourceState.NEW;
		}
		/// <summary>
		/// Disposes the player first and then the vertex and the textures, skipping any null entry.
		/// It runs on a thread-pool thread.
		/// </summary>
		private static void DisposeResourceBag(Object param)
		{
			ResourceDisposeBag tmp = (ResourceDisposeBag)param;
			if(tmp.Player != null) { tmp.Player.Dispose(); tmp.Player = null;}
			if(tmp.QuadVertex != null) { tmp.QuadVertex.Dispose(); tmp.QuadVertex = null;}
			if(tmp.DynamicFrame != null) { tmp.DynamicFrame.Dispose(); tmp.DynamicFrame = null;}
			if(tmp.DxvaTarget != null) { tmp.DxvaTarget.Dispose(); tmp.DxvaTarget = null;}
			if(tmp.Yv12Textures != null) { tmp.Yv12Textures.Dispose(); tmp.Yv12Textures = null;}
			if(tmp.Nv12Textures != null) { tmp.Nv12Textures.Dispose(); tmp.Nv12Textures = null;}
			if(tmp.FieldTopTexture != null) { tmp.FieldTopTexture.Dispose(); tmp.FieldTopTexture = null;}
			if(tmp.FieldBottomTexture != null) { tmp.FieldBottomTexture.Dispose(); tmp.FieldBottomTexture = null;}
		}

		/// <summary>
		/// If the constructor throws before initialized is set, the finally block disposes the base
		/// object.
		/// </summary>
		public DirectShowDecoder():base()
		{
			overTest = false;
				bool initialized = false;
				try
				{
						Info.Name  = "DirectShowDecoder";
						Info.Auth  = "DravoNia inc.";
						Info.DetailInfo = "decode video by DirectShow";
						Info.CharCode = "DravoNia.DirectShowDecoder";
						Info.MajorVersion = 1;
						Info.MinorVersion = 0;
						Info.BuildVersion = 0;

						initialized = true;
				}
				finally
				{
						if(!initialized)base.Dispose(true);
				}
		}



		/// <summary>
		/// Logs the current time and then clears instance resources. Dispose uses this same path,
		/// so both teardown routes release resources the same way.
		/// </summary>
		void ReleaseOnFinalize()
		{
						DateTime dtDateTime = System.DateTime.Now;
						Debug.Print("Finalize : DShow Decoder " + dtDateTime.ToString());
						OnClearInstanceResource();
		}
		void ReleaseOnDispose()
		{
						ReleaseOnFinalize();
		}

		//取りうる拡張子をすべて返す。
public sealed override List<string> CreateExtList()
{
	List<string> mList = new List<string>();
	mList.Add("avi");
	mList.Add("mpg");
	mList.Add("mpeg");
	mList.Add("divx");
	mList.Add("wmv");
	mList.Add("mxf");
	mList.Add("flv");
	mList.Add("wma");
	mList.Add("m2ts");
	mList.Add("mts");
	mList.Add("m2t");
	mList.Add("ts");
	mList.Add("mp3");
	mList.Add("wav");
	mList.Add("mxf");
	mList.Add("mov");
	mList.Add("mp4");
	mList.Add("m4v");
	mList.Add("m4a");
	mList.Add("f4v");
	mList.Add("mkv");
	mList.Add("vob");
	mList.Add("ifo");
	mList.Add("mod");
	mList.Add("tod");
	mList.Add("flac");
	mList.Add("ogm");
	mList.Add("ogv");
	mList.Add("ogg");
	mList.Add("oga");
	mList.Add("vp6");
	mList.Add("rmvb");
	mList.Add("amv");
	mList.Add("ra");
	mList.Add("rm");
	mList.Add("ram");
	mList.Add("swf");
	mList.Add("smk");
	mList.Add("bik");
	mList.Add("asf");
	mList.Add("mka");
	return mList;
}

		public override PluginResource CreatePluginResource()
		{
				return new DirectShowDecoderResource();
		}

public override void  SetPluginResource(PluginResource res)
{
		this.mypluginRes = (DirectShowDecoderResource)res;
}


		/// <summary>
		/// Passes the seek flag, play state, time-remap state and render time to the player before
		/// OnDraw. It requires the OPEN state, because pluginClass is null otherwise.
		/// </summary>
		public override void onPreDraw(DrawSchedule next_schedule)
		{
				Debug.Assert(InstanceResourceState == ResourceState.OPEN);
				bool isPlay = next_schedule.state == PlayState.PLAY;
				pluginClass.schedule(next_schedule.isSeeked,isPlay,next_schedule.timeRemapState,next_schedule.renderTime);
		}

		public override void OnDraw(TargetTexture output, DrawSchedule info)
		{
				Debug.Assert(InstanceResourceState == ResourceState.OPEN);
				if(pluginClass.isDXVAMode)
				{
						// The render time is converted to REFERENCE_TIME units for the player. On
						// failure, resources are cleared at once, which leaves pluginClass null
						// until they are created again.
						if(!pluginClass.bltDXVAOutput(renderImage,NanoClock.toREFERENCE_TIME(info.renderTime)))
						{
								Debug.Print("DXVA Error @ DirectShowDecoder::OnDraw");
								this.OnClearInstanceResource();
								overTest = true;
						}
						else
						{
								DrawArg drawArg = new DrawArg();
								drawArg.Vertex = vertex;
								drawArg.RenderingTarget = output;
								drawArg.Texture0 = renderImage;
								Drawing.Draw(drawArg);
						}
				}
				else if(pluginClass.mediaFormat == ColorFmt.NV12)
				{
					DrawArg drawArg = new DrawArg();
					// Frames under 720 lines use BT.601 conversion constants and taller ones use
					// BT.709; for example, 576 lines use BT.601 and 720 lines use BT.709.
					if(Height <720)
					{
						drawArg.PixelShaderConstant = Engine.resource.psNV12toRGBConstantsBT601;
					}
					else
					{
						drawArg.PixelShaderConstant = Engine.resource.psNV12toRGBConstantsBT709;
					}
					drawArg.Vertex = vertex;
					drawArg.RenderingTarget = output;
					// Filtering is turned off only when the decoded size matches the output
					// exactly, which avoids resampling blur at 1:1.
					if(pluginClass.Width == output.Width && pluginClass.Height == output.Height)
					{
						drawArg.TextureFilter = TextureFiltering.Off;
					}
					else
					{
						drawArg.TextureFilter = TextureFiltering.Linear;
					}
					PlanerYUVTextureSetNV set = sNV12Image2;
					drawArg.Texture0 = set.texY;
					drawArg.Texture1 = set.texUV;
					drawArg.PixelShader = Engine.resource.psNV12toRGB;
					Drawing.Draw(drawArg);
				}
				else if(pluginClass.mediaFormat == ColorFmt.I420 || pluginClass.mediaFormat == ColorFmt.YV12)
				{
					DrawArg drawArg = new DrawArg();
					if(Height < 720)
					{
						// The engine constants are copied into a new list because the interlaced
						// branch appends a constant, and appending to the shared list would change
						// it for every later draw.
						drawArg.PixelShaderConstant = new List<Vector4>(Engine.resource.psYV12toRGBConstantsBT601);
					}
					else
					{
						drawArg.PixelShaderConstant = new List<Vector4>(Engine.resource.psYV12toRGBConstantsBT709);
					}
					drawArg.Vertex = vertex;
					drawArg.RenderingTarget = output;
					if(pluginClass.Width == output.Width && pluginClass.Height == output.Height)
					{
						drawArg.TextureFilter = TextureFiltering.Off;
					}
					else
					{
						drawArg.TextureFilter = TextureFiltering.Linear;
					}
					if(isInterlacedOutput)
					{
						drawArg.Texture0 = iImageYField;
						drawArg.Texture1 = iImageUVField;
						PlanerYUVTextureSetYV previous_frame_set = sYV12Image2;
						drawArg.Texture2 = previous_frame_set.texY;
						drawArg.Texture3 = previous_frame_set.texU;
						drawArg.Texture4 = previous_frame_set.texV;
						drawArg.PixelShader = Engine.resource.psYV12toRGBInterlace;
						float lineX2 = 0.0f;
						if(pluginClass.Height != 0)
						{
							// Gives one decoded line in texture coordinates, for example 1/1080 ≈
							// 0.000926; a height of zero leaves it at 0 instead of dividing by
							// zero.
							lineX2 = (float)(1.0 / (float)pluginClass.Height);
						}
						drawArg.PixelShaderConstant.Add(new Vector4(0.0f , lineX2 , 0f, 0f));
					}
					else
					{
						PlanerYUVTextureSetYV previous_frame_set = sYV12Image2;
						drawArg.Texture0 = previous_frame_set.texY;
						drawArg.Texture1 = previous_frame_set.texU;
						drawArg.Texture2 = previous_frame_set.texV;
						drawArg.PixelShader = Engine.resource.psYV12toRGB;
					}
					Drawing.Draw(drawArg);
				}
				else
				{
					DrawArg drawArg = new DrawArg();

					drawArg.Vertex        = vertex; 
					drawArg.RenderingTarget = output;
					if(pluginClass.Width == output.Width && pluginClass.Height == output.Height)
					{
						drawArg.TextureFilter = TextureFiltering.Off;
					}
					else
					{
						drawArg.TextureFilter = TextureFiltering.Linear;
					}
					// Packed YUY2 is converted in a shader with the engine's mask texture only
					// when the device cannot sample YUY2 textures directly.
					if(    pluginClass.mediaFormat == ColorFmt.YUY2 && !DrawingCaps.canUseYUY2Texture())
						{
						if(this.Height < 720)
						{
							drawArg.PixelShaderConstant = Engine.resource.psYUY2toRGBConstantsBT601;
						}
						else
						{
							drawArg.PixelShaderConstant = Engine.resource.psYUY2toRGBConstantsBT709;
						}
		
						drawArg.Texture0 = zimage;
						drawArg.Texture1 = Engine.resource.psYUY2toRGBMask;
	
						drawArg.PixelShader  = Engine.resource.psYUY2toRGB;
						Drawing.Draw(drawArg);
	
					}
					else
					{
						drawArg.Texture0     = zimage;

						// Every other format is drawn straight from zimage through the shared
						// alpha-mode effect with its "StraightToPremul" technique.
						DrawingEffect alphaEffect = Engine.resource.alphaModeEffect;
						drawArg.Effect            = alphaEffect;
						alphaEffect.setTechnique("StraightToPremul");
						Drawing.Draw(drawArg);
					}
				}
		}

		public override void OnClearInstanceResource()
		{
				// After the release, pendingState is dropped so a later open starts without the
				// cancelled state.
				ReleaseInstanceResources();pendingState = null;
		}
		[return:MarshalAs(UnmanagedType.U1)]
		public override bool isReadyToDraw(DrawSchedule schd)
		{
			// Ready only when the base agrees and the player is busy with neither video nor audio.
			if(base.isReadyToDraw(schd))
			{
				if(!pluginClass.isVideoBusy && !pluginClass.isAudioBusy)
				{
					return true;
				}
			}
			return false;
		}

		public override AudioPacket onRenderAudio(DrawSchedule info)
		{
				if(InstanceResourceState != ResourceState.OPEN)
				{
						Debug.Print("### ERROR ! in RenderAudio");
				}
				else if(pluginClass.hasAudio())
				{
						AudioPacket audioSample = pluginClass.getAudioPacket();
						// A reset that is due stays pending in rateScheduled until a non-null
						// packet can carry it. For example, a seek on a call that gets no packet
						// sets needReset on the next packet returned.
						bool needReset = info.isSeeked || rateScheduled;
						rateScheduled = needReset;
						if(audioSample != null)
						{
								if(needReset)
								{
										audioSample.needReset = true;
										rateScheduled = false;
								}
								return audioSample;
						}
				}
				// Returns null when resources are not open, when the media has no audio, or when
				// the player has no packet ready.
				return null;
		}

		override public bool isMovieSource { [return:MarshalAs(UnmanagedType.U1)] get{ return true;}}
		override public bool hasAnotherViewMode { [return:MarshalAs(UnmanagedType.U1)] get{ return false;}}
		public override ValueType getMediaInfo()
		{
				return mInfo;
		}
		public override void resetMediaInfo()
		{
				// Clears the stored media info; getMediaInfo returns null until mInfo is assigned
				// again.
				mInfo = null;
		}

		/// <summary>
		/// The value is stored exactly as given, including null.
		/// </summary>
		public bool? UseIntegratedCodec{
			get{return useIntegratedCodec;}
			set{useIntegratedCodec = value;}
		}
		/// <summary>
		/// Both branches clear instance resources before calling base disposal; the finally blocks
		/// make base disposal run even if that release throws.
		/// </summary>
		protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
				if(disposing)
				{
						try
						{
								ReleaseOnDispose();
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
								ReleaseOnFinalize();
						}
						finally
						{
								base.Dispose(false);
						}
				}
		}
}
}
