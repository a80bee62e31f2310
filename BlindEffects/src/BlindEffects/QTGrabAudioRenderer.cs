/* 
 * QuickTime Playback using Direct Show Library.
 * This file consists of two classes, QTGrabAudioRenderer and QTGrabVideoRenderer.
 * Please see each class definition to understand role of each class.
*/
using System;
using System.Runtime.InteropServices;
using System.Threading;
using melvimex;



namespace BlindEffects
{
	/// <summary>
	/// An audio sample renderer and its data buffer used by QTGrabVideoRenderer.
	/// This class exists assuming that it is used in QTGrabVideoRenderer.
	/// Don't use this from other class unless you know how things work in this assembly.
	/// </summary>
	public partial class QTGrabAudioRenderer : IDisposable
	{
		/// <summary>
		/// Native audio description read by fixed offsets: getAudioSetting shows that int index 1
		/// is the sample rate, ushort index 1 is the channel count and ushort index 7 is the bit
		/// depth.
		/// </summary>
		unsafe QTAudioInfo* pAudioInfo;
		/// <summary>
		/// Capacity of m_buffer in bytes; shifting it right by 2 gives the number of int slots that
		/// the fill and drain code measure against.
		/// </summary>
		int m_bufferSize;
		/// <summary>
		/// Number of int-sized elements now held in m_buffer. ToBufferAUDIO adds to it and
		/// getAudioSample subtracts from it, both under the monitor on this.
		/// </summary>
		int m_filledCount;
		unsafe int* m_buffer;
		bool m_FirstSampleRecieved;
		/// <summary>
		/// Graph time in nanoseconds: the audio thread compares it with the rendered time in
		/// seconds multiplied by 1e9. setScheduledTime sets it.
		/// </summary>
		long m_scheduledTime_Graph;
		Thread test_thread;
		unsafe MovieType** m_pMovie;
		/// <summary>
		/// Zero while the audio thread may run and one to make it stop. It is written under the
		/// monitor on this and read by getStatusOfRenderring.
		/// </summary>
		Byte m_thread_break_flag;
		unsafe Pointer* m_pMovieStartTime;
		uint max_buffer_size;
		/// <summary>
		/// Offset in seconds added to the rendered time, both in the thread's fill test and in
		/// getCurrentTime.
		/// </summary>
		double QuickTimeSyncro_back_up;
		public bool bStartUpThread;
		public unsafe QTAVParamBlock* pExtInfo;
		public int timeScale;
		public QT_AVRENDERMODE renderMode;

		/// <summary>
		/// Appends ks bytes of decoded audio at s to m_buffer, at m_filledCount, under the monitor.
		/// A null s is ignored.
		/// </summary>
		unsafe void ToBufferAUDIO(byte* s, int ks)
		{			
			if(null != s)
			{
				try
				{
					@lock();

					// Chooses the copy by the bit depth, which is the same ushort that
					// getAudioSetting reports. Any depth other than 8, 16 or 32 only asserts in
					// debug builds and copies nothing.
					switch(*((ushort*)pAudioInfo + 7))
					{
						case 8:
						{
							int z_pos, len;
							len = ks;
							// Clamps the element count so that the copy stops at the end of the
							// buffer. For example, with 4096 bytes the buffer holds 1024 slots;
							// with 1000 filled and ks 100, len becomes 24 and m_filledCount ends
							// at 1024.
							z_pos = m_filledCount;
							if( (z_pos + ks) >= (int)((uint)m_bufferSize >> 2) )
							{
								len = (int)((uint)m_bufferSize >> 2) - z_pos;
							}
							Module1.DShowPlayer_memcpy_sse(m_buffer + z_pos, (void*)s, len, false);
							m_filledCount += len;
						}
						break;
						case 16:
						{
							// 16-bit audio counts two bytes per element, so ks 200 gives ds 100
							// before the same end-of-buffer clamp.
							int ds = ks/2;
							int zPos = m_filledCount;
							if( (zPos+ds) >= (int)((uint)m_bufferSize >> 2) )
							{
								ds = (int)((uint)m_bufferSize >> 2) - zPos;
							}

							Module1.DShowPlayer_memcpy_ushort_sse(m_buffer + zPos, (void*)s, ds, false);
							m_filledCount += ds;
						}
						break;						
						case 32:
						{
							// 32-bit audio counts four bytes per element, so ks 400 gives ls 100,
							// clamped as in the other cases.
							int ls = ks/4;
							int zPos = m_filledCount;
							if( (zPos+ls) >= (int)((uint)m_bufferSize >> 2) )
							{
								ls = (int)((uint)m_bufferSize >> 2) - zPos;
							}
							Module1.DShowPlayer_memcpy_uint_sse(m_buffer + zPos, (void*)s, ls, false);
							m_filledCount += ls;
						}
						break;

						default:
							Debug.Assert(false);
							break;
					}
				}
				finally
				{
					// Unlocking in finally keeps the monitor balanced even if a copy throws.
					unlock();
				}
			}
		}

