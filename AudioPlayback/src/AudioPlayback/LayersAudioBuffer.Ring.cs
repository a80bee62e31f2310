/*
 * Moves interleaved int samples into and out of a ring held in bufferSamples, with each call made
 * under enter() and exit(). writeBuffer grows the ring until the data fits and then advances
 * wrotePosition. readBuffer takes what is stored, pads the rest with zeros and advances
 * readPosition. Both refresh audioPacket.sampleCount afterwards.
 */
using System;

namespace AudioPlayback
{
	public partial class LayersAudioBuffer
	{
		#region リングバッファの読み書き
		/// <summary>
		/// data_count 個のデータをリングに書き込む。空きが足りなければバッファを拡張する
		/// (書き込み位置が読み出し位置に追いつくと空と区別できないので、空きは常に 1 以上残す)。
		/// </summary>
		public unsafe void writeBuffer(int* data, int data_count)
		{
			if (data_count <= 0)
				return;
			try
			{
				enter();

				// The test uses >= so that at least one slot stays free after the write; for
				// example, 8 free slots and 8 ints to write still expands.
				while (data_count >= restWritableDataCount)
				{
					// 拡張は中身を読み出して書き戻すので、累積カウンタは拡張の前の値に戻す
					long sounded = soundedDataCount;
					long wrote = cumulativeDataCount;
					expand(ExtendBufferCount);
					soundedDataCount = sounded;
					cumulativeDataCount = wrote;
				}

				// The copy splits at the ring end: with 3 slots left before the end and 5 ints to
				// write, 3 go there and 2 wrap to ringStartPosition.
				int first = Math.Min(data_count, restWritableDataCountToRingEnd);
				Buffer.MemoryCopy(data, bufferSamples + wrotePosition, (long)first * sizeof(int), (long)first * sizeof(int));
				if (data_count > first)
				{
					Buffer.MemoryCopy(data + first, bufferSamples + ringStartPosition, (long)(data_count - first) * sizeof(int), (long)(data_count - first) * sizeof(int));
				}
				wrotePosition = (wrotePosition + data_count) % ringEndPosition;

				cumulativeDataCount += data_count;
				// This counts frames, not ints: 10 readable ints over 2 channels gives 5.
				audioPacket.sampleCount = restReadableDataCount / audioPacket.numChannels;
			}
			finally
			{
				exit();
			}
		}

		/// <summary>
		/// data_count 個のデータをリングから読み出す。溜まっている分が足りなければ残りは無音(0)。
		/// </summary>
		/// <returns>リングから実際に読み出したデータ数</returns>
		public unsafe int readBuffer(int* data, int data_count)
		{
			if (data_count <= 0)
				return 0;
			try
			{
				enter();

				int count = Math.Min(data_count, restReadableDataCount);
				int first = Math.Min(count, restReadableDataCountToRingEnd);
				Buffer.MemoryCopy(bufferSamples + readPosition, data, (long)data_count * sizeof(int), (long)first * sizeof(int));
				if (count > first)
				{
					Buffer.MemoryCopy(bufferSamples + ringStartPosition, data + first, (long)(data_count - first) * sizeof(int), (long)(count - first) * sizeof(int));
				}
				// Fills the shortfall with silence, so the caller always gets data_count values.
				for (int i = count; i < data_count; ++i)
				{
					data[i] = 0;
				}
				if (count > 0)
				{
					readPosition = (readPosition + count) % ringEndPosition;
				}

				soundedDataCount += count;
				audioPacket.sampleCount = restReadableDataCount / audioPacket.numChannels;
				return count;
			}
			finally
			{
				exit();
			}
		}
		#endregion
	}
}
