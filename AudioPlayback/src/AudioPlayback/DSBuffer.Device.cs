/*
 * Manages one looping DirectSound buffer of two seconds per source graph. The constructor creates
 * it and fills it with silence; play starts it. On every management-thread tick, sync reads the
 * cursors, resamples the front packet if needed, and writes as much queued audio as fits before
 * the play cursor, dropping packets once they are fully written. Write positions are running byte
 * counts, wrapped modulo dsBufferSize only when locking. Device errors after construction set
 * soundDeviceSettingChanged instead of throwing, and DSSoundOut polls that flag.
 */
using System;
using System.Collections.Generic;

namespace AudioPlayback
{
	/// <summary>
	/// DSBuffer の残り: DirectSound のループ バッファの作成と、パケットの書き込み。
	/// </summary>
	public unsafe partial class DSBuffer
	{
		// バッファの長さ (秒)
		const int BufferSeconds = 2;

		// 初期化
		public unsafe DSBuffer(DirectSoundDevice* device, AudioSetting audio_setting, object source_graph)
		{
			sourceGraphValue = source_graph;

			// バッファ管理用リスト
			packetList = new LinkedList<AudioPacket>();
			// サウンド設定の代入
			setting = audio_setting;

			// Two seconds of bytes at the output format.
			dsBufferSize = sizePerSec * BufferSeconds;
			DirectSoundBuffer* buffer;
			if (NDirectSound.CreateBuffer(device, setting, dsBufferSize, &buffer) != 0)
				throw new CriticalError("DirectSound : CreateSoundBuffer Error");
			dsBuffer = buffer;

			nextWritePos = 0;
			writablePos = 0;
			lastWritableCursor = 0;
			lastWrotePos = 0;
			playPos = 0;
			lastPlayCursor = 0;
			playStartTime = 0;
			convSamplingRateRemainValue = 0;
			convSamplingRateSrcOffset = -1;	// 入力の 1 サンプル後ろから: 補間の隣はこのパケットか前のパケットにある
			soundDeviceSettingChanged = false;

			// The whole buffer is silenced before play starts, so an unwritten region plays
			// nothing.
			fillSilence(0, (uint)dsBufferSize);
		}

		// 再生開始
		public void play()
		{
			playStartTime = NanoClock.Now;
			if (NDirectSound.Play(dsBuffer) != 0)
				soundDeviceSettingChanged = true;
		}

		// 再生位置を進め、空いたところへパケットを書き込む
		public void sync()
		{
			uint play_cursor, write_cursor;
			if (NDirectSound.GetCursors(dsBuffer, &play_cursor, &write_cursor) != 0)
			{
				soundDeviceSettingChanged = true;
				return;
			}
			updatePlayPos(play_cursor);
			updateWritablePos(write_cursor);

			// 書き込みが再生に追い越されたら、書き込み可能位置から書き直す
			if (nextWritePos < writablePos)
				nextWritePos = writablePos;

			int unit = (int)getUnitByte();
			// Bytes for one channel's sample: with 16-bit stereo, unit is 4 and this is 2.
			int bytes_per_data = unit / setting.numChannels;
			int left = getLeftSize(play_cursor);
			// Stops when less than one frame of space is left or the queue is empty.
			while (left >= unit && packetList.Count != 0)
			{
				AudioPacket packet = packetList.First.Value;
				if (packet.samplesPerSec != setting.samplesPerSec && packet.samplesPerSec > 0)
				{
					double remain = convSamplingRateRemainValue;
					double offset = convSamplingRateSrcOffset;
					packet.prePacket = System.Threading.Interlocked.Exchange(ref convSamplingRatePrePacket, (AudioPacket)packet.deepCopy());
					AudioPacket converted = packet.convertSamplingRate(setting.samplesPerSec, &remain, &offset);
					convSamplingRateRemainValue = remain;
					convSamplingRateSrcOffset = offset;
					// The converted packet replaces the head, so a partly written packet resumes
					// on the next tick without being converted again.
					packetList.First.Value = converted;
					packet.Dispose();
					packet = converted;
				}

				// Counted in channel samples: with 1000 free bytes, a unit of 4 and 2 channels,
				// that is 500, capped by what the packet still holds, so 300 left writes 600
				// bytes.
				int data_count = Math.Min(left / unit * setting.numChannels, packet.unsoundedDataCount);
				if (data_count > 0)
				{
					void* part1;
					void* part2;
					uint size1, size2;
					uint bytes = (uint)(data_count * bytes_per_data);
					// Lock can split the region at the buffer end; part2 then holds the wrapped
					// rest.
					NDirectSound.Lock(dsBuffer, (uint)(nextWritePos % dsBufferSize), bytes, &part1, &size1, &part2, &size2);
					packet.soundData(part1, (int)size1, (int)size1 / bytes_per_data, setting.bitPerSample);
					if (part2 != null)
						packet.soundData(part2, (int)size2, (int)size2 / bytes_per_data, setting.bitPerSample);
					NDirectSound.Unlock(dsBuffer, part1, size1, part2, size2);

					// Positions grow without wrapping; only the lock offset is taken modulo the
					// buffer size.
					nextWritePos += bytes;
					lastWrotePos = nextWritePos;
					left -= (int)bytes;
				}

				if (packet.unsoundedDataCount <= 0)
				{
					packetList.RemoveFirst();
					packet.Dispose();
				}
				else if (data_count <= 0)
				{
					break;
				}
			}

			// 書いた音の先は無音にしておく
			isSoundPlaying();
		}