		/// <summary>
		/// Audio pump thread body; s is the owning QTGrabAudioRenderer. It holds the renderer's
		/// monitor for the whole loop and releases it only around each 1 ms sleep. That gap is what
		/// lets ToBufferAUDIO, getAudioSample and Release take the same lock while the thread runs.
		/// </summary>
		unsafe static void ex_ThreadAudio(Object s)
		{
		    QTGrabAudioRenderer QTAUDIO11 = (QTGrabAudioRenderer)s;
			long startTime = NanoClock.Now;
		    Monitor.Enter(QTAUDIO11);
			// If the stop flag is already set at entry, the loop is skipped and only the final
			// callback below runs.
			if(QTAUDIO11.getStatusOfRenderring() != 1)
			{
				do
				{
			        long unit_cnt_start_locTime = NanoClock.Now;
					bool fill;
					if( QTAUDIO11.renderMode == QT_AVRENDERMODE.VIDEOSYNC )
					{
						// Rendered seconds are the double at index 9 of pExtInfo divided by the
						// sample rate. In VIDEOSYNC mode, audio is passed on while the movie time
						// plus one second has reached that value. For example, 88200 / 44100 gives
						// 2.0 s, so the test is true once the video time is 1.0 s or more.
						double rt = *((double*)QTAUDIO11.pExtInfo + 9)/(uint)*((int*)QTAUDIO11.pAudioInfo + 1) + QTAUDIO11.QuickTimeSyncro_back_up;
						fill = (QTAUDIO11.getVideoCurrentTime() + 1.0) >= rt;
					}
					else
					{
						// Other modes compare the graph time in nanoseconds instead. For example,
						// a rendered time of 2.0 s gives rt 2.0, so the test is true once
						// m_scheduledTime_Graph is at least 2,000,000,000.
						double rt = *((double*)QTAUDIO11.pExtInfo + 9) / (uint)*((int*)QTAUDIO11.pAudioInfo + 1) + QTAUDIO11.QuickTimeSyncro_back_up;
						fill = QTAUDIO11.m_scheduledTime_Graph >= rt * 1e9;
					}

					if( fill )
					{
						QTAUDIO11.PreviewOnMainThreadCallBack(QTAUDIO11.pExtInfo);
					}

					// A zero byte at offset 112 of pExtInfo ends the thread at once, releasing the
					// monitor first and skipping the final callback.
					if( 0 == *((byte*)QTAUDIO11.pExtInfo + 112) )
			        {
						Monitor.Exit(QTAUDIO11);
						return;
			        }

					// The monitor is released before sleeping so that other callers are not
					// blocked for the whole playback.
					Monitor.Exit(QTAUDIO11);
			        Thread.Sleep(1);
					Monitor.Enter(QTAUDIO11);
				}
				while( QTAUDIO11.getStatusOfRenderring() != 1 );
			}
			
		    // Once the stop flag is seen, the callback runs one more time under the lock before
		    // the thread ends.
		    QTAUDIO11.PreviewOnMainThreadCallBack(QTAUDIO11.pExtInfo);
		    Monitor.Exit(QTAUDIO11);
		}

		unsafe void createQTAudioBufferThread()
		{
			// The flag is cleared before Start so that the new thread's first status check sees it
			// running.
			m_thread_break_flag = 0;
			test_thread = new Thread(new ParameterizedThreadStart(QTGrabAudioRenderer.ex_ThreadAudio));
			test_thread.IsBackground = true;
			test_thread.Priority = ThreadPriority.BelowNormal;
				
			test_thread.Start(this);                 
		}

