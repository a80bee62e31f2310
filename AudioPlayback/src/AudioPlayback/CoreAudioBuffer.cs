/*
 * Buffers audio packets for Core Audio output. coreAudioWriteStream passes each packet to
 * coreAudioWriteStreamCore, which holds lockObject while it copies the packet's unsounded samples
 * into a native block of int values and appends them to coreAudioPacketBuffer. It then trims
 * buffered data once the total goes past a 50 ms margin plus the packet's bufferable count.
 * coreAudioRenderingThreadFunc is a loop that keeps calling coreAudioRenderingThreadFuncCore with
 * a CoreAudioRenderingThreadParam holding its own pointers, buffer, lock and stop flag. addPacket
 * feeds packetList, which a reset packet clears, and both Dispose paths end in 終了時はリソースを解放する.
 */
using System;
using System.Collections.Generic;

using System.Threading;
using System.Diagnostics;
using System.IO;

namespace AudioPlayback
{
	/// <summary>
	/// CoreAudioのサウンド用出力バッファ
	/// </summary>
	public unsafe partial class CoreAudioBuffer : IDisposable
	{
		protected AudioSetting setting;

		protected Boolean isAvailable;
		
		protected unsafe CoreAudioClient* pClientOut;
		protected unsafe AudioRenderClient* pRenderClient;

		protected unsafe FileHandle* pWfxIn;

		protected unsafe byte* pDataOut;
		protected UInt32 sleepPeriod;

		protected UInt32 bufferLengthOut;

		/// <summary>
		/// Taken by enter(), and by coreAudioWriteStreamCore around every change to
		/// coreAudioPacketBuffer.
		/// </summary>
		protected object lockObject;
		protected LinkedList<AudioPacket> packetList;

		public CoreAudioRenderingThreadParam coreAudioRenderingThreadParam;
		protected Thread coreAudioRenderingThread;
		protected LayersAudioBuffer coreAudioPacketBuffer;
		
		protected double convSamplingRateRemainValue;
		protected double convSamplingRateSrcOffset;
		protected AudioPacket convSamplingRatePrePacket;

		object sourceGraphValue; //パケットを作ったやつ


		public class CoreAudioRenderingThreadParam
		{
			// CoreAudio 用描画スレッド用パラメータ
			unsafe CoreAudioClient* clientOut;
			unsafe AudioRenderClient* renderClient;

			unsafe byte * dataOut;
			uint period;

			uint lengthOut;
			LayersAudioBuffer packetBuffer;

			AudioSetting audioSetting;
			bool exitRequested;

			object lockTarget;

			public unsafe CoreAudioClient* pClientOut
			{
				set { clientOut = value; }
				get { return clientOut; }
			}

			public unsafe AudioRenderClient* pRenderClient
			{
				set { renderClient = value; }
				get { return renderClient; }
			}

			public unsafe byte* pDataOut
			{
				set { dataOut = value; }
				get { return dataOut; }
			}
	
			public uint sleepPeriod
			{
				set { period = value; }
				get { return period; }
			}

			public uint bufferLengthOut
			{
				set { lengthOut = value; }
				get { return lengthOut; }
			}

			public LayersAudioBuffer coreAudioPacketBuffer
			{
				set { packetBuffer = value; }
				get { return packetBuffer; }
			}

			public AudioSetting setting
			{
				set { audioSetting = value; }
				get { return audioSetting; }
			}

			/// <summary>
			/// The rendering loop reads this once per pass, so setting it true ends the loop after
			/// the current core call and its 2 ms sleep.
			/// </summary>
			public bool exitThread
			{
				set { exitRequested = value;  }
				get { return exitRequested;  }
			}

			public object lockObject
			{
				set { lockTarget = value; }
				get { return lockTarget; }
			}

			/// <summary>
			/// Monitor on whatever object lockObject holds; it must be assigned a non-null object
			/// before the loop runs, since Monitor.Enter throws on null.
			/// </summary>
			public void enter() { Monitor.Enter(lockObject); }
			public void exit() { Monitor.Exit(lockObject); }
		}
	
