/*
 * Stand-in for the DirectShow parts a capture graph uses besides the devices: the Sample Grabber
 * (ISampleGrabber: hands each sample reaching its input to the callback it is given), the media
 * type of a pin, and IGraphBuilder::AddSourceFilter for the files the File Writer stand-in writes
 * (MediaFile reads them back through stubs/MediaFiles). The File Source has an output per stream
 * and pushes each stream's samples from its position, on the output's own streaming thread, as
 * fast as they are taken.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

internal static unsafe partial class DShow
{
	/// <summary>
	/// A file in the File Writer's layout, as stubs/MediaFiles reads it: its streams' formats and
	/// its samples in file order. A file that does not exist, or is not in that layout, has no
	/// streams and no samples.
	/// </summary>
	internal sealed class MediaFile
	{
		readonly SampleFile file;
		public readonly List<MediaType> Streams = new List<MediaType>();

		public MediaFile(string path)
		{
			if (!File.Exists(path))
			{
				return;
			}
			file = SampleFile.Open(path);
			if (file == null)
			{
				return;
			}
			foreach (SampleFile.Stream s in file.Streams)
			{
				Streams.Add(new MediaType { Video = s.Video, Width = s.Width, Height = s.Height, Subtype = s.Format, FramesPerSecond = s.FramesPerSecond, Channels = s.Channels, SamplesPerSec = s.SamplesPerSec, BitsPerSample = s.BitsPerSample });
			}
		}

		public int Count { get { return file == null ? 0 : file.Order.Count; } }

		public Sample Read(int index)
		{
			KeyValuePair<int, SampleFile.Entry> e = file.Order[index];
			return new Sample { Stream = e.Key, Start = e.Value.Start, Stop = e.Value.Stop, Data = file.Read(e.Value) };
		}

		/// <summary>The end of the last sample, 100 ns.</summary>
		public long Duration { get { return file == null ? 0 : file.Duration; } }

		public int CountOf(int stream)
		{
			return file.Streams[stream].Entries.Count;
		}

		/// <summary>The index-th sample of the stream.</summary>
		public Sample ReadOf(int stream, int index)
		{
			SampleFile.Entry e = file.Streams[stream].Entries[index];
			return new Sample { Stream = stream, Start = e.Start, Stop = e.Stop, Data = file.Read(e) };
		}

		/// <summary>The index of the stream's first sample that ends after time (100 ns).</summary>
		public int Find(int stream, long time)
		{
			return SampleFile.Find(file.Streams[stream], time);
		}
	}

	/// <summary>
	/// Pushes a media file's samples, each stream's to its output on the output's own streaming
	/// thread (as a splitter's output queues do), then ends the output.
	/// </summary>
	internal sealed class FileSource : Filter
	{
		readonly MediaFile file;
		readonly int[] next;

		public FileSource(string path) : base("File Source")
		{
			file = new MediaFile(path);
			next = new int[file.Streams.Count];
			for (int i = 0; i < file.Streams.Count; i++)
			{
				int stream = i;
				AddPin(true, file.Streams[i]).Fill = () => Push(stream);
			}
		}

		public long Duration { get { return file.Duration; } }

		/// <summary>IMediaSeeking's position: each stream goes on from its sample at time.</summary>
		public void Seek(long time)
		{
			for (int i = 0; i < next.Length; i++)
			{
				next[i] = file.Find(i, time);
			}
		}

		bool Push(int stream)
		{
			if (next[stream] >= file.CountOf(stream))
			{
				return false;
			}
			Sample sample = file.ReadOf(stream, next[stream]++);
			Pin output = Pins[stream];
			if (output.Peer != null)
			{
				output.Peer.Owner.Receive(output.Peer, sample);
			}
			return true;
		}
	}

	internal sealed class Grabber : Filter
	{
		public Action<Sample> Callback;

		public Grabber() : base("Sample Grabber")
		{
			AddPin(false, null);
		}

		public override Pin FreeInput()
		{
			return Pins.Find(p => p.Peer == null);
		}

		public override void Receive(Pin input, Sample sample)
		{
			Action<Sample> callback = Callback;
			if (callback != null)
			{
				callback(sample);
			}
		}
	}

	/// <summary>
	/// ISampleGrabber::SetCallback: the callback gets every sample the grabber receives, on the
	/// streaming thread.
	/// </summary>
	public static int SetCallback(void* grabber, Action<Sample> callback)
	{
		Grabber g = Get<Grabber>(grabber);
		if (g == null)
		{
			return E_POINTER;
		}
		g.Callback = callback;
		return S_OK;
	}

	/// <summary>
	/// The format a pin carries (for an output, the one it offers).
	/// </summary>
	public static MediaType GetPinType(void* pin)
	{
		Pin p = Get<Pin>(pin);
		return p == null ? null : p.Type;
	}

	/// <summary>
	/// IGraphBuilder::AddSourceFilter: a File Source for the file, added to the graph; the caller
	/// holds a reference. A file that does not exist or is not a media file is not found.
	/// </summary>
	public static int AddSourceFilter(void* graph, string fileName, void** filter)
	{
		FileSource source = new FileSource(fileName);
		if (source.Pins.Count == 0)
		{
			source.Release();
			return E_FILE_NOT_FOUND;
		}
		int hr = AddFilter(graph, source.Pointer, null);
		*filter = source.Pointer;
		return hr;
	}
}