		/// <summary>
		/// Stops the audio thread, then frees the three native blocks and zeroes their pointers, so
		/// a second call finds nulls and frees nothing. m_buffer is not freed here;
		/// releaseAudioRenderBuffer and Dispose free it after calling this.
		/// </summary>
		unsafe int Release()
		{
			Monitor.Enter(this);
			m_thread_break_flag = 1;
			// The flag is set under the lock, but Join runs after the lock is released; joining
			// while holding it would deadlock, because the thread must re-enter the monitor to see
			// the flag.
			Monitor.Exit(this);
			if(null != test_thread)
			{
				test_thread.Join();
				test_thread = null;
			}
			
			QTAVParamBlock* pLocal__;
			pLocal__ = pExtInfo;
			
			if(null != pLocal__)
			{
				Module1.DShowPlayer_free((void*)pLocal__);
				pExtInfo = (QTAVParamBlock*)0;
			}
			
			QTAudioInfo* pLocal_;
			pLocal_ = pAudioInfo;
			if(null != pLocal_)
			{
				Module1.DShowPlayer_free((void*)pLocal_);
				pAudioInfo = (QTAudioInfo*)0;
			}
			Pointer* pLocal2;
			pLocal2 = m_pMovieStartTime;
			if(null != pLocal2)
			{
				Module1.DShowPlayer_free((void*)pLocal2);
				m_pMovieStartTime = (Pointer*)0;
			}
			
			return 0;
		}
				
		/// <summary>
		/// Starts with no sample buffer, a zero time scale and NORMAL mode. timeScale must be set
		/// before getVideoCurrentTime is used, or that method throws.
		/// </summary>
		public unsafe QTGrabAudioRenderer()
		{
			m_buffer=(int*)0;
			m_FirstSampleRecieved = false;
			max_buffer_size = 4096;
			pExtInfo=(QTAVParamBlock*)0;
			timeScale = 0;
			renderMode = QT_AVRENDERMODE.NORMAL;
		}
		
		unsafe void releaseAudioRenderBuffer()
		{
			Release();
			int* local__;
			local__ = m_buffer;
			if(null != local__)
			{
				Module1.DShowPlayer_delete((void*)local__);
				m_buffer = (int*)0;
			}
		}

        /// <summary>
        /// Called from Dispose(false), so even that path does the full release and suppresses
        /// finalization.
        /// </summary>
        void LocalDispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

		/// <summary>
		/// Gets the sampling frequency, the channel count and the bit depth of the audio.
		/// </summary>
		public unsafe void getAudioSetting(int* freq, int* channels, int* bit)
		{
			*freq = *((int*)pAudioInfo + 1);
			*channels = *((ushort*)pAudioInfo + 1);
			*bit = *((ushort*)pAudioInfo + 7);
		}

		public void @lock()
		{
			Monitor.Enter(this);
		}

		public void unlock()
		{
			Monitor.Exit(this);
		}

		/// <summary>
		/// Gets sample audio data.
		/// </summary>
		/// <param name="out">A result buffer, and a destination of copied data.</param>
		/// <param name="size">The size of copied data by bytes.</param>
		/// <returns>False when no sample is buffered.</returns>
		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool getAudioSample(int* @out, int size)
		{
			// An empty buffer returns false without taking the lock.
			if(m_filledCount == 0)
			{
				return false;
			}
			
		    try
		    {
				@lock();
		        // Copies up to size bytes of buffered data from the start of m_buffer, zeroes any
		        // rest of out, then takes size/4 elements off m_filledCount.
		        int avail = m_filledCount << 2;
		        int copy = size < avail ? size : avail;
		        Module1.DShowPlayer_memcpy_s( (void*)@out, (uint)size, (void*)m_buffer, (uint)copy);
		        for(int i = copy; i < size; i++) ((byte*)@out)[i] = 0;
				// Draining more than is held only asserts in debug builds; the count is then
				// clamped to zero. For example, filled 1000 with size 4096 gives -24, which
				// becomes 0.
				if(0 <= (m_filledCount -= (int)((uint)size >> 2)))
					;
				else
					Debug.Assert(false);
								
				if(m_filledCount < 0) m_filledCount =0;
				if(m_filledCount > 0)
					Buffer.MemoryCopy((void*)(m_buffer + ((uint)size >> 2)), (void*)m_buffer, (long)m_bufferSize, (long)m_filledCount << 2);
			}
			finally
			{
				unlock();
			}


			return true;
		}
		