		// 書き込み位置を再生位置の先へ戻し、残っている音を消す
		public void reset()
		{
			uint play_cursor, write_cursor;
			if (NDirectSound.GetCursors(dsBuffer, &play_cursor, &write_cursor) != 0)
			{
				soundDeviceSettingChanged = true;
				return;
			}
			updatePlayPos(play_cursor);
			updateWritablePos(write_cursor);

			// Writing restarts at the write cursor, so audio queued ahead of it is discarded. The
			// conversion state returns to its constructor values.
			nextWritePos = writablePos;
			lastWrotePos = nextWritePos;
			convSamplingRateRemainValue = 0;
			convSamplingRateSrcOffset = -1;
			convSamplingRatePrePacket = null;

			// 書き込み可能位置から再生位置の手前までを無音に
			uint ahead = (write_cursor >= play_cursor) ? write_cursor - play_cursor : write_cursor + (uint)dsBufferSize - play_cursor;
			fillSilence(write_cursor, (uint)dsBufferSize - ahead);
		}

		// offset から size バイトを無音で埋める
		public void fillSilence(uint offset, uint size)
		{
			if (dsBuffer == null || dsBufferSize <= 0)
				return;
			// Clamped to the buffer size and rounded down to whole frames; a size that rounds to
			// zero returns early.
			size = Math.Min(size, (uint)dsBufferSize);
			size -= size % getUnitByte();
			if (size == 0)
				return;
			// 8-bit PCM is unsigned with silence at 0x80; wider formats are signed with silence at
			// 0.
			byte silence = (byte)(setting.bitPerSample == 8 ? 0x80 : 0);
			void* part1;
			void* part2;
			uint size1, size2;
			NDirectSound.Lock(dsBuffer, offset % (uint)dsBufferSize, size, &part1, &size1, &part2, &size2);
			for (uint i = 0; i < size1; ++i)
				((byte*)part1)[i] = silence;
			for (uint i = 0; i < size2; ++i)
				((byte*)part2)[i] = silence;
			NDirectSound.Unlock(dsBuffer, part1, size1, part2, size2);
		}

		// 終了時はリソースを解放する。
		void 終了時はリソースを解放する()
		{
			// The buffer is stopped before it is released, then the queued packets are disposed.
			if (dsBuffer != null)
			{
				NDirectSound.Stop(dsBuffer);
				NDirectSound.Release(dsBuffer);
				dsBuffer = null;
			}

			LinkedList<AudioPacket> pl = packetList;
			if (pl != null)
			{
				foreach (AudioPacket packet in pl)
				{
					packet.Dispose();
				}
				pl.Clear();
			}

			sourceGraphValue = null;
		}
	}
}
