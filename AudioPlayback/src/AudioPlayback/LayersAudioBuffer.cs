/*
 * Keeps interleaved audio samples in a native int ring buffer whose size is a whole number of
 * blocks; one block holds channels times sample rate values. resetBuffer returns the ring to the
 * default block count, expand grows it while keeping buffered data, and getAudioPacket gives
 * readers a newly allocated packet. The class also tracks a base time plus counts of played and
 * written values, from which soundedTime and cumulativeWroteTime are derived in units of 1e-9
 * seconds. enter and exit take and release the buffer's own lock object.
 */
using System;
using System.Threading;

using System.Diagnostics;

namespace AudioPlayback
{
	public partial class LayersAudioBuffer : IDisposable
	{
		/// <summary>
		/// Lock taken by enter, released by exit, and used by resetBuffer.
		/// </summary>
		object lockObject;
		int defaultBufferCount;
		int extendBufferCount;

		/// <summary>
		/// Capacity in int values. After resetBuffer reallocates or expand runs, it equals
		/// extendBufferCount times oneBlockBufferDataCount.
		/// </summary>
		int bufferMaxDataCount;
		int oneBlockBufferDataCount;
		int wrotePosition;
		int readPosition;

		AudioPacket packet;
		// Buffer Packet
		unsafe int* sampleBuffer;

		// 再生したデータ量
		long playedDataCount;
		// 再生した時間
		long soundedDataTime;
		// 書き込んだ累積データ量
		long wroteDataCount;


		int ringStartPosition { get { return 0; } }
		int ringEndPosition {
			get {
				Debug.Assert(bufferMaxDataCount >= 0);
				return bufferMaxDataCount;
			}
		}

		#region 空き容量・使用量を取得するプロパティ
		/// <summary>
		/// Equal positions mean the ring is empty, so all bufferMaxDataCount values are writable.
		/// Example with capacity 100: write 30 and read 10 give 80 writable and 20 readable; write
		/// 10 and read 30 give 20 writable and 80 readable.
		/// </summary>
		int restWritableDataCount {
			get {
				int w = wrotePosition;
				int r = readPosition;
				if (w >= r) {
					return r - w + bufferMaxDataCount;
				}
				else {
					return r - w;
				}
			}
		}
		int restReadableDataCount {
			get {
				int w = wrotePosition;
				int r = readPosition;
				if (w >= r) {
					return w - r;
				}
				else {
					return w - r + bufferMaxDataCount;
				}
			}
		}
		/// <summary>
		/// Counts from the position to the end of the ring, the most that fits in one contiguous
		/// copy before wrapping.
		/// </summary>
		int restWritableDataCountToRingEnd {
			get {
				Debug.Assert(bufferMaxDataCount >= 0);
				return bufferMaxDataCount - wrotePosition;
			}
		}
		int restReadableDataCountToRingEnd {
			get {
				Debug.Assert(bufferMaxDataCount >= 0);
				return bufferMaxDataCount - readPosition;
			}
		}
		#endregion

		#region 時刻参照用プロパティ群
		long baseSoundedTime {
			get { return soundedDataTime; }
			set { soundedDataTime = value; }
		}
		#endregion


		static int ExtendBufferCount = 10;
		// バッファを指定のブロック数拡張して、書き込んでいるデータを復元する
		unsafe void expand(int increase_count)
		{
			// The sampleCount times numChannels values still held are copied to a temporary block.
			// The ring is then freed and reallocated with increase_count more blocks, the
			// positions are reset, and the saved values are written back from the start. Example:
			// 3 blocks of 96000 values grown by 2 give 480000 values.
			int dataCount = 0;
			int* residualData = null;
			if (audioPacket.sampleCount > 0)
			{
				try
				{
					dataCount = audioPacket.sampleCount * audioPacket.numChannels;
					residualData = (int*)CrtMemory.malloc((uint)(dataCount * sizeof(int)));
				}
				catch (Exception ex)
				{
					// The size is computed as a long so the message text does not overflow for
					// large counts.
					long size = (long)dataCount * sizeof(int);
					throw new OutOfMemoryException("audio alloc : 1 : " + size, ex);
				}
				readBuffer(residualData, dataCount);		// 現在のバッファの残量データを読み込む
			}

			// バッファ容量の拡張
			// バッファ長の拡張
			extendBufferCount += increase_count;
			CrtMemory.free(bufferSamples);
			try
			{
				bufferMaxDataCount = extendBufferCount * oneBlockBufferDataCount;
				bufferSamples = (int*)CrtMemory.malloc((uint)(bufferMaxDataCount * sizeof(int)));
			}
			catch (Exception ex)
			{
				long size = (long)bufferMaxDataCount * sizeof(int);
				throw new OutOfMemoryException("audio alloc : 2 : " + size, ex);
			}
			wrotePosition = 0;
			readPosition = 0;
			audioPacket.sampleCount = 0;

			if (dataCount > 0)
			{
				// バッファに書き込む
				writeBuffer(residualData, dataCount);
				CrtMemory.free(residualData);
			}
		}