		/// <summary>
		/// Reads the element count under the monitor so that it does not race with the audio thread
		/// or with ToBufferAUDIO.
		/// </summary>
		public int getBufferedCount()
		{
			int result=0;
			
			try
			{
				@lock();
				result = m_filledCount;
			}
			finally
			{
				unlock();
			}
			return result;
		}
		
		[return: MarshalAs(UnmanagedType.U1)]
		public bool isFirstSampleReceived()
		{
			return (m_FirstSampleRecieved == true);
		}

		/// <summary>
		/// Starts sreaming thread.
		/// </summary>
		/// <param name="inMovie">A handle to QuickTime movie. A client has to willingly pass this param.</param>
		/// <param name="inMovieStartTime">Passes time by time scale of QuickTime movie. If renders a video clip from start, simply pass a zero value.</param>
		/// <param name="render_mode">
		/// Specify rendering mode. Followings are valid:
		/// NORMAL(Render it according to DirectX filter provided clock)
		/// VIDEOSYNC(Render it basing on proceeding video clip. Useful when using .Net 3.0 windows animation filter)
		/// DIRECTSHOW(Render with source filter driven clock)
		/// </param>
		public unsafe void streamPlay(MovieType** inMovie, Pointer* inMovieStartTime, QT_AVRENDERMODE render_mode)
		{
		
			// The mode is stored before filling starts, because the pump thread reads renderMode
			// on every pass.
			renderMode = render_mode;
			bStartUpThread = true;
			this.BufferFillingCore_Streaming(inMovie, inMovieStartTime);
		}
		/// <summary>
		/// Start rendering to render just enough for a frame. This function is for other purposes than the Streaming audio
		/// rendering process.
		/// DO NOT use this method while streaminng thread is running!
		/// This method is used to preload a buffer, especially the initial part of a clip that VideoMixingRenderer will not show up.
		/// Also useful for capture callback mode.
		/// </summary>
		/// <param name="inMovie">A handle to QuickTime movie. A client has to willingly pass this param.</param>
		/// <param name="inMovieStartTime">Passes time by time scale of QuickTime movie. If renders a video clip from start, simply pass a zero value.</param>
		public unsafe void framePlay(MovieType** inMovie, Pointer* inMovieStartTime)
		{
			// Marks this as a one-shot fill; streamPlay sets the same field to true.
			bStartUpThread = false;
			this.BufferFillingCore_Streaming(inMovie, inMovieStartTime);
		}

		/// <summary>
		/// Gets 0 when the streaming thread is working currently. 1 for not working.
		/// </summary>
		/// <returns>See above.</returns>
		public int getStatusOfRenderring()
		{
			// Reports 1 whenever the stop flag is non-zero, including after Release or
			// terminateRenderThread.
			int ret = 1;
			if( m_thread_break_flag == 0)
			{
				ret = 0;
			}
			return ret;
		}
		/// <summary>
		/// Polling rendering progress in seconds
		/// </summary>
		/// <returns></returns>
		public unsafe double getRenderedTime()
		{
			// Gives pExtInfo's double at index 9 divided by the sample rate, with no sync offset.
			// getCurrentTime adds the offset.
			return *((double*)pExtInfo + 9) / (uint)*((int*)pAudioInfo + 1);
		}

		/// <summary>
		/// Same stop-and-join sequence as the start of Release, but it frees no native memory, so
		/// the renderer can be started again.
		/// </summary>
		public void terminateRenderThread()
		{
			Monitor.Enter(this);
			m_thread_break_flag = 1;
			Monitor.Exit(this);
			if(null != test_thread)
			{
				test_thread.Join();
				test_thread = null;
			}
		}

		public unsafe double getCurrentTime()
		{
			return *((double*)pExtInfo + 9) / (uint)*((int*)pAudioInfo + 1) +  QuickTimeSyncro_back_up;
		}

		public unsafe double getVideoCurrentTime()
		{
			// A zero time scale throws instead of dividing; the audio thread's VIDEOSYNC test
			// relies on this value.
			if(timeScale == 0)
			{
				throw new CriticalError("QuickTime Audio rendering error.\ntimeScale = "+timeScale.ToString());
			}

			// Movie time in time-scale units is converted to seconds. For example, 1800 at a time
			// scale of 600 gives 3.0.
			return ((double)Module1.DShowPlayer_GetMovieTime_def_helper(m_pMovie, m_pMovieStartTime)) / (double)timeScale;
		}

