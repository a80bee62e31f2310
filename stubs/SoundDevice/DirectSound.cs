/*
 * Stand-in for DirectSound (the sound device object and its looping secondary sound buffers; an
 * outside library with a device behind it). A buffer accepts the PCM format it is created with and
 * keeps the bytes written into it. Once playing, its play cursor advances with the clock at the
 * format's byte rate, whole sample frames at a time, wrapping at the buffer's end; the bytes it
 * passes are handed to the device (SoundEndpoint). The write cursor runs a little ahead of the
 * play cursor, as on a device. Calls answer 0 (success); the device needs the window it
 * cooperates with, and a null one is refused (DSERR_INVALIDPARAM), as SetCooperativeLevel does.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using AudioPlayback;

internal static unsafe class NDirectSound
{
	sealed class Device { }

	sealed class SoundBuffer
	{
		public AudioSetting format;
		public byte* ring;
		public int size;
		public bool playing;
		public readonly Stopwatch clock = new Stopwatch();
		public long playedBytes;        // bytes passed by the play cursor since creation
		public long clockBaseBytes;     // playedBytes when the clock last started

		public int blockAlign
		{
			get { return format.numChannels * format.bitPerSample / 8; }
		}

		// Moves the play cursor to the clock, handing what it passes to the device.
		public void advance()
		{
			if (!playing)
				return;
			long bytes_per_sec = (long)format.samplesPerSec * blockAlign;
			long now = clockBaseBytes + clock.ElapsedTicks * bytes_per_sec / Stopwatch.Frequency / blockAlign * blockAlign;
			while (playedBytes < now) {
				int pos = (int)(playedBytes % size);
				int n = (int)Math.Min(now - playedBytes, size - pos);
				SoundEndpoint.Receive(format, ring + pos, n);
				playedBytes += n;
			}
		}
	}

	/// <summary>How far the write cursor runs ahead of the play cursor.</summary>
	const int WriteAheadMilliseconds = 15;

	public static int Create(DirectSoundDevice** device, WindowHandle* hwnd)
	{
		if (hwnd == null)
			return unchecked((int)0x80070057);
		*device = (DirectSoundDevice*)SoundEndpoint.NewHandle(new Device());
		return 0;
	}

	public static void Release(DirectSoundDevice* device)
	{
		if (device != null)
			SoundEndpoint.FreeHandle(device);
	}

	public static int CreateBuffer(DirectSoundDevice* device, AudioSetting format, int size, DirectSoundBuffer** buffer)
	{
		SoundBuffer b = new SoundBuffer();
		b.format = format;
		b.size = size;
		b.ring = (byte*)Marshal.AllocHGlobal(size);
		for (int i = 0; i < size; i++)
			b.ring[i] = 0;
		*buffer = (DirectSoundBuffer*)SoundEndpoint.NewHandle(b);
		return 0;
	}

	public static void Release(DirectSoundBuffer* buffer)
	{
		if (buffer == null)
			return;
		SoundBuffer b = SoundEndpoint.Target<SoundBuffer>(buffer);
		lock (b) {
			b.playing = false;
			Marshal.FreeHGlobal((IntPtr)b.ring);
			b.ring = null;
		}
		SoundEndpoint.FreeHandle(buffer);
	}

	public static int Play(DirectSoundBuffer* buffer)
	{
		SoundBuffer b = SoundEndpoint.Target<SoundBuffer>(buffer);
		lock (b) {
			if (!b.playing) {
				b.playing = true;
				b.clockBaseBytes = b.playedBytes;
				b.clock.Restart();
			}
		}
		return 0;
	}

	public static int Stop(DirectSoundBuffer* buffer)
	{
		SoundBuffer b = SoundEndpoint.Target<SoundBuffer>(buffer);
		lock (b) {
			b.advance();
			b.playing = false;
			b.clock.Stop();
		}
		return 0;
	}

	public static int GetCursors(DirectSoundBuffer* buffer, uint* play_cursor, uint* write_cursor)
	{
		SoundBuffer b = SoundEndpoint.Target<SoundBuffer>(buffer);
		lock (b) {
			b.advance();
			int play = (int)(b.playedBytes % b.size);
			int ahead = b.playing ? (int)((long)b.format.samplesPerSec * WriteAheadMilliseconds / 1000) * b.blockAlign : 0;
			*play_cursor = (uint)play;
			*write_cursor = (uint)((play + ahead) % b.size);
		}
		return 0;
	}

	/// <summary>
	/// Gives the bytes from offset on for writing, as one or two parts (the second from the start
	/// of the buffer when the span wraps).
	/// </summary>
	public static int Lock(DirectSoundBuffer* buffer, uint offset, uint bytes, void** part1, uint* size1, void** part2, uint* size2)
	{
		SoundBuffer b = SoundEndpoint.Target<SoundBuffer>(buffer);
		uint total = Math.Min(bytes, (uint)b.size);
		uint first = Math.Min(total, (uint)b.size - offset);
		*part1 = b.ring + offset;
		*size1 = first;
		*part2 = total > first ? b.ring : null;
		*size2 = total - first;
		return 0;
	}

	public static int Unlock(DirectSoundBuffer* buffer, void* part1, uint size1, void* part2, uint size2)
	{
		return 0;
	}
}