		// 書き込む累積データの量プロパティ
		long cumulativeDataCount
		{
			get { return this.wroteDataCount; }
			set { this.wroteDataCount = value; }
		}

		// デバッグ用
		string dumpState()
		{
			// Recomputes the free and used counts inline, with the same formulas as the
			// properties, into one text.
			string ret = "";
			ret += "\n wrotePosition = " + wrotePosition;
			ret += "\n readPosition = " + readPosition;
			ret += "\n bufferMaxDataCount = " + bufferMaxDataCount;
			{
				int r = readPosition;
				int w = wrotePosition;
				int x;
				if (w >= r)
				{
					x = r - w + bufferMaxDataCount;
				}
				else
				{
					x = r - w;
				}
				ret += "\n restWritableDataCount = " + x;
			}
			{
				Debug.Assert(bufferMaxDataCount >= 0);
				ret += "\n restWritableDataCountToRingEnd = " + (bufferMaxDataCount - wrotePosition);
			}
			{
				int r = readPosition;
				int w = wrotePosition;
				int x;
				if (w >= r)
				{
					x = w - r;
				}
				else
				{
					x = w - r + bufferMaxDataCount;
				}
				ret += "\n restReadableDataCount = " + x;
			}
			{
				Debug.Assert(bufferMaxDataCount >= 0);
				ret += "\n restReadableDataCountToRingEnd = " + (bufferMaxDataCount - readPosition);
			}

			return ret;
		}



		#region Constructors
		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="default_buffer_count"></param>
		public LayersAudioBuffer(int samples_per_sec, int num_channels, int default_buffer_count)
		{
			// extendBufferCount starts at 0, so resetBuffer allocates the default ring unless
			// default_buffer_count is also 0. Example: 48000 samples per second, 2 channels and 3
			// blocks give 96000 values per block and 288000 in all.
			defaultBufferCount = default_buffer_count;

			lockObject = new object();
			audioPacket = new AudioPacket(samples_per_sec, num_channels);
			resetBuffer();
			soundedDataTime = 0;
			soundedDataCount = 0;
			cumulativeDataCount = 0;
		}

		/// <summary>
		/// デストラクタ
		/// </summary>
		~LayersAudioBuffer()
		{
			Dispose();
		}

		/// <summary>
		/// Disposeの重複を防ぐため
		/// </summary>
		private bool disposed = false;

		/// <summary>
		/// クラスのデストラクション時に使用
		/// </summary>
		/// <participation>扱う全てのデータを消去する</participation>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <param name="disposeing"></param>
		protected virtual void Dispose(bool disposeing)
		{
			// The native buffer and the packet are released only when disposing is true. The flag
			// is set either way, so later calls do nothing.
			if (!this.disposed)
			{
				if (disposeing)
				{
					// bufferSamples
					unsafe
					{
						if (bufferSamples != null)
						{
							CrtMemory.free(bufferSamples);
							bufferSamples = null;
						}
					}

					// audioPacket
					if (audioPacket != null)
					{
						audioPacket.Dispose();
						audioPacket = null;
					}
				}
			}
			disposed = true;
		}
		#endregion

		/// <summary>
		/// Callers bracket access to the buffer with enter and exit on the same lock.
		/// </summary>
		public void enter()
		{
			Monitor.Enter(lockObject);
		}

		public void exit()
		{
			Monitor.Exit(lockObject);
		}

		public AudioPacket audioPacket
		{
			get { return packet; }
			set { packet = value; }
		}

		public unsafe int* bufferSamples
		{
			get { return sampleBuffer; }
			set { sampleBuffer = value; }
		}

		public bool isBufferReset
		{
			// True after resetPosition or resetBuffer, until either position moves.
			get { return wrotePosition == 0 && readPosition == 0; }
		}

		/// <summary>
		/// 再生したデータ量プロパティ
		/// </summary>
		public long soundedDataCount
		{
			get { return this.playedDataCount; }
			set { this.playedDataCount = value; }
		}
		/// <summary>
		/// 再生した時間プロパティ
		/// </summary>
		public long soundedTime
		{
			get
			{
				AudioPacket ap = this.audioPacket;
				// Subtracting a negative product adds the played time. Example: 96000 played
				// values at 2 channels and 48000 per second are one second, so the result is
				// soundedDataTime plus 1e9.
				return soundedDataTime - (long)(((double)soundedDataCount / ap.numChannels / ap.samplesPerSec) * -1E+9);
			}
		}

