/*
 * The part's own DirectShow source for export, and the graph steps the encoders share, over the
 * DirectShow and codec stand-ins. The push source (ExportSource) keeps the stand-in's source filter at 0
 * and its pins at 112 (video, ExportVideoPin) and 120 (audio, rg). A video pin keeps its stand-in pin at 0,
 * the frame rate (double) at 8 and the frames delivered at 16 (the time source that
 * GetNextTimestamps reads), and a frame buffer at 24 of the size at 32: WriteVideoData copies
 * each surface into it and delivers it with the frame's start and stop. An audio pin (the sink
 * WriteSoundData fills) keeps its stand-in pin at 0, channels and rate at 8 and 12, its lock at
 * 268, its event at 316, its 16-bit PCM buffer at 320 of the capacity in bytes at 328, the time
 * of the buffer's first sample at 336, the data count held at 344 and the end flag at 348; its
 * streaming thread hands the buffer on each time the event is set (DeliverSoundData). The
 * Intel encoders' sink keeps graph, source, control and event at 0, 8, 16 and 24.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using MediaEncoders;

internal unsafe partial class Module1
{
	/// <summary>
	/// How long end waits for the writers to finish, in milliseconds.
	/// </summary>
	const int ExportTimeout = 60000;
	/// <summary>
	/// Seconds of audio an audio pin holds between its streaming thread's turns.
	/// </summary>
	const int AudioBufferSeconds = 4;
	const uint ConfigBlockSize = 1024u;

	#region source
	internal static NativePlayerContext* CreateExportGraph()
	{
		void* graph;
		ThrowIfFailed(DShow.CreateFilter("Filter Graph", &graph), "create the filter graph");
		return (NativePlayerContext*)graph;
	}

	/// <summary>
	/// The push source with a video pin for frames of the given size, rate and format when video
	/// is wanted, and an audio pin for 16-bit PCM of the given channels and rate when audio is.
	/// </summary>
	internal static ExportSource* CreateExportSource(NativePlayerContext* graph, bool video, int width, int height, double fps, ColorFmt format, bool audio, int channels, int freq)
	{
		ExportSource* source = (ExportSource*)AllocateZeroed(128u, 1u);
		void* filter = DShow.CreateSource("Export Source");
		*(void**)source = filter;
		ThrowIfFailed(DShow.AddFilter(graph, filter, null), "add the export source");

		if (video)
		{
			ExportVideoPin* pin = (ExportVideoPin*)AllocateZeroed(40u, 1u);
			*(void**)pin = DShow.CreateSourcePin(filter, new DShow.MediaType { Video = true, Width = width, Height = height, Subtype = format.ToString(), FramesPerSecond = fps }, null);
			*(double*)((byte*)pin + 8) = fps;
			*(ExportVideoPin**)((byte*)source + 112) = pin;
		}

		if (audio)
		{
			AudioSink* pin = (AudioSink*)AllocateZeroed(352u, 1u);
			int capacity = channels * freq * 2 * AudioBufferSeconds;
			nint sink = (nint)pin;
			*(int*)((byte*)pin + 8) = channels;
			*(int*)((byte*)pin + 12) = freq;
			*(int*)((byte*)pin + 316) = CreateNativeHandle(0, 0, 0);
			*(nint*)((byte*)pin + 320) = (nint)AllocateHeap((uint)capacity);
			*(int*)((byte*)pin + 328) = capacity;
			*(void**)pin = DShow.CreateSourcePin(filter, new DShow.MediaType { Channels = channels, SamplesPerSec = freq, BitsPerSample = 16 }, () => DeliverSoundData((AudioSink*)sink));
			*(AudioSink**)((byte*)source + 120) = pin;
		}
		return source;
	}

	internal static void* VideoPin(ExportSource* source)
	{
		ExportVideoPin* pin = *(ExportVideoPin**)((byte*)source + 112);
		return null == pin ? null : *(void**)pin;
	}

	internal static void* AudioPin(ExportSource* source)
	{
		AudioSink* pin = *(AudioSink**)((byte*)source + 120);
		return null == pin ? null : *(void**)pin;
	}

	/// <summary>
	/// The end of both streams: the video pin passes it on at once, the audio pin once its
	/// streaming thread has handed on what is left in its buffer.
	/// </summary>
	static void EndOfStreamSource(ExportSource* source)
	{
		void* video = VideoPin(source);
		if (null != video)
		{
			DShow.DeliverEndOfStream(video);
		}
		AudioSink* audio = *(AudioSink**)((byte*)source + 120);
		if (null != audio)
		{
			EnterLock((LockGuard*)((byte*)audio + 268));
			*((byte*)audio + 348) = 1;
			LeaveLock((LockGuard*)((byte*)audio + 268));
			SetEventHandle(*(int*)((byte*)audio + 316));
		}
	}

	static void DestroyExportSource(ExportSource* source)
	{
		ExportVideoPin* video = *(ExportVideoPin**)((byte*)source + 112);
		if (null != video)
		{
			DShow.Release(*(void**)video);
			FreeHeap((void*)*(nint*)((byte*)video + 24));
			FreeHeap(video);
		}
		AudioSink* audio = *(AudioSink**)((byte*)source + 120);
		if (null != audio)
		{
			DShow.Release(*(void**)audio);
			ReleaseLock((LockGuard*)((byte*)audio + 268));
			CloseNativeHandle(*(int*)((byte*)audio + 316));
			FreeHeap((void*)*(nint*)((byte*)audio + 320));
			FreeHeap(audio);
		}
		DShow.Release(*(void**)source);
		FreeHeap(source);
	}

	/// <summary>
	/// Copies the surface (in the format the encoder asked for) into the pin's frame buffer and
	/// delivers it stamped with the next frame's start and stop.
	/// </summary>
	internal static void WriteVideoData(ExportVideoPin* pin, SystemMemorySurface surface)
	{
		int size = surface.GetPixelSize() * surface.Width * surface.Height;
		byte** buffer = (byte**)((byte*)pin + 24);
		if (*(int*)((byte*)pin + 32) < size)
		{
			FreeHeap(*buffer);
			*buffer = (byte*)AllocateHeap((uint)size);
			*(int*)((byte*)pin + 32) = size;
		}
		surface.copySurface(*buffer, size);

		long start, stop;
		ThrowIfFailed(GetNextTimestamps((TimeSource*)((byte*)pin + 8), &start, &stop), "time a frame");
		ThrowIfFailed(DShow.Deliver(*(void**)pin, *buffer, size, start, stop), "deliver a frame");
	}

	/// <summary>
	/// The audio pin's streaming routine: waits for the event, then hands on whatever the buffer
	/// holds, stamped from the time of its first sample and its length, and empties it. Answers
	/// false once the stream has ended and nothing is left.
	/// </summary>
	static bool DeliverSoundData(AudioSink* sink)
	{
		WaitForHandle(*(int*)((byte*)sink + 316), 100u);
		LockGuard* guard = (LockGuard*)((byte*)sink + 268);
		EnterLock(guard);
		try
		{
			int count = *(int*)((byte*)sink + 344);
			if (count > 0)
			{
				int frames = count / *(int*)((byte*)sink + 8);
				long start = *(long*)((byte*)sink + 336);
				long stop = start + frames * 10000000L / *(int*)((byte*)sink + 12);
				ThrowIfFailed(DShow.Deliver(*(void**)sink, (byte*)*(nint*)((byte*)sink + 320), count * 2, start, stop), "deliver audio");
				*(int*)((byte*)sink + 344) = 0;
				return true;
			}
			return *((byte*)sink + 348) == 0;
		}
		finally
		{
			LeaveLock(guard);
		}
	}
	#endregion

	#region graph
	internal static NativeErrorInfo* AddGraphFilter(NativePlayerContext* graph, NativeErrorInfo* filter)
	{
		ThrowIfFailed(DShow.AddFilter(graph, filter, null), "add a filter to the graph");
		return filter;
	}

	internal static NativeErrorInfo* AddSystemFilter(NativePlayerContext* graph, string name)
	{
		void* filter;
		ThrowIfFailed(DShow.CreateFilter(name, &filter), "create the " + name);
		return AddGraphFilter(graph, (NativeErrorInfo*)filter);
	}

	internal static NativeErrorInfo* AddFileWriter(NativePlayerContext* graph, string path)
	{
		NativeErrorInfo* writer = AddSystemFilter(graph, "File Writer");
		ThrowIfFailed(DShow.SetFileName(writer, path), "set the output file " + path);
		return writer;
	}

	internal static NativeErrorInfo* AddMainConceptFilter(NativePlayerContext* graph, string component)
	{
		void* filter;
		ThrowIfFailed(CodecSDKs.CreateMainConceptFilter(component, &filter), "create the MainConcept " + component);
		return AddGraphFilter(graph, (NativeErrorInfo*)filter);
	}

	internal static NativeErrorInfo* AddNvEncFilter(NativePlayerContext* graph, string component)
	{
		void* filter;
		ThrowIfFailed(CodecSDKs.CreateNvEncFilter(component, &filter), "create the NVENC " + component);
		return AddGraphFilter(graph, (NativeErrorInfo*)filter);
	}

	internal static void CreateIntelFilter(string component, NativeErrorInfo** filter)
	{
		ThrowIfFailed(CodecSDKs.CreateIntelFilter(component, (void**)filter), "create the Intel Media SDK " + component);
	}

	internal static void CreateAudioEncoderFilter(NativeErrorInfo** filter)
	{
		CreateIntelFilter("AC-3 Encoder", filter);
	}

	/// <summary>
	/// Puts the codec's filter in the graph under the codec's name; null without a codec.
	/// </summary>
	internal static NativeErrorInfo* AddCodecFilter(NativePlayerContext* graph, DShowAVICodec codec)
	{
		if (null == codec || null == codec.filterPtr)
		{
			return null;
		}
		NativeErrorInfo* filter = (NativeErrorInfo*)(IntPtr)codec.filterPtr;
		ThrowIfFailed(DShow.AddFilter(graph, filter, codec.name), "add the codec " + codec.name);
		return filter;
	}

	/// <summary>
	/// The video (VCM) or audio (ACM) compressors, each holding its filter.
	/// </summary>
	internal static List<DShowAVICodec> EnumerateAVICodecs(bool video)
	{
		List<DShowAVICodec> codecs = new List<DShowAVICodec>();
		foreach (string name in DShow.EnumCompressors(video))
		{
			void* filter;
			if (DShow.CreateFilter(name, &filter) >= 0)
			{
				DShowAVICodec codec = new DShowAVICodec();
				codec.name = name;
				codec.configType = DShow.HasPropertyPages(filter) ? DShowAVICodecConfigType.PropertyPage : DShowAVICodecConfigType.None;
				codec.filterPtr = (IntPtr)filter;
				codecs.Add(codec);
			}
		}
		return codecs;
	}

	internal static void SetFilterSetting(NativeErrorInfo* filter, string name, object value)
	{
		ThrowIfFailed(DShow.SetSetting(filter, name, value), "set " + name);
	}

	internal static void* GetOutputPin(NativeErrorInfo* filter)
	{
		return DShow.GetOutputPin(filter, 0);
	}

	/// <summary>
	/// Connects the pin to first and first's output to second; a null filter is left out. A
	/// stream the source does not have (a null pin) is not connected.
	/// </summary>
	internal static void ConnectStream(void* pin, NativeErrorInfo* first, NativeErrorInfo* second)
	{
		if (null == pin)
		{
			return;
		}
		if (null != first)
		{
			ThrowIfFailed(DShow.ConnectToFilter(pin, first), "connect a stream");
			pin = GetOutputPin(first);
		}
		if (null != second)
		{
			ThrowIfFailed(DShow.ConnectToFilter(pin, second), "connect a stream");
		}
	}

	internal static void ReleaseUnknown(void* unknown)
	{
		if (null != unknown)
		{
			DShow.Release(unknown);
		}
	}

	internal static void ReleaseUnknown(ref NativeErrorInfo* unknown)
	{
		ReleaseUnknown((void*)unknown);
		unknown = null;
	}

	internal static void RunExportGraph(NativePlayerContext* graph, ref HandleValue* control, ref NativeAudioRenderer* events)
	{
		void* query;
		ThrowIfFailed(DShow.QueryInterface(graph, &query), "query the media control");
		control = (HandleValue*)query;
		ThrowIfFailed(DShow.QueryInterface(graph, &query), "query the media event");
		events = (NativeAudioRenderer*)query;
		ThrowIfFailed(DShow.Run(control), "run the export graph");
	}

	/// <summary>
	/// Ends both streams, waits until the writers have everything, then stops and releases the
	/// graph and the source; a second call finds nothing to do.
	/// </summary>
	internal static void EndExportGraph(ref NativePlayerContext* graph, ref ExportSource* source, ref HandleValue* control, ref NativeAudioRenderer* events)
	{
		if (null == graph)
		{
			return;
		}
		try
		{
			if (null != source)
			{
				EndOfStreamSource(source);
			}
			int eventCode;
			if (null != events && DShow.WaitForCompletion(events, ExportTimeout, &eventCode) < 0)
			{
				throw new DShowTimeoutException("DirectShow encoding is timeout. in end");
			}
		}
		finally
		{
			ReleaseExportGraph(ref graph, ref source, ref control, ref events);
		}
	}

	static void ReleaseExportGraph(ref NativePlayerContext* graph, ref ExportSource* source, ref HandleValue* control, ref NativeAudioRenderer* events)
	{
		if (null != control)
		{
			DShow.Stop(control);
			DShow.Release(control);
			control = null;
		}
		if (null != events)
		{
			DShow.Release(events);
			events = null;
		}
		if (null != source)
		{
			DestroyExportSource(source);
			source = null;
		}
		if (null != graph)
		{
			DShow.Release(graph);
			graph = null;
		}
	}
	#endregion

	#region Intel Media SDK
	internal static IntelExportSink* CreateSink()
	{
		return (IntelExportSink*)AllocateZeroed(32u, 1u);
	}

	internal static void RunSink(IntelExportSink* sink)
	{
		RunExportGraph(*(NativePlayerContext**)sink, ref *(HandleValue**)((byte*)sink + 16), ref *(NativeAudioRenderer**)((byte*)sink + 24));
	}

	internal static void EndSink(IntelExportSink* sink)
	{
		EndExportGraph(ref *(NativePlayerContext**)sink, ref *(ExportSource**)((byte*)sink + 8), ref *(HandleValue**)((byte*)sink + 16), ref *(NativeAudioRenderer**)((byte*)sink + 24));
	}

	/// <summary>
	/// Stops and lets go of whatever the sink still holds, without waiting for the writers.
	/// </summary>
	internal static void DestroySink(IntelExportSink* sink)
	{
		ReleaseExportGraph(ref *(NativePlayerContext**)sink, ref *(ExportSource**)((byte*)sink + 8), ref *(HandleValue**)((byte*)sink + 16), ref *(NativeAudioRenderer**)((byte*)sink + 24));
	}

	internal static ConfigBlock* CreateConfigBlock()
	{
		return (ConfigBlock*)AllocateZeroed(ConfigBlockSize, 1u);
	}

	internal static void SetConfigBlock(NativeErrorInfo* encoder, ConfigBlock* config)
	{
		ThrowIfFailed(DShow.SetBlock(encoder, "video parameters", config, (int)ConfigBlockSize), "set the video parameters");
	}

	/// <summary>
	/// H.264 profile index 0, 1 or 2 (baseline, main, high: 66, 77, 100, the codes the device
	/// presets use) with variable bitrate between the average and the maximum, in kbps. An index
	/// outside the three takes the nearest.
	/// </summary>
	internal static void ConfigureH264Profile(ConfigBlock* config, int profileIndex, int averageKbps, int maxKbps)
	{
		short[] profiles = { 66, 77, 100 };
		*(short*)((nint)config + 324) = profiles[Math.Max(0, Math.Min(2, profileIndex))];
		*(short*)((nint)config + 340) = 2;
		*(ushort*)((nint)config + 346) = (ushort)averageKbps;
		*(ushort*)((nint)config + 348) = (ushort)maxKbps;
	}

	/// <summary>
	/// Video through the named Intel encoder (with its parameters) to one file, audio through the
	/// Intel AAC encoder to another; the audio file is written even when there is no audio.
	/// </summary>
	internal static void BuildSeparateFilesGraph(NativePlayerContext* graph, ExportSource* source, string videoEncoder, ConfigBlock* config, string videoPath, string audioPath, int aacBitrate, bool increaseAudioFramerate)
	{
		NativeErrorInfo* video = null;
		CreateIntelFilter(videoEncoder, &video);
		try
		{
			SetConfigBlock(video, config);
			AddGraphFilter(graph, video);
			NativeErrorInfo* videoWriter = AddFileWriter(graph, videoPath);
			ConnectStream(VideoPin(source), video, videoWriter);
			ReleaseUnknown(videoWriter);
		}
		finally
		{
			ReleaseUnknown(video);
		}

		NativeErrorInfo* audioWriter = AddFileWriter(graph, audioPath);
		void* audioPin = AudioPin(source);
		if (null != audioPin)
		{
			NativeErrorInfo* audio = null;
			CreateIntelFilter("AAC Encoder", &audio);
			if (0 != aacBitrate)
			{
				SetFilterSetting(audio, "bitrate", aacBitrate);
			}
			SetFilterSetting(audio, "increase frame rate", increaseAudioFramerate);
			AddGraphFilter(graph, audio);
			ConnectStream(audioPin, audio, audioWriter);
			ReleaseUnknown(audio);
		}
		ReleaseUnknown(audioWriter);
	}
	#endregion

	#region NVENC and MP4Box
	internal static bool ProbeNvEncoder(string codec)
	{
		return CodecSDKs.NvEncSupports(codec);
	}

	/// <summary>
	/// Runs plugins\MP4Box.exe with the arguments and waits for it; a nonzero exit code is an
	/// error that carries the arguments.
	/// </summary>
	internal static void RunMP4Box(string arguments)
	{
		ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plugins\\MP4Box.exe"));
		startInfo.Arguments = arguments;
		startInfo.CreateNoWindow = true;
		startInfo.UseShellExecute = false;
		using (Process mp4box = Process.Start(startInfo))
		{
			mp4box.WaitForExit();
			if (0 != mp4box.ExitCode)
			{
				throw new NormalError(String.Format("MP4Box Error: {0}", arguments));
			}
		}
	}

	/// <summary>
	/// Deletes the temporary file a path names, if any, and clears the path.
	/// </summary>
	internal static void CleanupString(ref string path)
	{
		if (!String.IsNullOrEmpty(path) && File.Exists(path))
		{
			File.Delete(path);
		}
		path = null;
	}
	#endregion
}