		/// <summary>
		/// The result stays 0 on every path; an exception is passed to the Graph in
		/// sourceGraphValue through OnRenderingError and is dropped if that object is not a Graph.
		/// </summary>
		protected unsafe int coreAudioWriteStreamCore(AudioPacket packet)
		{
			int result = 0;

			try
			{
				enter();

				// After a reset, a deep copy of this packet becomes the buffer's stored packet,
				// and the trimming below reads its dataCount.
				if (coreAudioPacketBuffer.isBufferReset)
				{
					// パケット情報を格納
					coreAudioPacketBuffer.audioPacket = (AudioPacket)(packet.deepCopy());			
					coreAudioPacketBuffer.resetBuffer();
				}

				// バッファ情報を格納
				int dataCount = packet.dataCount - packet.soundedDataCount;
					uint size = checked ((uint)(sizeof (int)* dataCount));
					int* dataInBuffer = (int*)Module1.AudioHeapAlloc(size);
				try
				{
					// Fills the native block with dataCount int values for setting.bitPerSample;
					// the finally frees the block even when writeBuffer throws.
					packet.soundData((void*)dataInBuffer, dataCount * sizeof(int), dataCount, setting.bitPerSample);
					coreAudioPacketBuffer.writeBuffer(dataInBuffer, dataCount);
				}
				finally
				{
					checked { Module1.Free(dataInBuffer); }
				}

				// 次の最初に後の余分なサウンドデータを消去
				int removeDataCount; 
				// ビットレートと単位を合わせる
				long sampleCountPerOneMsec = packet.samplesPerSec * 50 * packet.numChannels / 1000;
				// Excess is the stored packet's dataCount minus the margin minus
				// bufferableDataCount, e.g. 20000 - 4800 - 10000 = 5200.
				removeDataCount = coreAudioPacketBuffer.audioPacket.dataCount - 
						(int)sampleCountPerOneMsec - packet.bufferableDataCount;
				// Rounds down to whole frames so a read never splits a frame: 5200 with 3 channels
				// becomes 5199; a negative excess stays non-positive and skips the trim.
				removeDataCount -= removeDataCount % packet.numChannels;

				if (removeDataCount > 0)
				{
					Debug.Print("DELETE coreAudioBuffer");					

					//32bit
					int* removeData;
						// The excess is read from coreAudioPacketBuffer into a scratch block that
						// is then freed, so those samples are discarded.
						size = checked ((uint)(sizeof(int)* removeDataCount));
						removeData = (int*)Module1.AudioHeapAlloc(size);
					coreAudioPacketBuffer.readBuffer(removeData, removeDataCount);
						checked { Module1.Free(removeData); }
				}
			}
			catch (Exception e)
			{
				Graph graph = this.sourceGraphValue as Graph;

				if (graph != null)
				{
					graph.OnRenderingError(graph, e);
				}
			}
			finally
			{
				// Pairs with enter() above and runs on every exit path, including after the catch.
				Monitor.Exit(lockObject);
			}

			return result;
		}		

		// CoreAudio 用出力スレッド
		protected unsafe static void coreAudioRenderingThreadFunc(Object arg)
		{CoreAudioRenderingThreadParam param = (CoreAudioRenderingThreadParam)arg;

			// The param's lock is held only during each core call, so it is free during each 2 ms
			// sleep; a negative result ends the loop at once.
			if (!param.exitThread)
			{		int result = 0;
					 do
					{
						param.enter();

						result = coreAudioRenderingThreadFuncCore(param);

						param.exit();

						if(result < 0)break;

						Thread.Sleep(2);
					}while(!param.exitThread);
					
				// One specific HRESULT is only logged; any other nonzero last result, including a
				// positive one still current when exitThread was set, throws CriticalError on this
				// thread.
				if (result != 0)
				{
					if(result == (unchecked ((int)0x88890004)))
					{
						Debug.Print("DEVICE INVALIDATED CoreAudioBuffer");						
					}
					else 
					throw new CriticalError("Core Audio : Rendering Error");
				}
			}
		}

		// 初期化
		public unsafe CoreAudioBuffer(AudioSetting audio_setting, object source_graph)
		{ sourceGraphValue = source_graph;

			// バッファ管理用リスト
			packetList = new LinkedList<AudioPacket>();

		    // ロック用オブジェクト
            lockObject = new Object();
			// サウンド設定の代入
			setting = audio_setting;

			// These defaults are in place before coreAudioReadyWriteStream runs, and the
			// sampling-rate conversion fields are assigned only after it returns.
			isAvailable = false;

			pClientOut = null;
			pRenderClient = null;

			pWfxIn = null;
			pDataOut = null;
			sleepPeriod = 0;

			bufferLengthOut = 0;

			coreAudioRenderingThreadParam = null;

			coreAudioReadyWriteStream();

			convSamplingRateRemainValue = 0;
			convSamplingRateSrcOffset = -1;	// 入力の 1 サンプル後ろから: 補間の隣はこのパケットか前のパケットにある
		}

