/*
 * The rest of the DirectShow file source: media info (read through 002's DShowPlayer), the copy of
 * a clip, and the instance resource: the player is opened at the play start time on a pool
 * thread with the textures its frames go to (a YV12 or NV12 set, the interlace field textures,
 * a DXVA target, or one dynamic texture) and a vertex; isResourceReady takes them over once made.
 */
using System;
using System.Threading;
using MediaEncoders;

namespace melvimex
{
	public sealed partial class DirectShowDecoder
	{
		public override void initMediaInfo(bool force_init)
		{
			if (mInfo == null || force_init)
			{
				ValueType info = DShowPlayer.getMediaInfo(fileUri);
				if (info == null)
				{
					throw new NotSupportedFileException("DirectShow cannot read " + fileUri);
				}
				setMediaInfo(info);
			}
		}

		public override void setMediaInfo(ValueType info)
		{
			mInfo = info;
			applyMediaInfo((MediaInfo)info);
		}

		public override object deepCopy()
		{
			DirectShowDecoder copy = new DirectShowDecoder();
			copy.useIntegratedCodec = useIntegratedCodec;
			return deepCopyTo(copy);
		}

		public override void OnCreateInstanceResource(DrawSchedule schd, AudioSetting setting)
		{
			PendingDecodeState state = new PendingDecodeState();
			state.MediaInfo = mInfo;
			state.Timestamp = getPlayStartTime(schd);
			state.HasAudio = hasAudio && schd.requireAudio;
			state.Scheduler = new DXVAScheduleHelper(DXVASchedule.global, this, Height >= 1080);
			state.IntegratedCodecOverride = useIntegratedCodec;
			state.Player = new DShowPlayer(schd.isStrictMode, false, state.Scheduler);
			pendingState = state;
			ThreadPool.QueueUserWorkItem(new WaitCallback(createResource), state);
			InstanceResourceState = ResourceState.Creating;
		}

		// on a pool thread: opens the player and makes what its frames are drawn from
		private void createResource(object o)
		{
			PendingDecodeState state = (PendingDecodeState)o;
			try
			{
				DShowPlayer player = state.Player;
				player.setSource(state.MediaInfo, hasVisual, state.HasAudio);
				player.createInstanceResource(state.Timestamp, state.IntegratedCodecOverride);
				if (player.hasVideo())
				{
					int w = player.Width, h = player.Height;
					int texture_count = 1;
					if (player.isDXVAMode)
					{
						state.DxvaTarget = new TargetTexture(w, h, w, h);
					}
					else if (player.mediaFormat == ColorFmt.NV12)
					{
						state.Nv12Textures = new PlanerYUVTextureSetNV(w, h);
						player.setOutputTexture(state.Nv12Textures);
						texture_count = 2;
					}
					else if (player.mediaFormat == ColorFmt.YV12 || player.mediaFormat == ColorFmt.I420)
					{
						state.Yv12Textures = new PlanerYUVTextureSetYV(w, h);
						player.setOutputTexture(state.Yv12Textures);
						texture_count = 3;
						if (isInterlacedOutput)
						{
							createFieldTextures(state, h);
							texture_count = 1;
						}
					}
					else
					{
						bool yuy2 = player.mediaFormat == ColorFmt.YUY2;
						ColorFmt format = yuy2 && DrawingCaps.canUseYUY2Texture() ? ColorFmt.YUY2 : (yuy2 ? ColorFmt.A8R8G8B8 : (player.mediaFormat == ColorFmt.R8G8B8 ? ColorFmt.R8G8B8 : ColorFmt.A8R8G8B8));
						state.DynamicFrame = new DynamicTexture(yuy2 && format != ColorFmt.YUY2 ? w / 2 : w, h, format);
						player.setOutputTexture(state.DynamicFrame);
						texture_count = yuy2 && format != ColorFmt.YUY2 ? 2 : 1;
					}
					state.QuadVertex = Drawing.CreateRectVertex(texture_count, w, h);
				}
			}
			catch (Exception e)
			{
				state.Error = e;
			}
			state.IsReady = true;
			if (state.Cancelled)
			{
				disposeState(state);
			}
		}

		// the interlace shader's row textures: which rows take their chroma from the neighbouring
		// chroma row (rows 1 and 2 of every 4), and in which direction (down for 1, up for 2)
		private static unsafe void createFieldTextures(PendingDecodeState state, int height)
		{
			byte* switcher = stackalloc byte[height];
			byte* sign = stackalloc byte[height];
			for (int y = 0; y < height; y++)
			{
				switcher[y] = (byte)(y % 4 == 1 || y % 4 == 2 ? 255 : 0);
				sign[y] = (byte)(y % 4 == 1 ? 255 : 0);
			}
			state.FieldTopTexture = new StaticTexture(1, height, ColorFmt.L8, switcher, height);
			state.FieldBottomTexture = new StaticTexture(1, height, ColorFmt.L8, sign, height);
		}

		private static void disposeState(PendingDecodeState state)
		{
			ResourceDisposeBag bag = new ResourceDisposeBag();
			bag.Player = state.Player;
			bag.QuadVertex = state.QuadVertex;
			bag.DynamicFrame = state.DynamicFrame;
			bag.DxvaTarget = state.DxvaTarget;
			bag.Yv12Textures = state.Yv12Textures;
			bag.Nv12Textures = state.Nv12Textures;
			bag.FieldTopTexture = state.FieldTopTexture;
			bag.FieldBottomTexture = state.FieldBottomTexture;
			DisposeResourceBag(bag);
		}

		public override bool isResourceReady(DrawSchedule schd)
		{
			PendingDecodeState state = pendingState;
			if (InstanceResourceState == ResourceState.Creating && state != null)
			{
				if (!state.IsReady)
				{
					if (isPlayTime(schd) || schd.isStartTrigger)
					{
						return false;
					}
					return base.isResourceReady(schd);
				}
				pendingState = null;
				pluginClass = state.Player;
				vertex = state.QuadVertex;
				zimage = state.DynamicFrame;
				renderImage = state.DxvaTarget;
				sYV12Image2 = state.Yv12Textures;
				sNV12Image2 = state.Nv12Textures;
				iImageYField = state.FieldTopTexture;
				iImageUVField = state.FieldBottomTexture;
				InstanceResourceState = ResourceState.Created;
				if (state.Error != null)
				{
					OnClearInstanceResource();
					throw new CouldNotPlayException("DirectShow decoder failed: " + state.Error.Message);
				}
			}
			return base.isResourceReady(schd);
		}
	}
}
