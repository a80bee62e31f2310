/*
 * The QuickTime decoder's player and the rest of its parts: QTPlayer (a movie opened into a
 * QTGrabVideoRenderer, fetched at render times, its frame copied into a texture, its sound handed
 * out as audio packets), the video renderer's opening, play start and thread, the audio
 * renderer's sound extraction, the MPEG frame count, the decoder's plug-in resource, media info,
 * copy and resource creation.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using melvimex;

namespace BlindEffects
{
	/// <summary>The QuickTime decoder's plug-in resource.</summary>
	public sealed class QTDecoderResource : PluginResource
	{
	}

	public partial class QTUtility
	{
		private const short nextTimeStep = 16;
		private const short nextTimeEdgeOK = 0x4000;

		/// <summary>
		/// The number of frames of an MPEG movie: its first frame, then each next step of the
		/// movie's time.
		/// </summary>
		unsafe public static int GetMPEGFrameCount(MovieRecord** theMovie)
		{
			int count = 0;
			int time = Module1.GetMovieNextInterestingTime(theMovie, nextTimeStep | nextTimeEdgeOK, 0);
			while (time >= 0) {
				count++;
				time = Module1.GetMovieNextInterestingTime(theMovie, nextTimeStep, time);
			}
			return count;
		}
	}

	public partial class QTGrabAudioRenderer
	{
		/// <summary>
		/// Begins extracting the movie's sound at *inMovieStartTime (movie units): the audio
		/// description, the parameter block and the sample buffer are made (once), the sync offset
		/// is the start in seconds, and then the pump thread streams it (streamPlay) or one piece
		/// is extracted at once (framePlay). A movie without sound leaves the renderer stopped.
		/// </summary>
		unsafe void BufferFillingCore_Streaming(MovieType** inMovie, Pointer* inMovieStartTime)
		{
			terminateRenderThread();
			endExtraction();
			m_pMovie = inMovie;
			if (m_pMovieStartTime == null)
			{
				m_pMovieStartTime = (Pointer*)Module1.DShowPlayer_malloc(sizeof(Pointer));
			}
			*m_pMovieStartTime = *inMovieStartTime;
			long start = *(long*)inMovieStartTime;
			int channels, rate;
			void* session = Module1.MovieAudioExtractionBegin(inMovie, start, &channels, &rate);
			if (session == null)
			{
				return;
			}
			if (pAudioInfo == null)
			{
				pAudioInfo = (QTAudioInfo*)Module1.DShowPlayer_malloc(sizeof(QTAudioInfo));
			}
			*(ushort*)pAudioInfo = 1;
			*((ushort*)pAudioInfo + 1) = (ushort)channels;
			*((int*)pAudioInfo + 1) = rate;
			*((int*)pAudioInfo + 2) = rate * channels * 2;
			*((ushort*)pAudioInfo + 6) = (ushort)(channels * 2);
			*((ushort*)pAudioInfo + 7) = 16;
			if (pExtInfo == null)
			{
				pExtInfo = (QTAVParamBlock*)Module1.DShowPlayer_malloc(sizeof(QTAVParamBlock));
			}
			*((double*)pExtInfo + 9) = 0;
			*(IntPtr*)((byte*)pExtInfo + 80) = (IntPtr)session;
			*((byte*)pExtInfo + 112) = 1;
			QuickTimeSyncro_back_up = timeScale == 0 ? 0 : start / (double)timeScale;
			if (m_buffer == null)
			{
				m_bufferSize = rate * channels * 4 * 2;
				m_buffer = (int*)Module1.DShowPlayer_malloc(m_bufferSize);
			}
			m_filledCount = 0;
			m_FirstSampleRecieved = false;
			if (bStartUpThread)
			{
				createQTAudioBufferThread();
			}
			else
			{
				PreviewOnMainThreadCallBack(pExtInfo);
			}
		}

		/// <summary>
		/// Extracts one piece of sound (up to max_buffer_size bytes, as much as the buffer has room
		/// for) into the buffer and counts its frames in the parameter block; at the end of the
		/// sound the block's running flag is cleared, which ends the pump thread.
		/// </summary>
		unsafe void PreviewOnMainThreadCallBack(QTAVParamBlock* p)
		{
			if (p == null || *((byte*)p + 112) == 0)
			{
				return;
			}
			int frame_bytes = *((ushort*)pAudioInfo + 1) * 2;
			int frames_max = Math.Min((int)max_buffer_size, ((m_bufferSize >> 2) - m_filledCount) * 2) / frame_bytes;
			if (frames_max <= 0)
			{
				return;
			}
			byte* piece = stackalloc byte[(int)max_buffer_size];
			int frames;
			bool end;
			Module1.MovieAudioExtractionFillBuffer((void*)*(IntPtr*)((byte*)p + 80), piece, frames_max, &frames, &end);
			if (frames > 0)
			{
				ToBufferAUDIO(piece, frames * frame_bytes);
				*((double*)p + 9) += frames;
				m_FirstSampleRecieved = true;
			}
			if (end)
			{
				*((byte*)p + 112) = 0;
			}
		}

		/// <summary>Ends the extraction session the parameter block holds, if any.</summary>
		internal unsafe void endExtraction()
		{
			if (pExtInfo != null && *(IntPtr*)((byte*)pExtInfo + 80) != IntPtr.Zero)
			{
				Module1.MovieAudioExtractionEnd((void*)*(IntPtr*)((byte*)pExtInfo + 80));
				*(IntPtr*)((byte*)pExtInfo + 80) = IntPtr.Zero;
				*((byte*)pExtInfo + 112) = 0;
			}
		}

		/// <summary>Whether the sound has been extracted to its end.</summary>
		internal unsafe bool isExtractionEnded
		{
			get { return pExtInfo == null || *((byte*)pExtInfo + 112) == 0; }
		}
	}

	public partial class QTGrabVideoRenderer
	{
		/// <summary>
		/// Opens the movie file: its time scale and duration, and for a movie with video its size,
		/// a 32-bit offscreen GWorld over an aligned pixel buffer, a clip region and the frame rate
		/// (MPEG movies by their frame count); the audio renderer when sound is wanted and there.
		/// </summary>
		public unsafe void open(string path)
		{
			short ref_num, res_id;
			QTUtility.checkQuickTimeAPIError("OpenMovieFile", Module1.OpenMovieFile(path, &ref_num), path);
			RefNum = ref_num;
			MovieType** movie;
			QTUtility.checkQuickTimeAPIError("NewMovieFromFile", Module1.NewMovieFromFile(&movie, ref_num, &res_id), path);
			pQTMovie = movie;
			ResourceId = res_id;
			timeScale = Module1.GetMovieTimeScale(movie);
			Duration = Module1.GetMovieDuration(movie);
			m_bHasVideo = QTUtility.MovieHasVisualTrack(movie);
			if (m_bHasVideo)
			{
				int w, h;
				Module1.GetMovieBox(movie, &w, &h);
				m_width = w;
				m_height = h;
				m_depth = 32;
				m_pitch = w * 4;
				pPixelBuffer = (sbyte*)Module1.DShowPlayer_malloc(m_pitch * h + 15);
				pPixelBufferAligned = (sbyte*)(((long)pPixelBuffer + 15) & ~15L);
				OffscreenGWorld* gworld;
				Module1.NewGWorldFromPtr(&gworld, w, h, pPixelBufferAligned, m_pitch);
				pOffscreenGWorld = gworld;
				Module1.SetMovieGWorld(movie, gworld);
				ClipRegion = Module1.NewRgn();
				MediaRecord** media;
				ComponentInstanceRecord* handler;
				QTUtility.MovieGetVideoMediaAndMediaHandler(movie, &media, &handler);
				byte is_mpeg = 0;
				if (handler != null)
				{
					QTUtility.checkQuickTimeAPIError("MediaHasCharacteristic", QTUtility.IsMPEGMediaHandler(handler, &is_mpeg), path);
				}
				double fps;
				if (is_mpeg != 0)
				{
					QTUtility.checkQuickTimeAPIError("MPEGMovieGetFrameRate", QTUtility.MPEGMovieGetFrameRate(movie, &fps), path);
				}
				else
				{
					QTUtility.checkQuickTimeAPIError("MediaGetStaticFrameRate", QTUtility.MediaGetStaticFrameRate(media, &fps), path);
				}
				m_iFPS = fps;
				m_FrameTime = fps > 0 ? (long)(1000.0 / fps) : 0;
			}
			if (!bDisableAudio && QTUtility.MovieHasSoundTrack(movie))
			{
				pQTGrabAudioRenderer = new QTGrabAudioRenderer();
				pQTGrabAudioRenderer.timeScale = timeScale;
			}
		}

		/// <summary>
		/// Plays from scheduledTime_Graph (ns): streamed, the video thread draws each scheduled
		/// time and the sound streams from that time; otherwise one frame is drawn and one piece
		/// of sound extracted at once.
		/// </summary>
		private unsafe int playTime(long scheduledTime_Graph, bool stream)
		{
			closeQTVideoBufferThread();
			bStreamPlay = stream;
			setScheduledTime(scheduledTime_Graph);
			Pointer start;
			*(long*)&start = (long)(scheduledTime_Graph / 1e9 * timeScale);
			*(int*)((byte*)&start + 8) = timeScale;
			if (stream)
			{
				if (m_bHasVideo)
				{
					createQTVideoBufferThread();
				}
				BufferFillingCore_Streaming(pQTMovie, &start, renderMode);
			}
			else
			{
				if (m_bHasVideo)
				{
					Rect rect = new Rect { bottom = (short)m_height, right = (short)m_width };
					@lock();
					try
					{
						videoRenderingThreadFuncCore(&rect, scheduledTime_Graph);
					}
					finally
					{
						unlock();
					}
				}
				BufferFillingCore_Streaming(pQTMovie, &start);
			}
			return 0;
		}

		/// <summary>
		/// Video thread body; s is the renderer. Each time the scheduled time changes, the frame
		/// at that time is drawn under the renderer's lock; the thread ends once stopped.
		/// </summary>
		private static unsafe void threadFuncVideo(object s)
		{
			QTGrabVideoRenderer renderer = (QTGrabVideoRenderer)s;
			Rect rect = new Rect { bottom = (short)renderer.m_height, right = (short)renderer.m_width };
			long rendered = long.MinValue;
			while (renderer.getStatusOfRenderring() == 0)
			{
				long time = renderer.getScheduledTime();
				if (time != rendered)
				{
					renderer.@lock();
					try
					{
						renderer.videoRenderingThreadFuncCore(&rect, time);
					}
					finally
					{
						renderer.unlock();
					}
					rendered = time;
				}
				else
				{
					Thread.Sleep(1);
				}
			}
		}

		/// <summary>The movie time of the last frame drawn, in ns.</summary>
		internal long renderedTime
		{
			get { return timeScale == 0 ? 0 : (long)(CurrentTime * 1e9 / timeScale); }
		}

		internal int movieTime(long time)
		{
			return (int)Math.Round(timeScale * (time / 1e9));
		}
	}

	/// <summary>
	/// A QuickTime movie played for the decoder: fetch tells it the render time (a seek or a jump
	/// restarts it there), getImage copies the frame drawn for it into a texture, and the sound
	/// comes out as audio packets, with the times of what was handed out.
	/// </summary>
	public sealed class QTPlayer : IDisposable
	{
		QTGrabVideoRenderer renderer;
		long scheduledTime = -1;
		long videoRenderedTime;
		long audioRenderedTime;
		long audioDuration;
		int samplesPerSec;
		int numChannels;
		bool paused;
		bool streaming;

		static QTPlayer()
		{
			QTUtility.beginQT();
		}

		/// <summary>
		/// Opens the movie of the media info; its sound only when it has audio and audio is not
		/// skipped.
		/// </summary>
		public unsafe QTPlayer(ValueType media_info, bool has_audio, bool skip_audio)
		{
			renderer = new QTGrabVideoRenderer(!has_audio || skip_audio);
			try
			{
				renderer.open(((MediaInfo)media_info).FilePath);
				if (renderer.pQTGrabAudioRenderer != null)
				{
					audioDuration = (long)(QTUtility.GetMovieExtractionDuration(renderer.pQTMovie) * 1e9);
				}
			}
			catch
			{
				renderer.Dispose();
				throw;
			}
		}

		/// <summary>The media info of a movie file.</summary>
		public static unsafe ValueType getMediaInfo(string path)
		{
			using (QTGrabVideoRenderer r = new QTGrabVideoRenderer(true))
			{
				r.open(path);
				MediaInfo info = new MediaInfo();
				info.FilePath = path;
				info.Creator = "QuickTime";
				info.Duration = r.timeScale == 0 ? 0 : (long)(r.Duration * 1e9 / r.timeScale);
				info.HasVisual = r.hasVideo();
				info.HasAudio = QTUtility.MovieHasSoundTrack(r.pQTMovie);
				info.videoStreamType = info.HasVisual ? VideoStreamType.Other : VideoStreamType.None;
				info.audioStreamType = info.HasAudio ? AudioStreamType.Other : AudioStreamType.None;
				if (info.HasVisual)
				{
					info.Width = info.OriginalWidth = r.getWidth();
					info.Height = info.OriginalHeight = r.getHeight();
					int gcd = MediaInfo.GetGCD(info.Width, info.Height);
					info.AspectRatioX = gcd == 0 ? 0 : info.Width / gcd;
					info.AspectRatioY = gcd == 0 ? 0 : info.Height / gcd;
					info.OneFrameTime = (long)(1e9 / r.getStaticFrameRate());
				}
				return info;
			}
		}

		/// <summary>
		/// Schedules render_time (ns). While paused each fetch draws its one frame; otherwise the
		/// first fetch, a seek or a jump the movie should not play through starts it streaming
		/// from there.
		/// </summary>
		public void fetch(bool is_seeked, bool on_playing, bool is_strict_mode, TimeRemapState time_remap_state, long render_time)
		{
			bool restart = !streaming || is_seeked || TimeRemapHelper.shouldSeek(render_time, scheduledTime);
			scheduledTime = render_time;
			if (paused)
			{
				audioRenderedTime = render_time;
				renderer.framePlay(render_time);
				streaming = false;
			}
			else if (restart)
			{
				audioRenderedTime = render_time;
				renderer.streamPlay(render_time, QT_AVRENDERMODE.NORMAL);
				streaming = true;
			}
			else
			{
				renderer.setScheduledTime(render_time);
			}
		}

		/// <summary>Copies the frame drawn for the scheduled time into texture.</summary>
		public unsafe void getImage(DynamicTexture texture)
		{
			if (!renderer.hasVideo())
			{
				return;
			}
			renderer.@lock();
			try
			{
				texture.Transfer(renderer.getSampleBuffer(), renderer.getPitch(), renderer.getHeight());
				videoRenderedTime = renderer.renderedTime;
			}
			finally
			{
				renderer.unlock();
			}
		}

		public void Pause(bool pause)
		{
			paused = pause;
		}

		/// <summary>
		/// Whether the frame for the scheduled time is drawn and the sound extracted up to that
		/// time (or to its end).
		/// </summary>
		public bool canGetGrabData
		{
			get
			{
				if (scheduledTime < 0)
				{
					return false;
				}
				bool video = !renderer.hasVideo() || (renderer.isFirstFrameRendered() && renderer.CurrentTime == renderer.movieTime(scheduledTime));
				QTGrabAudioRenderer audio = renderer.pQTGrabAudioRenderer;
				bool sound = audio == null || audio.isExtractionEnded || audio.getCurrentTime() * 1e9 >= scheduledTime;
				return video && sound;
			}
		}

		public bool isUpdate
		{
			get { return renderer.isUpdate(); }
		}

		public bool hasAudio()
		{
			return renderer.pQTGrabAudioRenderer != null;
		}

		public int getAudioBufferedCount()
		{
			return hasAudio() ? renderer.pQTGrabAudioRenderer.getBufferedCount() : 0;
		}

		/// <summary>
		/// All the sound extracted so far, stamped with the audio time handed out; null when none.
		/// </summary>
		public unsafe AudioPacket getAudioPacket()
		{
			QTGrabAudioRenderer audio = renderer.pQTGrabAudioRenderer;
			int freq, channels, bits;
			audio.@lock();
			try
			{
				if (audio.getBufferedCount() == 0)
				{
					return null;
				}
				audio.getAudioSetting(&freq, &channels, &bits);
				samplesPerSec = freq;
				numChannels = channels;
				int count = audio.getBufferedCount() / channels * channels;
				AudioPacket packet = new AudioPacket(freq, channels);
				packet.sampleCount = count / channels;
				packet.samples = (int*)Marshal.AllocHGlobal(Math.Max(count, 1) * 4);
				audio.getAudioSample(packet.samples, count * 4);
				packet.timeStamp = audioRenderedTime;
				audioRenderedTime += (long)packet.sampleCount * 1000000000L / freq;
				return packet;
			}
			finally
			{
				audio.unlock();
			}
		}

		public long VideoRenderedTime
		{
			get { return videoRenderedTime; }
		}

		public long AudioRenderedTime
		{
			get { return audioRenderedTime; }
		}

		public long AudioDuration
		{
			get { return audioDuration; }
		}

		/// <summary>over_time (ns) of silence in the sound's format; the audio time moves on by it.</summary>
		public unsafe AudioPacket outputSilentPacket(long over_time)
		{
			AudioPacket packet = new AudioPacket(samplesPerSec, numChannels);
			packet.sampleCount = (int)(over_time * samplesPerSec / 1000000000L);
			int count = packet.sampleCount * numChannels;
			packet.samples = (int*)Marshal.AllocHGlobal(Math.Max(count, 1) * 4);
			for (int i = 0; i < count; i++)
			{
				packet.samples[i] = 0;
			}
			packet.isSilent = true;
			audioRenderedTime += over_time;
			return packet;
		}

		public void Dispose()
		{
			if (renderer != null)
			{
				if (renderer.pQTGrabAudioRenderer != null)
				{
					renderer.pQTGrabAudioRenderer.terminateRenderThread();
					renderer.pQTGrabAudioRenderer.endExtraction();
				}
				renderer.Dispose();
				renderer = null;
			}
		}
	}

	public sealed partial class QTDecoder
	{
		public sealed override void initMediaInfo(bool force_init)
		{
			if (mediaInfo == null || force_init)
			{
				ValueType info;
				try
				{
					info = QTPlayer.getMediaInfo(fileUri);
				}
				catch (CriticalError e)
				{
					throw new NotSupportedFileException("QuickTime cannot read " + fileUri + ": " + e.Message);
				}
				setMediaInfo(info);
			}
		}

		public sealed override void setMediaInfo(ValueType info)
		{
			mediaInfo = info;
			applyMediaInfo((MediaInfo)info);
		}

		public sealed override object deepCopy()
		{
			return deepCopyTo(new QTDecoder());
		}

		/// <summary>
		/// The queued request's work, on a pool thread: opens the player with a texture and vertex
		/// of the movie's size and takes them over as READY; a request stopped meanwhile, or one
		/// that failed, hands them back (a failed one is reported by isResourceReady).
		/// </summary>
		private void onThreadFinished(object o)
		{
			DecodeRequest request = (DecodeRequest)o;
			try
			{
				request.Player = new QTPlayer(request.MediaInfo, request.HasAudio, request.SkipAudio);
				MediaInfo info = (MediaInfo)request.MediaInfo;
				if (info.HasVisual)
				{
					request.Texture = new DynamicTexture(info.Width, info.Height, ColorFmt.A8R8G8B8);
					request.Vertex = Drawing.CreateRectVertex(1, info.Width, info.Height);
				}
			}
			catch (Exception e)
			{
				request.Error = e;
				request.HasError = true;
			}
			lock (request)
			{
				if (!request.StopRequested && !request.HasError && request == mWorker)
				{
					player = request.Player;
					instVertex = request.Vertex;
					instTex = request.Texture;
					InstanceResourceState = ResourceState.READY;
					return;
				}
			}
			if (request.HasError)
			{
				Debug.Print("QTDecoder create resource error : " + request.Error.Message);
			}
			if (request.Player != null) { request.Player.Dispose(); }
			if (request.Vertex != null) { request.Vertex.Dispose(); }
			if (request.Texture != null) { request.Texture.Dispose(); }
		}

		/// <summary>A request that failed clears the instance and throws CouldNotPlayException.</summary>
		public sealed override bool isResourceReady(DrawSchedule schd)
		{
			DecodeRequest request = mWorker;
			if (InstanceResourceState == ResourceState.PREPARING && request != null && request.HasError)
			{
				OnClearInstanceResource();
				throw new CouldNotPlayException("QuickTime decoder failed: " + request.Error.Message);
			}
			return base.isResourceReady(schd);
		}
	}
}