        	// 終了時はリソースを解放する。
		private void 	終了時はリソースを解放する()
		{
			// Finishes the write stream first, then disposes each queued packet that implements
			// IDisposable and drops the Graph reference.
			coreAudioFinishWriteStream();

			foreach (var item in packetList)
			{
				var someDisposable = item as IDisposable;

				if (someDisposable != null)
				{
					someDisposable.Dispose();
				}
			}

			this.sourceGraphValue = null;
		}
		private void 	解放( )
		{	Dispose(true); 
			GC.SuppressFinalize(this); 
		}

		public object sourceGraph
		{
			get { return sourceGraphValue; }
			set { sourceGraphValue = value; }
		}

		public Boolean coreAudioIsAvailable()
		{
			return isAvailable;
		}

		/// <summary>
		/// Returns 0 after finishing the write stream, or a negative error code when output is not
		/// available.
		/// </summary>
		public int coreAudioStop()
		{int result = 0;
			if (isAvailable)
			{
				coreAudioFinishWriteStream();
			}
			else
			{
				result = unchecked((int)0x80004005);
			}

			return result;
		}

		/// <summary>
		/// Same contract as coreAudioStop, but it empties coreAudioPacketBuffer instead of
		/// finishing the stream.
		/// </summary>
		public int coreAudioReset()
		{
			int result = 0;
			if (isAvailable)
			{
				coreAudioPacketBuffer.resetBuffer();
			}
			else 
			{
				result = unchecked((int)0x80004005);
			}

			return result;
		}

		/// <summary>
		/// Always returns 1; the packet is dropped silently when output is unavailable or no packet
		/// buffer exists, and a nonzero core result becomes a CriticalError.
		/// </summary>
		public int coreAudioWriteStream(AudioPacket packet)
		{
			if (isAvailable)
			{
				if (coreAudioPacketBuffer != null)
				{
					if (coreAudioWriteStreamCore(packet) != 0) throw new CriticalError("Core Audio : Write Stream Error");
				}
			}

			return 1;
		}

		/// <summary>
		/// True when a rendering thread exists and the packet buffer is not in its reset state;
		/// packetList is not consulted here.
		/// </summary>
		public Boolean coreAudioIsSoundPlaying()
		{
			Boolean result = false;

			// CoreAudio
			if (coreAudioRenderingThread != null && (! coreAudioPacketBuffer.isBufferReset))
			{
				result = true;
			}

			return result;
		}

		// パケットを入れる
		public void addPacket(AudioPacket packet)
		{
			// A reset packet empties the queue and, when output is available, the Core Audio
			// buffer; it is queued only if sampleCount × numChannels is nonzero and it is not
			// silent, so otherwise it just flushes.
			if (packet.needReset)
			{
				LinkedList<AudioPacket> pl = this.packetList;
				if(pl != null)
				{
					pl.Clear();
				}

				if (this.isAvailable)
				{
					coreAudioPacketBuffer.resetBuffer();
				}

				if (packet.sampleCount * packet.numChannels != 0 && (!packet.isSilent))
				{	LinkedList<AudioPacket> pl2 = this.packetList;
					if(pl2 != null) { pl2.AddLast(packet); }
						
				}
			}
			else
			{ LinkedList<AudioPacket> pl = this.packetList;
				if (pl != null)
				{ pl.AddLast(packet); }
			}
		}

		public Boolean isSoundPlaying() 
		{ bool result = false; 
			// Queued packets also count, so this can report playing when coreAudioIsSoundPlaying
			// does not.
			if (packetList.Count != 0) result = true;

			// CoreAudio
			if (coreAudioRenderingThread != null && ! coreAudioPacketBuffer.isBufferReset)
			{
				result = result || true;
			}

			return result;
		}

        	/// <summary>
        	/// Each enter must be matched by exit on the same thread, as Monitor requires.
        	/// </summary>
        	public void enter() { Monitor.Enter(this.lockObject); }
        	public void exit() { Monitor.Exit(this.lockObject); }

		// リソースを解放する処理①
		protected virtual void Dispose(Boolean disposing)
		{
			if (disposing)
			{
				終了時はリソースを解放する();
			}
			else
			{
				解放( );
			}
		}

		// リソースを解放する処理②
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
