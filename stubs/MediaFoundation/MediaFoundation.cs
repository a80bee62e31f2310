/*
 * Stand-in for Media Foundation (mfplat / mfreadwrite: start-up and shutdown, the source reader),
 * as 006's decoder calls it; the outside framework is not here. MFStartup and MFShutdown keep a
 * start-up count; a source reader needs MF started. The reader opens the files stubs/MediaFiles
 * reads (what the export encoders write); any other file is an unsupported byte stream. It hands
 * out each stream's native format, takes the output format asked for (a video format name, or
 * 16-bit PCM for audio) and gives back each stream's samples in turn from the current position,
 * converted to that format, with their time and duration (100 ns), then the end of the stream.
 * Readers are handed out as pointers to GC handles; calls answer an HRESULT.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

internal static unsafe partial class MFNativeMethods
{
	public const int S_OK = 0;
	public const int E_POINTER = unchecked((int)0x80004003);
	public const int MF_E_PLATFORM_NOT_INITIALIZED = unchecked((int)0xC00D36B0);
	public const int MF_E_INVALIDSTREAMNUMBER = unchecked((int)0xC00D36B3);
	public const int MF_E_INVALIDMEDIATYPE = unchecked((int)0xC00D36B4);
	public const int MF_E_UNSUPPORTED_BYTESTREAM_TYPE = unchecked((int)0xC00D36C4);
	public const uint MFSTARTUP_LITE = 1;
	public const int MF_SOURCE_READERF_ENDOFSTREAM = 2;

	static int startups;

	/// <summary>A stream's format: video size, rate and format name, or audio channels, rate, bits.</summary>
	internal struct MediaType
	{
		public bool Video;
		public int Width, Height;
		public double FramesPerSecond;
		public string Subtype;
		public int Channels, SamplesPerSec, BitsPerSample;
	}

	sealed class SourceReader
	{
		public SampleFile File;
		public MediaType[] Output;
		public int[] Next;
	}

	public static int MFStartup(uint version, uint flags)
	{
		startups++;
		return S_OK;
	}

	public static int MFShutdown()
	{
		if (startups > 0)
		{
			startups--;
		}
		return S_OK;
	}

	static SourceReader get(void* reader)
	{
		return reader == null ? null : GCHandle.FromIntPtr((IntPtr)reader).Target as SourceReader;
	}

	/// <summary>MFCreateSourceReaderFromURL.</summary>
	public static int MFCreateSourceReaderFromURL(string url, void** reader)
	{
		*reader = null;
		if (startups == 0)
		{
			return MF_E_PLATFORM_NOT_INITIALIZED;
		}
		SampleFile file;
		try
		{
			file = SampleFile.Open(url);
		}
		catch (System.IO.IOException)
		{
			file = null;
		}
		if (file == null)
		{
			return MF_E_UNSUPPORTED_BYTESTREAM_TYPE;
		}
		SourceReader r = new SourceReader { File = file, Output = new MediaType[file.Streams.Count], Next = new int[file.Streams.Count] };
		for (int i = 0; i < file.Streams.Count; i++)
		{
			fill(file.Streams[i], ref r.Output[i]);
		}
		*reader = (void*)GCHandle.ToIntPtr(GCHandle.Alloc(r));
		return S_OK;
	}

	static void fill(SampleFile.Stream s, ref MediaType type)
	{
		type = new MediaType { Video = s.Video, Width = s.Width, Height = s.Height, FramesPerSecond = s.FramesPerSecond, Subtype = s.Format, Channels = s.Channels, SamplesPerSec = s.SamplesPerSec, BitsPerSample = s.BitsPerSample };
	}

	/// <summary>IMFSourceReader::GetNativeMediaType (the stream's format in the file).</summary>
	public static int GetNativeMediaType(void* reader, int stream, MediaType* type)
	{
		SourceReader r = get(reader);
		if (r == null)
		{
			return E_POINTER;
		}
		if (stream < 0 || stream >= r.File.Streams.Count)
		{
			return MF_E_INVALIDSTREAMNUMBER;
		}
		MediaType t = default(MediaType);
		fill(r.File.Streams[stream], ref t);
		*type = t;
		return S_OK;
	}

	/// <summary>
	/// IMFSourceReader::SetCurrentMediaType: a video stream takes any format SampleFile converts
	/// to, an audio stream 16-bit PCM of its own rate and channels.
	/// </summary>
	public static int SetCurrentMediaType(void* reader, int stream, MediaType* type)
	{
		SourceReader r = get(reader);
		if (r == null)
		{
			return E_POINTER;
		}
		if (stream < 0 || stream >= r.File.Streams.Count)
		{
			return MF_E_INVALIDSTREAMNUMBER;
		}
		SampleFile.Stream s = r.File.Streams[stream];
		if (type->Video != s.Video
			|| (s.Video && SampleFile.FrameSize(type->Subtype, s.Width, s.Height) == 0)
			|| (!s.Video && (type->BitsPerSample != 16 || s.BitsPerSample != 16)))
		{
			return MF_E_INVALIDMEDIATYPE;
		}
		MediaType t = *type;
		fill(s, ref r.Output[stream]);
		r.Output[stream].Subtype = t.Subtype;
		return S_OK;
	}

	/// <summary>The duration of the presentation (MF_PD_DURATION), 100 ns.</summary>
	public static int GetDuration(void* reader, long* duration)
	{
		SourceReader r = get(reader);
		if (r == null)
		{
			return E_POINTER;
		}
		*duration = r.File.Duration;
		return S_OK;
	}

	/// <summary>IMFSourceReader::SetCurrentPosition: each stream goes on from the sample at time.</summary>
	public static int SetCurrentPosition(void* reader, long time)
	{
		SourceReader r = get(reader);
		if (r == null)
		{
			return E_POINTER;
		}
		lock (r)
		{
			for (int i = 0; i < r.Next.Length; i++)
			{
				r.Next[i] = SampleFile.Find(r.File.Streams[i], time);
			}
		}
		return S_OK;
	}

	/// <summary>
	/// IMFSourceReader::ReadSample (synchronous): the stream's next sample in its output format,
	/// or the end-of-stream flag and no data.
	/// </summary>
	public static int ReadSample(void* reader, int stream, int* flags, long* time, long* duration, out byte[] data)
	{
		data = null;
		SourceReader r = get(reader);
		if (r == null)
		{
			return E_POINTER;
		}
		if (stream < 0 || stream >= r.File.Streams.Count)
		{
			return MF_E_INVALIDSTREAMNUMBER;
		}
		SampleFile.Stream s = r.File.Streams[stream];
		SampleFile.Entry e;
		lock (r)
		{
			if (r.Next[stream] >= s.Entries.Count)
			{
				*flags = MF_SOURCE_READERF_ENDOFSTREAM;
				return S_OK;
			}
			e = s.Entries[r.Next[stream]++];
		}
		*flags = 0;
		*time = e.Start;
		*duration = e.Stop - e.Start;
		data = r.File.Read(e);
		if (s.Video)
		{
			data = SampleFile.Convert(data, s.Format, r.Output[stream].Subtype, s.Width, s.Height);
		}
		return S_OK;
	}

	public static uint Release(void* reader)
	{
		SourceReader r = get(reader);
		if (r != null)
		{
			GCHandle.FromIntPtr((IntPtr)reader).Free();
		}
		return 0;
	}
}
