/*
 * The native side of DShowCapture: the capture device object (112 bytes: its state's GC handle
 * at 0, whether the chosen device has a transport at 52, its owner's GC handle at 96, which the
 * Notify methods read) and the DirectShow capture graph it runs. The chosen device's capture
 * filter feeds, per stream, a Sample Grabber from its preview output (frames go to the output
 * texture, sound to the output audio packet, and the owner is told) and, while recording, its
 * capture output to AVI Mux (video device) or WAV Dest (sound only) and a File Writer. Transport
 * commands go to the device's transport as the numbers of the owner's command table. Writing a
 * file back plays it through a File Source into the deck while the deck records.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using MediaEncoders;

internal unsafe partial class Module1
{
	internal enum CaptureCategory { Video, Audio }

	// the video and audio input device categories
	internal static readonly CaptureCategory ceo = CaptureCategory.Video;
	internal static readonly CaptureCategory cby = CaptureCategory.Audio;

	// the transport modes this side sends by itself
	const int TransportRecord = 4302, TransportStop = 4297;

	sealed class CaptureState
	{
		public string VideoDevice, AudioDevice, OutputPath;
		public uint BitrateIndex;
		public void* Graph, Control, Source;
		public DShow.MediaType Video, Audio;
		public bool VideoAnalyzed, AudioAnalyzed;
		public Texture Texture;
		public AudioPacket Packet;
	}

	static CaptureState GetCaptureState(NativeCaptureDevice* device)
	{
		return (CaptureState)GCHandle.FromIntPtr(*(IntPtr*)device).Target;
	}

	internal static NativeCaptureDevice* ConstructCaptureDevice(NativeCaptureDevice* memory, DShowCapture owner)
	{
		ClearBytes(memory, 112);
		*(IntPtr*)memory = GCHandle.ToIntPtr(GCHandle.Alloc(new CaptureState()));
		*(IntPtr*)((nint)memory + 96) = GCHandle.ToIntPtr(GCHandle.Alloc(owner));
		return memory;
	}

	static void DestroyCaptureDevice(NativeCaptureDevice* device)
	{
		StopCaptureGraph(GetCaptureState(device));
		GCHandle.FromIntPtr(*(IntPtr*)device).Free();
		*(IntPtr*)device = IntPtr.Zero;
		IntPtr owner = *(IntPtr*)((nint)device + 96);
		if (owner != IntPtr.Zero)
		{
			GCHandle.FromIntPtr(owner).Free();
			*(IntPtr*)((nint)device + 96) = IntPtr.Zero;
		}
	}

	/// <summary>
	/// The devices of a category, friendly name to itself.
	/// </summary>
	internal static SortedList<string, string> EnumerateCaptureDevices(NativeCaptureDevice* device, CaptureCategory category)
	{
		SortedList<string, string> devices = new SortedList<string, string>();
		foreach (string name in DShow.EnumCaptureDevices(category == CaptureCategory.Video))
		{
			devices[name] = name;
		}
		return devices;
	}

	// the output file of a video device's recording (null: preview only)
	internal static void SetCaptureOutputPath(NativeCaptureDevice* device, string outputPath)
	{
		GetCaptureState(device).OutputPath = outputPath;
	}

	// a command to the device's transport
	internal static void SetCaptureTransportMode(NativeCaptureDevice* device, int command)
	{
		CaptureState state = GetCaptureState(device);
		if (state.Source != null && *(int*)((nint)device + 52) != 0)
		{
			ThrowIfFailed(DShow.SetTransportMode(state.Source, command), "set the transport mode");
		}
	}

	// the output file of a sound recording and its bitrate index
	internal static void SetCaptureAudioOutput(NativeCaptureDevice* device, string outputPath, uint bitrateIndex)
	{
		CaptureState state = GetCaptureState(device);
		state.OutputPath = outputPath;
		state.BitrateIndex = bitrateIndex;
	}

	// a new choice of devices: the running graph ends (a recording closes)
	internal static void SelectCaptureDevices(NativeCaptureDevice* device, string videoDevice, string audioDevice)
	{
		CaptureState state = GetCaptureState(device);
		StopCaptureGraph(state);
		state.VideoDevice = videoDevice;
		state.AudioDevice = audioDevice;
	}

	internal static void SetCaptureOutputTexture(NativeCaptureDevice* device, Texture texture)
	{
		GetCaptureState(device).Texture = texture;
	}

	internal static void SetCaptureOutputPacket(NativeCaptureDevice* device, AudioPacket packet)
	{
		GetCaptureState(device).Packet = packet;
	}

	/// <summary>
	/// Builds and runs the graph for the chosen device: preview of every stream, and the
	/// recording when there is an output file. A video size other than the last one is reported.
	/// </summary>
	internal static void RunCaptureGraph(NativeCaptureDevice* device)
	{
		CaptureState state = GetCaptureState(device);
		DShow.MediaType lastVideo = state.Video;
		StopCaptureGraph(state);
		string name = state.VideoDevice ?? state.AudioDevice;
		if (name == null)
		{
			return;
		}
		void* graph;
		ThrowIfFailed(DShow.CreateFilter("Filter Graph", &graph), "create the capture graph");
		state.Graph = graph;
		void* source = DShow.CreateCaptureFilter(name);
		if (source == null)
		{
			throw new InvalidOperationException("capture device not found: " + name);
		}
		ThrowIfFailed(DShow.AddFilter(graph, source, name), "add the capture device");
		DShow.Release(source);
		state.Source = source;
		*(int*)((nint)device + 52) = DShow.HasTransport(source) ? 1 : 0;
		void* mux = null;
		if (state.OutputPath != null)
		{
			mux = AddCaptureFilter(graph, state.VideoDevice != null ? "AVI Mux" : "WAV Dest");
			if (state.VideoDevice == null)
			{
				DShow.SetSetting(mux, "bitrate index", state.BitrateIndex);
			}
			void* writer = AddCaptureFilter(graph, "File Writer");
			ThrowIfFailed(DShow.SetFileName(writer, state.OutputPath), "name the capture file");
			ThrowIfFailed(DShow.ConnectToFilter(DShow.GetOutputPin(mux, 0), writer), "connect the capture file");
		}
		state.Video = state.Audio = null;
		state.VideoAnalyzed = state.AudioAnalyzed = false;
		nint owner = (nint)device;
		for (int n = 0; DShow.GetOutputPin(source, n) != null; n += 2)
		{
			void* preview = DShow.GetOutputPin(source, n + 1);
			DShow.MediaType type = DShow.GetPinType(preview);
			if (type.Video ? state.Video != null : state.Audio != null)
			{
				continue;
			}
			if (type.Video)
			{
				state.Video = type;
			}
			else
			{
				state.Audio = type;
			}
			if (mux != null)
			{
				ThrowIfFailed(DShow.ConnectToFilter(DShow.GetOutputPin(source, n), mux), "connect the capture stream");
			}
			void* grabber = AddCaptureFilter(graph, "Sample Grabber");
			ThrowIfFailed(DShow.ConnectToFilter(preview, grabber), "connect the preview stream");
			DShow.SetCallback(grabber, sample => { try { OnCaptureSample((NativeCaptureDevice*)owner, type, sample); } catch (Exception ex) { NotifyRenderingError((NativeCaptureDevice*)owner, ex); } });
		}
		if (lastVideo != null && state.Video != null && (lastVideo.Width != state.Video.Width || lastVideo.Height != state.Video.Height))
		{
			NotifyResolutionChanged(device, state.Video.Width, state.Video.Height);
		}
		void* control;
		ThrowIfFailed(DShow.QueryInterface(graph, &control), "query the media control");
		state.Control = control;
		ThrowIfFailed(DShow.Run(control), "run the capture graph");
	}

	static void* AddCaptureFilter(void* graph, string name)
	{
		void* filter;
		ThrowIfFailed(DShow.CreateFilter(name, &filter), "create " + name);
		ThrowIfFailed(DShow.AddFilter(graph, filter, null), "add " + name);
		DShow.Release(filter);
		return filter;
	}

	static void StopCaptureGraph(CaptureState state)
	{
		if (state.Control != null)
		{
			DShow.Stop(state.Control);
			DShow.Release(state.Control);
			state.Control = null;
		}
		if (state.Graph != null)
		{
			DShow.Release(state.Graph);
			state.Graph = null;
		}
		state.Source = null;
	}

	/// <summary>
	/// A grabbed sample: the first of each stream completes the analysis of the grab information
	/// (a video device without sound has nothing more to analyse); a frame goes to the output
	/// texture, sound to the output packet, and the owner is told. Its callback reports a failure
	/// to the owner's rendering error.
	/// </summary>
	static void OnCaptureSample(NativeCaptureDevice* device, DShow.MediaType type, DShow.Sample sample)
	{
		CaptureState state = GetCaptureState(device);
		if (type.Video ? !state.VideoAnalyzed : !state.AudioAnalyzed)
		{
			state.VideoAnalyzed |= type.Video;
			state.AudioAnalyzed |= !type.Video;
			NotifyAnalyzedGrabInfo(device, type.Video, !type.Video || state.Audio == null);
		}
		fixed (byte* data = sample.Data)
		{
			if (type.Video)
			{
				DynamicTexture texture = state.Texture as DynamicTexture;
				if (texture != null)
				{
					int pitch = type.Height > 0 ? sample.Data.Length / type.Height : 0;
					texture.Transfer((sbyte*)data, pitch, type.Height);
				}
				NotifyRenderedVideoSample(device);
				return;
			}
			AudioPacket packet = state.Packet;
			if (packet != null)
			{
				int count = sample.Data.Length / (type.BitsPerSample / 8);
				FreeHeap(packet.samples);
				packet.samples = (int*)AllocateHeap((uint)count * 4u);
				packet.sampleCount = count / type.Channels;
				packet.timeStamp = sample.Start * 100;
				if (type.BitsPerSample == 8)
				{
					Convert8BitSamples((nint)packet.samples, data, count, false);
				}
				else if (type.BitsPerSample == 24)
				{
					Convert24BitSamples((nint)packet.samples, data, count);
				}
				else if (type.BitsPerSample == 32)
				{
					Convert32BitSamples((nint)packet.samples, data, count, false);
				}
				else
				{
					Convert16BitSamples((nint)packet.samples, data, count, false);
				}
			}
			NotifyRenderedAudioSample(device);
		}
	}

	internal static void NotifyRenderedAudioSample(NativeCaptureDevice* device)
	{
		GCHandle gcHandle = GCHandle.FromIntPtr(*(IntPtr*)((nint)device + 96));
		((DShowCapture)gcHandle.Target).OnRenderedSampleAudioData();
	}

	/// <summary>
	/// The grab information: the formats of the chosen device's streams, boxed; null before a
	/// graph has been built.
	/// </summary>
	internal static ValueType GetCaptureGrabInfo(NativeCaptureDevice* device)
	{
		CaptureState state = GetCaptureState(device);
		if (state.Video == null && state.Audio == null)
		{
			return null;
		}
		MediaInfo info = new MediaInfo();
		info.FilePath = state.OutputPath;
		info.description = state.VideoDevice ?? state.AudioDevice;
		if (state.Video != null)
		{
			info.HasVisual = true;
			info.Width = info.OriginalWidth = state.Video.Width;
			info.Height = info.OriginalHeight = state.Video.Height;
			info.OneFrameTime = (long)(1000000000.0 / state.Video.FramesPerSecond);
		}
		info.HasAudio = state.Audio != null;
		return info;
	}

	internal static ColorFmt GetCaptureVideoFormat(NativeCaptureDevice* device)
	{
		CaptureState state = GetCaptureState(device);
		ColorFmt format;
		return state.Video != null && Enum.TryParse(state.Video.Subtype, out format) ? format : ColorFmt.unknown;
	}

	// the sound format of the chosen device
	internal static void GetCaptureAudioSetting(NativeCaptureDevice* device, AudioSetting* setting)
	{
		DShow.MediaType audio = GetCaptureState(device).Audio;
		if (audio != null)
		{
			setting->samplesPerSec = audio.SamplesPerSec;
			setting->bitPerSample = audio.BitsPerSample;
			setting->numChannels = audio.Channels;
		}
	}

	// the mode of the device's transport; 0 without one
	internal static int GetCaptureTransportMode(NativeCaptureDevice* device)
	{
		CaptureState state = GetCaptureState(device);
		int mode = 0;
		if (state.Source != null && *(int*)((nint)device + 52) != 0)
		{
			ThrowIfFailed(DShow.GetTransportMode(state.Source, &mode), "get the transport mode");
		}
		return mode;
	}

	/// <summary>
	/// Plays the file into the chosen video device while its transport records, waits until all
	/// of it is in, stops the transport and goes back to the preview. A sound input has no deck to
	/// write to.
	/// </summary>
	internal static void WriteFileToCaptureDevice(NativeCaptureDevice* device, string path)
	{
		CaptureState state = GetCaptureState(device);
		if (state.VideoDevice == null)
		{
			throw new InvalidOperationException("no deck to write to: " + state.AudioDevice);
		}
		StopCaptureGraph(state);
		state.OutputPath = null;
		void* graph;
		ThrowIfFailed(DShow.CreateFilter("Filter Graph", &graph), "create the output graph");
		state.Graph = graph;
		void* file;
		ThrowIfFailed(DShow.AddSourceFilter(graph, path, &file), "open the file");
		DShow.Release(file);
		void* deck = DShow.CreateCaptureFilter(state.VideoDevice);
		ThrowIfFailed(DShow.AddFilter(graph, deck, state.VideoDevice), "add the capture device");
		DShow.Release(deck);
		int streams = 0;
		for (; DShow.GetOutputPin(file, streams) != null; streams++)
		{
			ThrowIfFailed(DShow.ConnectToFilter(DShow.GetOutputPin(file, streams), deck), "connect the file to the device");
		}
		ThrowIfFailed(DShow.SetTransportMode(deck, TransportRecord), "record on the device");
		void* control;
		ThrowIfFailed(DShow.QueryInterface(graph, &control), "query the media control");
		state.Control = control;
		ThrowIfFailed(DShow.Run(control), "run the output graph");
		int eventCode;
		if (streams > 0)
		{
			DShow.WaitForCompletion(control, -1, &eventCode);
		}
		DShow.SetTransportMode(deck, TransportStop);
		RunCaptureGraph(device);
	}
}
