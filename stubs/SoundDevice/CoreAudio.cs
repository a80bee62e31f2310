/*
 * Stand-in for Core Audio (the shared-mode audio client of the default output device and its
 * render client; an outside library with a device behind it). The client accepts the PCM format it
 * is initialized with and a buffer of the frames asked for. Frames released into the buffer are
 * queued; once started, the device's clock plays them at the format's rate and hands them to the
 * device (SoundEndpoint); the padding is what is still queued. When the clock runs ahead of what
 * was queued, that time passes in silence. Core Audio is there unless the setting
 * MELVIMEX_SOUND_API (environment variable) is "DirectSound". Calls answer 0 (S_OK).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using AudioPlayback;

internal static unsafe class NCoreAudio
{
	public const string Setting = "MELVIMEX_SOUND_API";

	sealed class Client
	{
		public AudioSetting format;
		public uint frames;             // buffer size in frames
		public byte* scratch;           // what GetBuffer hands out, queued by ReleaseBuffer
		public readonly Queue<byte[]> queue = new Queue<byte[]>();
		public int headOffset;          // bytes of the queue's first chunk already played
		public long queued;             // frames released and not yet played
		public bool started;
		public readonly Stopwatch clock = new Stopwatch();
		public long clockFrames;        // device frames counted so far

		public int blockAlign
		{
			get { return format.numChannels * format.bitPerSample / 8; }
		}

		public void advance()
		{
			if (!started)
				return;
			long now = clock.ElapsedTicks * format.samplesPerSec / Stopwatch.Frequency;
			long play = Math.Min(now - clockFrames, queued);
			clockFrames = now;
			long bytes = play * blockAlign;
			while (bytes > 0) {
				byte[] head = queue.Peek();
				int n = (int)Math.Min(bytes, head.Length - headOffset);
				fixed (byte* p = head)
					SoundEndpoint.Receive(format, p + headOffset, n);
				headOffset += n;
				bytes -= n;
				if (headOffset == head.Length) {
					queue.Dequeue();
					headOffset = 0;
				}
			}
			queued -= play;
		}
	}

	sealed class RenderClient
	{
		public Client client;
	}

	public static bool IsAvailable()
	{
		return !string.Equals(Environment.GetEnvironmentVariable(Setting), "DirectSound", StringComparison.OrdinalIgnoreCase);
	}

	public static int Open(CoreAudioClient** client)
	{
		*client = (CoreAudioClient*)SoundEndpoint.NewHandle(new Client());
		return 0;
	}

	public static int Initialize(CoreAudioClient* client, AudioSetting format, uint buffer_milliseconds)
	{
		Client c = SoundEndpoint.Target<Client>(client);
		lock (c) {
			c.format = format;
			c.frames = (uint)((long)format.samplesPerSec * buffer_milliseconds / 1000);
			c.scratch = (byte*)Marshal.AllocHGlobal((int)(c.frames * c.blockAlign));
		}
		return 0;
	}

	public static int GetBufferSize(CoreAudioClient* client, uint* frames)
	{
		*frames = SoundEndpoint.Target<Client>(client).frames;
		return 0;
	}

	public static int OpenRenderClient(CoreAudioClient* client, AudioRenderClient** render)
	{
		RenderClient r = new RenderClient();
		r.client = SoundEndpoint.Target<Client>(client);
		*render = (AudioRenderClient*)SoundEndpoint.NewHandle(r);
		return 0;
	}

	public static int GetQueuedFrames(CoreAudioClient* client, uint* frames)
	{
		Client c = SoundEndpoint.Target<Client>(client);
		lock (c) {
			c.advance();
			*frames = (uint)c.queued;
		}
		return 0;
	}

	/// <summary>Gives room for frames frames (no more than the buffer's free part).</summary>
	public static int GetBuffer(AudioRenderClient* render, uint frames, byte** data)
	{
		Client c = SoundEndpoint.Target<RenderClient>(render).client;
		lock (c) {
			c.advance();
			if (frames > c.frames - c.queued)
				return unchecked((int)0x88890006);     // more than the free part
			*data = c.scratch;
		}
		return 0;
	}

	public static int ReleaseBuffer(AudioRenderClient* render, uint frames)
	{
		Client c = SoundEndpoint.Target<RenderClient>(render).client;
		lock (c) {
			if (frames > 0) {
				byte[] chunk = new byte[frames * c.blockAlign];
				Marshal.Copy((IntPtr)c.scratch, chunk, 0, chunk.Length);
				c.queue.Enqueue(chunk);
				c.queued += frames;
			}
		}
		return 0;
	}

	public static int Start(CoreAudioClient* client)
	{
		Client c = SoundEndpoint.Target<Client>(client);
		lock (c) {
			if (!c.started) {
				c.started = true;
				c.clockFrames = 0;
				c.clock.Restart();
			}
		}
		return 0;
	}

	public static int Stop(CoreAudioClient* client)
	{
		Client c = SoundEndpoint.Target<Client>(client);
		lock (c) {
			c.advance();
			c.started = false;
			c.clock.Stop();
		}
		return 0;
	}

	public static void Release(AudioRenderClient* render)
	{
		if (render != null)
			SoundEndpoint.FreeHandle(render);
	}

	public static void Release(CoreAudioClient* client)
	{
		if (client == null)
			return;
		Client c = SoundEndpoint.Target<Client>(client);
		lock (c) {
			c.started = false;
			if (c.scratch != null)
				Marshal.FreeHGlobal((IntPtr)c.scratch);
			c.scratch = null;
		}
		SoundEndpoint.FreeHandle(client);
	}
}