		/// <summary>
		/// 書き込んだ累積時間を返すプロパティ
		/// </summary>
		public long cumulativeWroteTime
		{
			get
			{
				AudioPacket ap = this.audioPacket;
				// Same conversion as soundedTime, using the written total instead of the played
				// count.
				return this.soundedDataTime - (long)(((double)cumulativeDataCount / ap.numChannels / ap.samplesPerSec) * -1E+9);
			}
		}


		/// <summary>
		/// 再生した時間のリセットメソッド
		/// </summary>
		/// <param Name="resetTime"></param>
		public void resetSoundedTime(long resetTime)
		{
			// Zeroes both counts, so both derived times start again from resetTime.
			soundedDataTime = resetTime;
			soundedDataCount = 0;
			cumulativeDataCount = 0;
		}

		#region バッファ制御メソッド
		/// <summary>
		/// バッファのリセットメソッド
		/// </summary>
		/// <note>バッファ数が既定値と異なる場合は、既定のブロック数でバッファを作り直す</note>
		public unsafe void resetBuffer()
		{
			// Positions are always reset. The ring is freed and reallocated only when its block
			// count differs from the default, so a ring grown by expand shrinks back here. The
			// lock taken by enter is released in finally.
			try
			{
				enter();	// バッファ領域へのアクセス排他制御

				// ポジションをリセットする
				resetPosition();

				// バッファ容量を既定に戻す
				if (extendBufferCount != defaultBufferCount)
				{
					// サウンドバッファの廃棄
					if (bufferSamples != null)
					{
						CrtMemory.free(bufferSamples);
						bufferSamples = null;
					}

					// 既定のバッファ数で再作成
					extendBufferCount = defaultBufferCount;
					AudioPacket ap = audioPacket;

					// 1ブロック長の更新
					oneBlockBufferDataCount = ap.numChannels * ap.samplesPerSec;
					{
						// バッファ長の更新
						int ebc = extendBufferCount;
						int obbdc = oneBlockBufferDataCount;
						bufferMaxDataCount = ebc * obbdc;
					}

					try
					{
						int bmdc = bufferMaxDataCount;
						bufferSamples = (int*)CrtMemory.malloc((uint)(bmdc * sizeof(int)));
					}
					catch (Exception ex)
					{
						long size = (long)bufferMaxDataCount * sizeof(int);
						throw new OutOfMemoryException("audio alloc : " + size, ex);
					}
				}

			}
			finally
			{
				Monitor.Exit(lockObject);
			}
		}

		/// <summary>
		/// バッファポジションリセットメソッド
		/// </summary>
		/// <note>書き込み・読み込み位置をリセットする</note>
		public void resetPosition()
		{
			wrotePosition = 0;
			readPosition = 0;
			audioPacket.sampleCount = 0;
		}
		#endregion

		#region 音声データ取得メソッド
		/// <summary>
		/// 音声パケット取得メソッド
		/// </summary>
		/// <note>引数で指定したデータ数をオーディオバッファから読み込む</note>
		/// <param Name="get_dataCount">取得するデータ数</param>
		/// <returns>指定したデータ数を持った音声パケット</returns>
		public unsafe AudioPacket getAudioPacket(int get_dataCount)
		{
			// sampleCount is get_dataCount divided by the channel count, with integer division.
			// All get_dataCount values are allocated and filled from the ring, and the caller owns
			// the returned packet. Example: 1001 values at 2 channels give sampleCount 500.
			Debug.Assert(get_dataCount >= 0);

			AudioPacket ap = audioPacket;
			AudioPacket ret = new AudioPacket(ap.samplesPerSec, ap.numChannels);
			ret.sampleCount = get_dataCount / ret.numChannels;

			try
			{
				ret.samples = (int*)CrtMemory.malloc((uint)(get_dataCount * sizeof(int)));
			}
			catch (Exception ex)
			{
				long size = (long)get_dataCount * sizeof(int);
				throw new OutOfMemoryException("audio alloc : " + size, ex);
			}

			readBuffer(ret.samples, get_dataCount);
			return ret;
		}
		#endregion

		#region 書き込んだ音声の時間を取得するためのプロパティメソッド群
		/// <summary>
		/// 現在このクラスが持っている音声データの再生時間を返す.
		/// </summary>
		public long bufferedTime
		{
			get
			{
				AudioPacket ap = this.audioPacket;
				AudioPacket audio_packet = ap;
				long bufferedSamples = audio_packet.sampleCount * audio_packet.numChannels;
				// Reduces to sampleCount divided by samplesPerSec, in seconds times 1e9. Example:
				// 24000 frames at 48000 per second give 5e8.
				return (long)((double)bufferedSamples / (ap.numChannels * ap.samplesPerSec) * 1e+9);
			}
		}
		#endregion
	}
}