		public void setScheduledTime(long scheduledTime_Graph)
		{
			m_scheduledTime_Graph = scheduledTime_Graph;
		}
		public long getScheduledTime()
		{
			return m_scheduledTime_Graph;
		}
		/// <summary>
		/// Both branches end in a full release: false calls LocalDispose, which calls back with
		/// true.
		/// </summary>
		protected virtual unsafe void Dispose(
			[MarshalAs(UnmanagedType.U1)] bool disposing)

		{
			if (disposing)
			{
				// Release stops the thread before the buffer is deleted, so the thread cannot run
				// against freed memory.
				Release();
				int* buffer;
				buffer = m_buffer;

				if (null != buffer)
				{
					Module1.DShowPlayer_delete((void*)buffer);
					m_buffer = (int*)0;
				}
			}
			else
			{
				LocalDispose();
			}
		}

		public void Dispose()
		{
    		Dispose(true); 
    		GC.SuppressFinalize(this); 
		}

	}

	/// <summary>
	/// A video sample renderer and its data buffer.
	///	This assembly is designedly made to run in Native C++ model. Don't use this assembly from 
	///	other languages / .Net language assemblies.	
	/// </summary>
	public partial class QTGrabVideoRenderer: IDisposable
	{
		/// <summary>
		/// Frame size in pixels and row pitch as reported by the getters; no code here assigns them
		/// except resetParameter, which zeroes them.
		/// </summary>
		int m_width;
		int m_height;
		int m_pitch;
		int m_depth;
		/// <summary>
		/// Last graph time passed to setScheduledTime, also forwarded to the audio renderer.
		/// </summary>
		long QuickTimeSyncro_time;
		long m_FrameTime;
		/// <summary>
		/// Set by videoRenderingThreadFuncCore after each drawn frame and cleared by
		/// getSampleBuffer, so it means a frame has arrived since the last fetch.
		/// </summary>
		bool m_bUpdate;
		bool m_bFirstFrameRendered;
		double m_iFPS;
		bool m_bHasVideo;
		unsafe void* m_pUserData;
		/// <summary>
		/// Zero while the video thread may run and one to stop it; the same protocol as the audio
		/// renderer's flag.
		/// </summary>
		byte m_thread_break_flag;
		bool bDisableAudio;
		Thread threadVideo;
		public unsafe MovieType** pQTMovie;
		public short RefNum;
		public short ResourceId;
		/// <summary>
		/// Movie position in time-scale units from the last render request; getCurrentTime divides
		/// it by timeScale.
		/// </summary>
		public int CurrentTime;
		public int timeScale;
		public long Duration;
		public unsafe OffscreenGWorld* pOffscreenGWorld;
		public unsafe sbyte* pPixelBuffer;
		public unsafe sbyte* pPixelBufferAligned;
		public unsafe Region** ClipRegion;
		public QTGrabAudioRenderer pQTGrabAudioRenderer;
		public QT_AVRENDERMODE renderMode;
		public bool bStreamPlay;

		/// <summary>
		/// Zeroes every handle, so that a later Release treats them as absent and disposes nothing.
		/// </summary>
		unsafe void resetParameter()
		{	
			m_width = 0;
			m_height = 0;
			m_pitch = 0;
			pQTMovie = (MovieType**)0;
			RefNum = 0;
			ResourceId = 0;
			CurrentTime = 0;
			timeScale = 0;
			Duration = 0;

			pOffscreenGWorld = (OffscreenGWorld*)0;
			pPixelBuffer = (sbyte*)0;
			pPixelBufferAligned = (sbyte*)0;
			
			ClipRegion = (Region**)0;
		}
		
