/*
 * The rest of the Media Foundation decoder back end: whether Media Foundation can be used, the
 * media info of a file, opening a file through the source reader (video as YV12 into a native
 * frame buffer, audio as 16-bit PCM into an audio deque, each on its own thread), frame requests
 * with seeking, the busy test, handing out audio packets, and the release of all of it. The
 * native frame buffer keeps the frame's start and stop (long, ns) at 0 and 8, its byte count at 16
 * and its bytes from 24; the string helpers keep a heap copy of the text at 0.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using AudioPlayback;
using MediaEncoders;

public partial class MediaFoundation
{
	/// <summary>
	/// Whether Media Foundation starts here: once started it is; otherwise a light start-up is
	/// tried and undone.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	public static bool IsAvailable()
	{
		if (IsStarted)
		{
			return true;
		}
		if (MFNativeMethods.MFStartup(131184u, MFNativeMethods.MFSTARTUP_LITE) < 0)
		{
			return false;
		}
		MFNativeMethods.MFShutdown();
		return true;
	}
}

public partial class MediaDecoder
{
	/// <summary>Audio kept ahead of the requested time, and the frame time used without video.</summary>
	const long AudioLead = 500000000L;
	const long DefaultFrameTime = 33366667L;

	readonly object readerLock = new object();
	int audioRate;
	int audioChannels;
	bool audioEnded;

	/// <summary>
	/// The file's media info from its streams, or null when Media Foundation cannot read it.
	/// </summary>
	public static unsafe ValueType GetMediaInfo(string path)
	{
		void* reader;
		if (MFNativeMethods.MFCreateSourceReaderFromURL(path, &reader) < 0)
		{
			return null;
		}
		try
		{
			MediaInfo info = new MediaInfo();
			info.FilePath = path;
			info.Creator = "Media Foundation";
			long duration;
			MFNativeMethods.GetDuration(reader, &duration);
			info.Duration = duration * 100;
			MFNativeMethods.MediaType type;
			for (int i = 0; MFNativeMethods.GetNativeMediaType(reader, i, &type) >= 0; i++)
			{
				if (type.Video && !info.HasVisual)
				{
					info.HasVisual = true;
					info.Width = info.OriginalWidth = type.Width;
					info.Height = info.OriginalHeight = type.Height;
					int gcd = MediaInfo.GetGCD(type.Width, type.Height);
					info.AspectRatioX = gcd == 0 ? 0 : type.Width / gcd;
					info.AspectRatioY = gcd == 0 ? 0 : type.Height / gcd;
					info.OneFrameTime = type.FramesPerSecond > 0 ? (long)(1e9 / type.FramesPerSecond) : 0;
					info.videoStreamType = VideoStreamType.Other;
				}
				else if (!type.Video && !info.HasAudio)
				{
					info.HasAudio = true;
					info.audioStreamType = AudioStreamType.Other;
				}
			}
			if (!info.HasVisual)
			{
				info.videoStreamType = VideoStreamType.None;
			}
			if (!info.HasAudio)
			{
				info.audioStreamType = AudioStreamType.None;
			}
			return info;
		}
		finally
		{
			MFNativeMethods.Release(reader);
		}
	}

	static void check(int hr, string what)
	{
		if (hr < 0)
		{
			throw new CriticalError("failed to " + what + " hr=0x" + hr.ToString("X"));
		}
	}

	/// <summary>
	/// Opens the source (firstOption: video wanted, secondOption: audio wanted), positions it at
	/// start_time (ns) and starts the video and audio threads.
	/// </summary>
	public unsafe void Open(long start_time)
	{
		MediaInfo info = (MediaInfo)source;
		void* reader;
		check(MFNativeMethods.MFCreateSourceReaderFromURL(info.FilePath, &reader), "MFCreateSourceReaderFromURL()");
		decoder = (NativeDecoderHandle*)reader;
		videoStreamIndex = -1;
		audioStreamIndex = -1;
		MFNativeMethods.MediaType type;
		for (int i = 0; MFNativeMethods.GetNativeMediaType(reader, i, &type) >= 0; i++)
		{
			if (type.Video && firstOption && videoStreamIndex < 0)
			{
				type.Subtype = "YV12";
				check(MFNativeMethods.SetCurrentMediaType(reader, i, &type), "SetCurrentMediaType(video)");
				colorFormat = ColorFmt.YV12;
				videoStreamIndex = i;
			}
			else if (!type.Video && secondOption && audioStreamIndex < 0)
			{
				type.BitsPerSample = 16;
				check(MFNativeMethods.SetCurrentMediaType(reader, i, &type), "SetCurrentMediaType(audio)");
				audioStreamIndex = i;
				audioState = new AudioState();
				audioState.Decoder = decoder;
				audioRate = type.SamplesPerSec;
				audioChannels = type.Channels;
				audioState.Queue = new AudioDequeManaged(type.SamplesPerSec * type.Channels * 2, (uint)type.SamplesPerSec, (uint)type.Channels);
				audioState.dataReady = new AutoResetEvent(false);
			}
		}
		if (HasVideo)
		{
			videoState = new VideoState();
			videoState.Decoder = decoder;
			videoState.frameReady = new AutoResetEvent(false);
			videoState.Frame = (NativeFrameHandle*)Marshal.AllocHGlobal(24 + info.Width * info.Height * 3 / 2);
			*(int*)((byte*)videoState.Frame + 16) = 0;
		}
		firstState = true;
		seek(start_time);
		if (HasVideo)
		{
			videoState.Active = true;
			videoThread = new Thread(videoThreadFunc);
			videoThread.IsBackground = true;
			videoThread.Start();
		}
		if (HasAudio)
		{
			audioState.Active = true;
			audioThread = new Thread(audioThreadFunc);
			audioThread.IsBackground = true;
			audioThread.Start();
		}
	}

	long frameTime
	{
		get
		{
			long t = ((MediaInfo)source).OneFrameTime;
			return t > 0 ? t : DefaultFrameTime;
		}
	}

	// under readerLock: every stream goes on from time; the frame and queued audio are dropped
	unsafe void seek(long time)
	{
		lock (readerLock)
		{
			MFNativeMethods.SetCurrentPosition(decoder, time / 100);
			firstTimestamp = time;
			secondTimestamp = time;
			if (videoState != null)
			{
				*(int*)((byte*)videoState.Frame + 16) = 0;
				videoState.Timestamp = time;
				thirdState = false;
			}
			if (audioState != null)
			{
				audioState.Queue.clear();
				audioState.Timestamp = time;
				audioEnded = false;
			}
		}
	}

	/// <summary>
	/// Asks for the frame at render_time (ns): a seek, or a jump the decoder should not read
	/// through, repositions the source first; both threads are then woken.
	/// </summary>
	public void RequestFrame([MarshalAs(UnmanagedType.U1)] bool is_seeked, [MarshalAs(UnmanagedType.U1)] bool is_playing, TimeRemapState time_remap_state, long render_time)
	{
		secondState = is_playing;
		if (is_seeked || TimeRemapHelper.shouldSeek(render_time, firstTimestamp))
		{
			seek(render_time);
		}
		else
		{
			lock (readerLock)
			{
				firstTimestamp = render_time;
			}
		}
		if (videoState != null)
		{
			videoState.frameReady.Set();
		}
		if (audioState != null)
		{
			audioState.dataReady.Set();
		}
	}

	unsafe bool frameNeeded
	{
		get
		{
			byte* frame = (byte*)videoState.Frame;
			return !thirdState && (*(int*)(frame + 16) == 0 || *(long*)(frame + 8) <= firstTimestamp);
		}
	}

	long audioEnd
	{
		get
		{
			return audioState.Timestamp + (long)audioState.Queue.getCount() * 1000000000L / ((long)audioRate * audioChannels);
		}
	}

	bool audioNeeded(long lead)
	{
		return !audioEnded && audioEnd < firstTimestamp + frameTime + lead;
	}

	/// <summary>
	/// Busy while the frame for the requested time, or the audio up to one frame past it, is not
	/// decoded yet and its stream has not ended.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	public bool IsBusy()
	{
		if (errorCode < 0)
		{
			throw new CriticalError("Media Foundation decoding failed hr=0x" + errorCode.ToString("X"));
		}
		lock (readerLock)
		{
			return (videoState != null && frameNeeded) || (audioState != null && audioNeeded(0));
		}
	}

	unsafe void videoThreadFunc()
	{
		while (!videoState.stopRequested)
		{
			lock (readerLock)
			{
				if (frameNeeded)
				{
					int flags;
					long time, duration;
					byte[] data;
					errorCode = MFNativeMethods.ReadSample(decoder, videoStreamIndex, &flags, &time, &duration, out data);
					if (errorCode < 0 || (flags & MFNativeMethods.MF_SOURCE_READERF_ENDOFSTREAM) != 0)
					{
						thirdState = true;
					}
					else
					{
						byte* frame = (byte*)videoState.Frame;
						*(long*)frame = time * 100;
						*(long*)(frame + 8) = (time + duration) * 100;
						int size = Math.Min(data.Length, ((MediaInfo)source).Width * ((MediaInfo)source).Height * 3 / 2);
						Marshal.Copy(data, 0, (IntPtr)(frame + 24), size);
						*(int*)(frame + 16) = size;
						videoState.Timestamp = time * 100;
						videoState.FrameIndex++;
						counter++;
					}
					continue;
				}
			}
			videoState.frameReady.WaitOne(100);
		}
	}

	unsafe void audioThreadFunc()
	{
		while (audioState.Active)
		{
			lock (readerLock)
			{
				if (audioNeeded(AudioLead) && audioState.Queue.getEmptyCount() > 0)
				{
					int flags;
					long time, duration;
					byte[] data;
					errorCode = MFNativeMethods.ReadSample(decoder, audioStreamIndex, &flags, &time, &duration, out data);
					if (errorCode < 0 || (flags & MFNativeMethods.MF_SOURCE_READERF_ENDOFSTREAM) != 0)
					{
						audioEnded = true;
					}
					else
					{
						if (audioState.Queue.getCount() == 0)
						{
							audioState.Timestamp = time * 100;
						}
						fixed (byte* pcm = data)
						{
							audioState.Queue.pushBack((short*)pcm, data.Length / 2);
						}
					}
					continue;
				}
			}
			audioState.dataReady.WaitOne(100);
		}
	}

	// the queued samples (all channels) from the queue's start up to one frame past the request
	int audioPacketCount
	{
		get
		{
			long wanted = (firstTimestamp + frameTime - audioState.Timestamp) * audioRate / 1000000000L * audioChannels;
			return (int)Math.Min(audioState.Queue.getCount(), Math.Max(wanted, 0));
		}
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public bool HasAudioPacket()
	{
		lock (readerLock)
		{
			return audioState != null && audioPacketCount > 0;
		}
	}

	/// <summary>
	/// The queued audio up to one frame past the requested time, stamped with its start.
	/// </summary>
	public AudioPacket PopAudioPacket()
	{
		lock (readerLock)
		{
			int count = audioPacketCount;
			if (count <= 0)
			{
				return null;
			}
			AudioPacket packet = audioState.Queue.popAudioPacket(count);
			packet.timeStamp = audioState.Timestamp;
			audioState.Timestamp += count / audioChannels * 1000000000L / audioRate;
			audioState.dataReady.Set();
			return packet;
		}
	}

	/// <summary>
	/// Uploads the latest decoded frame into the YV12 texture set; false when there is none yet.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool TransferFrame(PlanerYUVTextureSetYV textures)
	{
		lock (readerLock)
		{
			byte* frame = (byte*)videoState.Frame;
			if (*(int*)(frame + 16) == 0)
			{
				return false;
			}
			int width = ((MediaInfo)source).Width;
			textures.transferYV12((sbyte*)(frame + 24), width, width / 2, ((MediaInfo)source).Height);
			return true;
		}
	}

	/// <summary>
	/// Stops both threads and lets go of the frame buffer, the audio queue and the source reader.
	/// </summary>
	private unsafe void ReleaseResources()
	{
		if (videoState != null)
		{
			videoState.stopRequested = true;
			videoState.frameReady.Set();
		}
		if (audioState != null)
		{
			audioState.Active = false;
			audioState.dataReady.Set();
		}
		if (videoThread != null)
		{
			videoThread.Join();
			videoThread = null;
		}
		if (audioThread != null)
		{
			audioThread.Join();
			audioThread = null;
		}
		if (videoState != null)
		{
			Marshal.FreeHGlobal((IntPtr)videoState.Frame);
			videoState.Frame = null;
			videoState.Active = false;
			videoState = null;
		}
		if (audioState != null)
		{
			audioState.Queue.Dispose();
			audioState = null;
		}
		if (decoder != null)
		{
			MFNativeMethods.Release(decoder);
			decoder = null;
		}
		firstState = false;
	}
}

/// <summary>The decoder's native string and copy helpers.</summary>
internal static unsafe partial class MFNativeMethods
{
	public static void Clear(NativeContextHandle* text)
	{
		Marshal.FreeHGlobal(*(IntPtr*)text);
		*(IntPtr*)text = IntPtr.Zero;
	}

	public static void Assign(NativeContextHandle* text, sbyte* value)
	{
		*(IntPtr*)text = Marshal.StringToHGlobalAnsi(new string(value));
	}

	public static void Clear(NativeStringHandle* text)
	{
		Marshal.FreeHGlobal(*(IntPtr*)text);
		*(IntPtr*)text = IntPtr.Zero;
	}

	public static void Assign(NativeStringHandle* text, char* value)
	{
		*(IntPtr*)text = Marshal.StringToHGlobalUni(new string(value));
	}

	public static void Copy(NativeStructHelper* left, NativeStructHelper* right)
	{
		*left = *right;
	}

	public static void Copy(PointerPairHelper* left, PointerPairHelper* right)
	{
		*left = *right;
	}
}

internal struct NativeDecoderHandle { }
internal struct NativeSinkHandle { }
internal struct NativeFrameHandle { }
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct NativeContextHandle { }
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct NativeStringHandle { }
