/*
 * Tracks positions in a DirectSound circular buffer of dsBufferSize bytes. updateWritablePos and
 * updatePlayPos turn wrapping 32-bit cursors into ever-growing 64-bit positions, and getLeftSize
 * measures the free gap before the play cursor. time2Byte and byte2Time convert between
 * nanoseconds and byte counts using setting. addPacket queues packets in packetList, and a reset
 * packet first clears the queue and calls reset(); isSoundPlaying both reports state and pads the
 * buffer with silence.
 */
using System;
using System.Collections.Generic;


namespace AudioPlayback
{
	/// <summary>
	/// DirectSoundのサウンド出力用バッファ
	/// </summary>
	public unsafe partial class DSBuffer : IDisposable
	{
		protected int dsBufferSize;
		protected unsafe DirectSoundBuffer * dsBuffer;

		protected LinkedList<AudioPacket> packetList;

		protected AudioSetting setting;

		// バッファへの記録用変数
		// バッファへの記録開始位置
		protected long nextWritePos;
		// バッファへの最大書き込み可能位置
		protected long writablePos;
		// バッファへの最大書き込み可能位置更新用カーソル位置
		protected uint lastWritableCursor;
		// バッファへの現在の最大書き込み可能位置
		protected long lastWrotePos;

		// バッファからの再生位置記録用変数
		// バッファからの現在の再生位置
		protected long playPos;
		// バッファからの現在の再生位置更新用カーソル位置
		protected uint lastPlayCursor;
		// バッファの再生時間
		protected long playStartTime;

		// Convert Sampling Rate
		// 一個前の端数残し
		protected double convSamplingRateRemainValue;
		// 次の値から変換を始める部分のオフセット。
		protected double convSamplingRateSrcOffset;
		// 一個前のパケット (変換の prePacket)
		protected AudioPacket convSamplingRatePrePacket;

		object sourceGraphValue;

		// Scheduling
		public bool soundDeviceSettingChanged;

		// サンプル数から Data Count に変換
		protected int sizeToDataCount(int size)
		{
			// Bytes to sample values: 4000 bytes at 16 bit gives 2000, and any depth other than 8,
			// 16 or 32 yields 0.
			int bit = setting.bitPerSample;
			// 8 bit
			if (bit == 8) 		return size;
			// 16 bit
			else if (bit == 16)	return (size/2);
			// 32 bit
			else if (bit == 32)	return (size/4);
			return 0;
		}

		// SamplingPerSec を byte count に変換
		protected int sizePerSec
		{
			get
			{
				// E.g. 16-bit stereo at 44100 Hz gives 2*2*44100 = 176400 bytes per second.
				return setting.bitPerSample / 8 * setting.numChannels * setting.samplesPerSec;
			}
		}

		protected uint updateWritablePos(uint writable_cursor)
		{
			uint size;	// 前回のアップデートからのサイズ

			uint last = lastWritableCursor;

			// Unsigned subtraction wraps, so adding the buffer size gives the forward distance
			// across the end: size 8000, last 7000, cursor 1000 gives 2000.
			if (writable_cursor >= last)
				size = writable_cursor - last;
			else
				size = writable_cursor - last + (uint)dsBufferSize;			

			writablePos += size;
			lastWritableCursor = writable_cursor;

			return size;
		}

		protected uint updatePlayPos(uint play_cursor)
		{ uint size;
			uint last = lastPlayCursor;

			if (play_cursor >= last)	size = play_cursor - last;
            	else						size = play_cursor - last + (uint)dsBufferSize;

			playPos += size;
			lastPlayCursor = play_cursor;

			return size;
		}

		// 書き込み可能サイズの取得
		protected int getLeftSize(uint play_cursor)
		{
			unsafe{
				uint nws;
				uint p;
				int dsbs = dsBufferSize;
				int result;

				// Free space runs from the write offset to one frame before the play cursor: size
				// 8000, nextWritePos 10000 (offset 2000) and cursor 5004 with 4-byte frames give
				// 3000; with p 1000 the gap wraps to 8000 - 2000 + 1000 = 7000.
				nws = (uint)(nextWritePos % dsbs);
				p = play_cursor - (uint)(setting.bitPerSample/8 * setting.numChannels);

				if ( p >= nws ) result = (int)(p - nws);
				else	 		result = dsbs - (int)nws + (int)p;

				if (result <= 0) result = 0;

				return result;
			}
		}

		// time の長さが何バイトになるか計算
		protected long time2Byte(long time)
		{
			//サンプリングの区切りに丸める
			//超重要

			long result;
			int spr = setting.bitPerSample / 8;
			int ch = setting.numChannels;

			result = (uint)(ch*spr);
			// Time is in nanoseconds and the result is cut to whole frames: 1 ms at 44100 Hz
			// 16-bit stereo is 176.4 bytes, rounded down to 176.
			return (long)setting.samplesPerSec * ch * spr * time/1000000000L/result*result;
		}

		// バイト数を時間に変換
		protected long byte2Time(long byte_)
		{
			// Inverse of time2Byte without rounding: 176400 bytes at 16-bit stereo 44100 Hz gives
			// 1,000,000,000 ns.
			return (byte_ * 1000000000L / (setting.bitPerSample/8 * setting.samplesPerSec * setting.numChannels));
		}

		// サンプリング単位を取得(byte)
		protected uint getUnitByte()
		{
			return (uint)(setting.bitPerSample/8 * setting.numChannels);
		}

		void 	解放( )
		{	Dispose(true);
			GC.SuppressFinalize(this);
		}

		// パケットを入れる
		public void addPacket(AudioPacket packet)
		{
			if (packet.needReset)
			{
				LinkedList<AudioPacket> pl = packetList;
				if (pl != null) { pl.Clear(); }
				reset();

				if (packet.sampleCount * packet.numChannels != 0)
				{ LinkedList<AudioPacket> pl2 = packetList;
					if (pl2 != null) { pl2.AddLast(packet); }
				}
			}
			else
			{ LinkedList<AudioPacket> pl = packetList;
			  if (pl != null) { pl.AddLast(packet); }
			}
		}

		public bool isSoundPlaying() 
		{ bool result = false; 
			if (packetList.Count != 0) result = true;
			{unsafe{var data_per_sec = setting.bitPerSample/8 * setting.numChannels * setting.samplesPerSec;
				{unsafe{long data_per_sec_long = data_per_sec;
					 long rest;
					 long pos;
					 pos = lastWrotePos; rest = playPos;
					 // Playing while playPos is less than one second past lastWrotePos.
					 if ( rest < pos + data_per_sec_long ) result =result ||  true;
                                   // Also writes silence from the write offset for the rest of
                                   // that second: 88200 bytes behind at 176400 bytes per second
                                   // pads 0.5 s.
                                   if ( rest + data_per_sec_long >= pos )
                                   {	fillSilence((uint)(pos % dsBufferSize), (uint)time2Byte((long)((1.0 - (double)(pos - rest) / (double)data_per_sec) * 1000000000.0)));
                                   }
                              }}
			}}
			return result;
		}

		/// <summary>
		/// パケットを作ったやつ
		/// </summary>
		public object sourceGraph
		{
			get { return sourceGraphValue; }
			set { sourceGraphValue = value; }
		}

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
