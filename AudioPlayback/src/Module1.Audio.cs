/*
 * The engine's own native audio helpers: the audio heap (MemAlloc / MemFree / MemCopy, also reached
 * as CrtMemory and AudioHeapAlloc), conversion of the internal 32-bit samples to 8/16/32-bit PCM, and the
 * low-pass filter that AudioPacket.execLPF runs.
 *
 * Internal samples are signed 32-bit, full scale, interleaved by channel (no offset, no swap).
 */
using System;
using System.Runtime.InteropServices;

unsafe partial class Module1 {
	#region audio heap
	internal static void* MemAlloc(uint size)
	{
		// A zero-size request still gets a block of its own, so it can be freed like any other.
		return Marshal.AllocHGlobal((IntPtr)(long)(size == 0u ? 1u : size)).ToPointer();
	}

	internal static void MemFree(void* memory)
	{
		if (memory != null)
			Marshal.FreeHGlobal((IntPtr)memory);
	}

	/// <summary>
	/// Copies count bytes into a destination of dst_size bytes; a copy that does not fit is an
	/// error, not a truncation.
	/// </summary>
	internal static void MemCopy(void* dst, uint dst_size, void* src, uint count)
	{
		if (count == 0u)
			return;
		if (dst == null || src == null)
			throw new ArgumentNullException(dst == null ? "dst" : "src");
		if (count > dst_size)
			throw new ArgumentOutOfRangeException("count", "copy larger than its destination");
		Buffer.MemoryCopy(src, dst, dst_size, count);
	}

	/// <summary>Allocates from the audio heap (CoreAudioBuffer's scratch buffers).</summary>
	internal static void* AudioHeapAlloc(uint size)
	{
		return MemAlloc(size);
	}
	#endregion

	#region PCM conversion
	// Each converts count internal samples, as many as fit in dst_size bytes, rounding to the
	// nearest step of the smaller format and clipping at its full scale.

	static int RoundShift(int value, int shift, int min, int max)
	{
		long v = ((long)value + (1L << (shift - 1))) >> shift;
		if (v > max) return max;
		if (v < min) return min;
		return (int)v;
	}

	internal static void ConvertToPCM16(void* dst, int dst_size, int* src, int count)
	{
		short* d = (short*)dst;
		int n = Math.Min(count, dst_size / 2);
		for (int i = 0; i < n; ++i)
			d[i] = (short)RoundShift(src[i], 16, short.MinValue, short.MaxValue);
	}

	/// <summary>Unsigned 8-bit: silence is 128.</summary>
	internal static void ConvertToPCM8(void* dst, int dst_size, int* src, int count)
	{
		byte* d = (byte*)dst;
		int n = Math.Min(count, dst_size);
		for (int i = 0; i < n; ++i)
			d[i] = (byte)(RoundShift(src[i], 24, sbyte.MinValue, sbyte.MaxValue) + 128);
	}

	/// <summary>Signed 8-bit: silence is 0.</summary>
	internal static void ConvertToPCMS8(void* dst, int dst_size, int* src, int count)
	{
		sbyte* d = (sbyte*)dst;
		int n = Math.Min(count, dst_size);
		for (int i = 0; i < n; ++i)
			d[i] = (sbyte)RoundShift(src[i], 24, sbyte.MinValue, sbyte.MaxValue);
	}

	internal static void ConvertToPCM32(void* dst, int dst_size, int* src, int count)
	{
		int n = Math.Min(count, dst_size / 4);
		if (n > 0)
			Buffer.MemoryCopy(src, dst, dst_size, (long)n * 4);
	}
	#endregion

	#region low-pass filter
	const int LpfHalfTaps = 32;

	/// <summary>
	/// Windowed-sinc (Blackman) FIR low-pass, unity gain at DC, normalized cutoff in cycles per
	/// sample (below 0.5). The taps reach into the previous and next packets so that packet edges
	/// join without a click; with no neighbour the edge sample is held. With src_blend the result
	/// is the mean of the source and the filtered signal (half the cut). All counts are data
	/// counts (samples × channels), interleaved by channel.
	/// </summary>
	internal static void filterLPF(int* dst, int dst_count, int* src, int src_count,
		int* prev, int prev_count, int* next, int next_count,
		int num_channels, double cutoff, [MarshalAs(UnmanagedType.U1)] bool src_blend)
	{
		if (num_channels <= 0)
			return;
		int taps = 2 * LpfHalfTaps + 1;
		double* h = stackalloc double[taps];
		double sum = 0.0;
		for (int k = 0; k < taps; ++k) {
			int m = k - LpfHalfTaps;
			double sinc = m == 0 ? 2.0 * cutoff : Math.Sin(2.0 * Math.PI * cutoff * m) / (Math.PI * m);
			double w = 0.42 - 0.5 * Math.Cos(2.0 * Math.PI * k / (taps - 1)) + 0.08 * Math.Cos(4.0 * Math.PI * k / (taps - 1));
			h[k] = sinc * w;
			sum += h[k];
		}
		for (int k = 0; k < taps; ++k)
			h[k] /= sum;

		int frames = Math.Min(dst_count, src_count) / num_channels;
		int src_frames = src_count / num_channels;
		int prev_frames = prev == null ? 0 : prev_count / num_channels;
		int next_frames = next == null ? 0 : next_count / num_channels;
		for (int i = 0; i < frames; ++i) {
			for (int c = 0; c < num_channels; ++c) {
				double acc = 0.0;
				for (int k = 0; k < taps; ++k) {
					int j = i + k - LpfHalfTaps;
					int x;
					if (j < 0) {
						x = -j <= prev_frames ? prev[(prev_frames + j) * num_channels + c] : src[c];
					} else if (j >= src_frames) {
						x = j - src_frames < next_frames ? next[(j - src_frames) * num_channels + c] : src[(src_frames - 1) * num_channels + c];
					} else {
						x = src[j * num_channels + c];
					}
					acc += h[k] * x;
				}
				int s = src[i * num_channels + c];
				double y = src_blend ? (acc + s) * 0.5 : acc;
				if (y > int.MaxValue) y = int.MaxValue;
				else if (y < int.MinValue) y = int.MinValue;
				dst[i * num_channels + c] = (int)Math.Round(y);
			}
		}
	}
	#endregion
}