		/// <summary>
		/// Stops and joins the video thread outside the lock, then disposes the movie objects under
		/// the lock. Each handle is zeroed after disposal, so repeated calls are harmless.
		/// </summary>
		unsafe int Release()
		{
			Monitor.Enter(this);			
			m_thread_break_flag = 1;
			Monitor.Exit(this);
			
			if(null != threadVideo)
			{
				threadVideo.Join();
				threadVideo = null;
			}
			
			Monitor.Enter(this);
			MovieType** m_pMovie_;
			m_pMovie_ = pQTMovie;
			
			short RefNum_;
			RefNum_= RefNum;
			
			// The movie proxy, keyed by RefNum, is disposed before the movie itself.
			if((short)RefNum_ != 0)
			{
				Module1.DShowPlayer_DisposeIMovieProxy((short)RefNum_);
				RefNum=0;
			}

			if( (null != m_pMovie_) )
			{
				Module1.DShowPlayer_DisposeMovie(m_pMovie_);
				pQTMovie = (MovieType**)0;
			}
		
			var m_pOffscreenGWorld_ = pOffscreenGWorld;
			
			if(m_pOffscreenGWorld_ != null )
			{
				Module1.DShowPlayer_DisposeOffscreenGWorld(m_pOffscreenGWorld_);
				pOffscreenGWorld=(OffscreenGWorld*)0;
			}
			
			var m_pPixelBuffer_ = pPixelBuffer;
			
			if(m_pPixelBuffer_ != null)
			{
				// Only pPixelBuffer is freed; pPixelBufferAligned is not passed to any free call
				// here.
				Module1.DShowPlayer_aligned_free((void*)m_pPixelBuffer_);
				pPixelBuffer=null;
			}
			
			Region** m_pClipRegion_;
			m_pClipRegion_=ClipRegion;
			
			if( (null != m_pClipRegion_) )
			{
				Module1.DShowPlayer_DisposeRgn(m_pClipRegion_);
				ClipRegion=(Region**)0;
			}

			pQTMovie = (MovieType**)0;
			RefNum = 0;
			ResourceId=0;

			Monitor.Exit(this);

			return 0;
		}
		
		private void createQTVideoBufferThread()
		{
			// Cleared before the thread starts so that getStatusOfRenderring reports running at
			// once.
			m_thread_break_flag = 0;
			
			threadVideo = new Thread(new ParameterizedThreadStart(QTGrabVideoRenderer.threadFuncVideo));
			threadVideo.IsBackground = true;
			threadVideo.Priority = ThreadPriority.BelowNormal;
				
			threadVideo.Start(this);
		}
		
		private void closeQTVideoBufferThread()
		{
			Monitor.Enter(this);
			m_thread_break_flag = 1;
			Monitor.Exit(this);
						
			if(null != threadVideo)
			{
				threadVideo.Join();
				threadVideo = null;
			}
		}
		[return: MarshalAs(UnmanagedType.U1)]
		private bool isFirstAudioSampleReceived()
		{
			bool ret = false;
			
			if(null != pQTGrabAudioRenderer)
			{
				ret = pQTGrabAudioRenderer.isFirstSampleReceived();
			}
			
			return ret;
		}
		
		/// <summary>
		/// Stops the audio renderer's pump thread if there is an audio renderer.
		/// </summary>
		private void firstSampleAffording()
		{
			if(null != pQTGrabAudioRenderer)
			{
				pQTGrabAudioRenderer.terminateRenderThread();
			}
		}

		/// <summary>
		/// Starts streaming audio in the given mode; with no audio renderer it does nothing.
		/// </summary>
		private unsafe void BufferFillingCore_Streaming(MovieType** s, Pointer* QuickTimeStartTime, QT_AVRENDERMODE by)
		{			
			if(null != pQTGrabAudioRenderer)
			{
				pQTGrabAudioRenderer.streamPlay(s, QuickTimeStartTime, by);
			}
		}

		/// <summary>
		/// One-shot audio fill through framePlay; it is likewise a no-op without an audio renderer.
		/// </summary>
		private unsafe void BufferFillingCore_Streaming(MovieType** s, Pointer* QuickTimeStartTime)
		{			
			if(null != pQTGrabAudioRenderer)
			{
				pQTGrabAudioRenderer.framePlay(s, QuickTimeStartTime);
			}
		}

		/// <summary>
		/// No audio renderer is created here; pQTGrabAudioRenderer stays null until assigned
		/// elsewhere, and the audio calls skip it while null.
		/// </summary>
		public unsafe QTGrabVideoRenderer([MarshalAs(UnmanagedType.U1)] bool disable_audio)
		{	
			QuickTimeSyncro_time = 0;
			m_bUpdate = false;
			m_bFirstFrameRendered = false;
			bDisableAudio = disable_audio;
			pQTGrabAudioRenderer = (QTGrabAudioRenderer)null;
			renderMode = QT_AVRENDERMODE.NORMAL;
			resetParameter();
		}
		
		/// <summary>
		/// Releases the video resources first, then disposes the audio renderer, which stops the
		/// audio thread.
		/// </summary>
		private void internalDispose()
		{	
			Release();
			
			if(null != pQTGrabAudioRenderer)
			{
				((IDisposable)pQTGrabAudioRenderer).Dispose();
				pQTGrabAudioRenderer = (QTGrabAudioRenderer)null;
			}
			
		}
				
		void LocalDispose()
		{
    		Dispose(true); 
    		GC.SuppressFinalize(this); 
		}

		public void @lock()
		{
			Monitor.Enter(this);
		}

		public void unlock()
		{
			Monitor.Exit(this);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool isUpdate()
		{
			return m_bUpdate;
		}

		/// <summary>
		/// Gets a pointer of OffscreenGWorld buffer.
		/// </summary>
		/// <returns></returns>
		public unsafe sbyte* getSampleBuffer()
		{
			// Fetching the buffer clears the update flag, so isUpdate reports true again only
			// after the next rendered frame.
			m_bUpdate = false;
			return pPixelBufferAligned;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool isFirstFrameRendered()
		{
			return (m_bFirstFrameRendered == true);
		}
		
		/// <summary>
		/// Gets an actual per frame duration in millisecond.
		/// </summary>
		/// <returns></returns>
		public long getOneFrameTime()
		{
			// A non-positive frame time only asserts in debug builds; 1 is returned instead, so
			// callers never get zero or a negative value.
			byte bRelia;
			if( m_FrameTime > 0 )
				bRelia = 1;
			else
				bRelia = 0;
				
			Debug.Assert(bRelia == 1);
			var m_FrameTime_ = m_FrameTime;
			if( m_FrameTime_ <= 0 )
				return 1;
			else
				return m_FrameTime_;
		}

		/// <summary>
		/// Gets a static framerate value by Standerd Definition video. 
		/// </summary>
		/// <returns></returns>
		public double getStaticFrameRate()
		{
			// Falls back to 1 in the same way when m_iFPS is not positive.
			byte bRelia;
			if(m_iFPS >0)
				bRelia =1;
			else
				bRelia = 0;
			
			Debug.Assert(bRelia == 1);
			var m_iFPS_ = m_iFPS;
			if (m_iFPS_ <= 0)
				return 1;
			else
				return m_iFPS_;
		}
		
		/// <summary>
		/// Polling work of video width size. Note that the value depends on state of video reading head of QT Movie.
		/// </summary>
		/// <returns></returns>
		public int getWidth()
		{
			int ret;
			ret = m_width;
			return ret;
		}

		/// <summary>
		/// Polling work of video height size. Note that the value depends on state of video reading head of QT Movie.
		/// </summary>
		/// <returns></returns>
		public int getHeight()
		{
			int ret;
			ret = m_height;
			return ret;
		}

		/// <summary>
		/// Polling work of minimum pitch size. Note that the value depends on state of video reading head of QT Movie.
		/// </summary>
		/// <returns></returns>
		public int getPitch()
		{
			return m_pitch;
		}

		/// <summary>
		/// Polling work of did a video exist or not..
		/// </summary>
		/// <returns></returns>
		[return: MarshalAs(UnmanagedType.U1)]
		public bool hasVideo()
		{
			return m_bHasVideo;
		}

		/// <summary>
		/// Starts playback by streaming(capture source style).
		/// </summary>
		/// <param name="scheduledTime_Graph">A schduled time on the clock that a client manages. Play back engins use this clock to determine when to render.
		/// This may be count in millisectond. If you have a graph buiuler, this should be a stream time. You have to pass this data in long.</param>
		/// <param name="render_mode">
		/// Specify rendering mode. Followings are valid:
		/// NORMAL(Render it according to DirectX filter provided clock)
		/// VIDEOSYNC(Render it basing on proceeding video clip. Useful when using .Net 3.0 windows animation filter)
		/// DIRECTSHOW(Render with source filter driven clock)
		/// </param>
		/// <returns></returns>
		public int streamPlay(long scheduledTime_Graph, QT_AVRENDERMODE render_mode)
		{
			renderMode = render_mode;
			return this.playTime(scheduledTime_Graph, true);
		}

		/// <summary>
		/// Starts playback at single frame. 
		/// </summary>
		/// <param name="scheduledTime_Graph">A schduled time on the clock that a client manages. Play back engins use this clock to determine when to render.
		/// This may be count in millisectond. If you have a graph buiuler, this should be a stream time. You have to pass this data in long.</param>
		/// <returns></returns>
		public int framePlay(long scheduledTime_Graph)
		{
			return this.playTime(scheduledTime_Graph, false);
		}

		/// <summary>
		/// Stops rendering.
		/// </summary>
		/// <returns>0 when a rendering thread was stopped, otherwise 1.</returns>
		public int playStop()
		{
			// Returns 0 if either thread was stopped. The video thread is joined only once a frame
			// has been rendered, and the audio thread only once a sample has been received;
			// otherwise it returns 1 and stops nothing.
			int ret = 1;
			if(m_bFirstFrameRendered == true)
			{
				Monitor.Enter(this);
				m_thread_break_flag = 1;
				Monitor.Exit(this);
				if(null != threadVideo)
				{
					threadVideo.Join();
					threadVideo = null;
				}
				ret = 0;
			}
			
			if(null != pQTGrabAudioRenderer)
			{
				if(pQTGrabAudioRenderer.isFirstSampleReceived() == true)
				{
					pQTGrabAudioRenderer.terminateRenderThread();
					ret = 0;
				}
			}
			
			return ret;
		}

		/// <summary>
		/// Gets 0 when the rendering thread is working currently. 1 for not working.
		/// </summary>
		/// <returns></returns>
		public int getStatusOfRenderring()
		{			
			int ret = 1;
			if( m_thread_break_flag == 0)
			{
				ret = 0;
			}
			return ret;
		}

		public double getCurrentTime()
		{
			// A zero timeScale is not checked here; the double division then gives infinity or NaN
			// instead of throwing.
			return ((double)CurrentTime / timeScale);
		}

		public void setScheduledTime(long scheduledTime_Graph)
		{
			// Forwarding keeps the audio thread's NORMAL-mode comparison on the same graph time as
			// the video.
			QuickTimeSyncro_time = scheduledTime_Graph;
			if(null != pQTGrabAudioRenderer)
			{
				pQTGrabAudioRenderer.setScheduledTime(scheduledTime_Graph);
			}
		}

		public long getScheduledTime()
		{
			return QuickTimeSyncro_time;
		}

		/// <summary>
		/// Draws one frame into the offscreen buffer for a request time in nanoseconds. It takes no
		/// lock itself.
		/// </summary>
		public unsafe void videoRenderingThreadFuncCore(Rect* p_rect, long request_renderTime)
		{
			// Converts nanoseconds to movie units. For example, at a time scale of 600, a request
			// of 2.5e9 ns gives 1500. It is rounded, so a frame's time (1/30 s as 33333333 ns)
			// gives that frame's unit, not the one before.
			var num = Math.Round(timeScale * (request_renderTime / 1e9));
			CurrentTime = (int)(num);

			Module1.DShowPlayer_SetMovieTimeValue(pQTMovie, (int)(num));
			
			// The stored clip region is applied before drawing, and the current clip is read back
			// into it afterwards.
			Module1.DShowPlayer_SetClip(ClipRegion);
			
			Module1.DShowPlayer_ClipRect(p_rect);
			
			Module1.DShowPlayer_UpdateMovie(pQTMovie);

			Module1.DShowPlayer_MoviesTask(pQTMovie, 0);

			Module1.DShowPlayer_GetClip(ClipRegion);
			
			// The flags are set only after MoviesTask, so isUpdate never reports a frame that has
			// not yet been drawn.
			m_bFirstFrameRendered = true;
			
			m_bUpdate = true;     //Buffer is updated. This is important to inform source filter. for video enlargment.			
		}
		
		/// <summary>
		/// As in the audio renderer, the false branch calls LocalDispose, so it ends in the same
		/// release as true.
		/// </summary>
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				Release();
				
				if (null != pQTGrabAudioRenderer)
				{
					((IDisposable)pQTGrabAudioRenderer).Dispose();
					pQTGrabAudioRenderer = (QTGrabAudioRenderer)null;
				}
				return;
			}
		
			LocalDispose();
		}

		public void Dispose()
		{
    		Dispose(true); 
    		GC.SuppressFinalize(this); 
		}

		/// <summary>
		/// Video sample rendering frequency property.
		/// Default is 30.
		/// The bigger value tends to let graph rate larger, but when the value closer to QT movie frame rate, rendering becomes lagged.
		/// This shows up in an acceptable slight slow render playback.
		/// </summary>
		public static double FPSRreference = 30;
		public static double FPSLower = 8;
		public static double FPSUpper = 60;
	}
}
