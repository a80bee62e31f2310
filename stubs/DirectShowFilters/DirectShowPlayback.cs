/*
 * Stand-in for DirectShow as 002's player uses it (quartz.dll; the rest of DirectShow.cs): the
 * file source with its splitter (IGraphBuilder::AddSourceFilter), renderers whose sample and
 * end-of-stream routines the part supplies (CBaseRenderer), and positioning (IMediaSeeking). The
 * file source reads the files stubs/MediaFiles reads (what the File Writer writes); any other file
 * is an unknown file type. It has one output pin per stream, of the stream's format, and while the
 * graph runs its streaming thread delivers the samples from the current position in time order
 * (their own times, 100 ns), then the end of every stream. Nothing is decoded: the samples are the
 * uncompressed frames and PCM the file holds.
 */
using System;
using System.Collections.Generic;

internal static unsafe partial class DShow
{
	public const int VFW_E_UNKNOWN_FILE_TYPE = unchecked((int)0x80040240);

	internal sealed class FileSource : Filter
	{
		readonly SampleFile file;
		readonly int[] next;

		public FileSource(SampleFile file) : base("File Source")
		{
			this.file = file;
			next = new int[file.Streams.Count];
			foreach (SampleFile.Stream s in file.Streams)
			{
				AddPin(true, new MediaType { Video = s.Video, Width = s.Width, Height = s.Height, Subtype = s.Format, FramesPerSecond = s.FramesPerSecond, Channels = s.Channels, SamplesPerSec = s.SamplesPerSec, BitsPerSample = s.BitsPerSample });
			}
			Pins[0].Fill = deliverNext;
		}

		public long Duration
		{
			get { return file.Duration; }
		}

		public void Seek(long time)
		{
			for (int i = 0; i < next.Length; i++)
			{
				next[i] = SampleFile.Find(file.Streams[i], time);
			}
		}

		// the streaming thread's turn: the earliest next sample of any stream to its pin
		bool deliverNext()
		{
			int stream = -1;
			for (int i = 0; i < next.Length; i++)
			{
				List<SampleFile.Entry> entries = file.Streams[i].Entries;
				if (next[i] < entries.Count && (stream < 0 || entries[next[i]].Start < file.Streams[stream].Entries[next[stream]].Start))
				{
					stream = i;
				}
			}
			if (stream < 0)
			{
				for (int i = 1; i < Pins.Count; i++)
				{
					DeliverEndOfStream(Pins[i].Pointer);
				}
				return false;
			}
			SampleFile.Entry e = file.Streams[stream].Entries[next[stream]++];
			Pin pin = Pins[stream];
			if (pin.Peer != null)
			{
				pin.Peer.Owner.Receive(pin.Peer, new Sample { Stream = stream, Start = e.Start, Stop = e.Stop, Data = file.Read(e) });
			}
			return true;
		}

		protected override void OnFinalRelease()
		{
			file.Dispose();
		}
	}

	internal sealed class Renderer : Filter
	{
		readonly Action<Sample> render;
		readonly Action end;

		public Renderer(string name, Action<Sample> render, Action end) : base(name)
		{
			this.render = render;
			this.end = end;
			AddPin(false, null);
		}

		public override Pin FreeInput()
		{
			return Pins[0].Peer == null ? Pins[0] : null;
		}

		public override void Receive(Pin input, Sample sample)
		{
			render(sample);
		}

		public override void EndOfStream(Pin input)
		{
			end();
		}
	}

	/// <summary>
	/// IGraphBuilder::AddSourceFilter: the file's source, added to the graph.
	/// </summary>
	public static int AddSourceFilter(void* graph, string path, void** filter)
	{
		*filter = null;
		SampleFile file;
		try
		{
			file = SampleFile.Open(path);
		}
		catch (System.IO.IOException)
		{
			return unchecked((int)0x80070002);
		}
		if (file == null)
		{
			return VFW_E_UNKNOWN_FILE_TYPE;
		}
		FileSource source = new FileSource(file);
		int hr = AddFilter(graph, source.Pointer, null);
		source.Release();
		if (hr >= 0)
		{
			*filter = source.Pointer;
		}
		return hr;
	}

	/// <summary>
	/// A renderer of the part's own (CBaseRenderer): render gets each sample on the streaming
	/// thread, end the end of the stream.
	/// </summary>
	public static void* CreateRenderer(string name, Action<Sample> render, Action end)
	{
		return new Renderer(name, render, end).Pointer;
	}

	/// <summary>The format of a connected or source pin (IPin::ConnectionMediaType).</summary>
	public static MediaType GetMediaType(void* pin)
	{
		Pin p = Get<Pin>(pin);
		return p == null ? null : p.Type;
	}

	/// <summary>
	/// IMediaSeeking::SetPositions on a stopped graph: its file sources go on from time (100 ns).
	/// </summary>
	public static int SetPositions(void* graph, long time)
	{
		Graph g = Get<Graph>(graph);
		if (g == null)
		{
			return E_POINTER;
		}
		if (g.Running)
		{
			return VFW_E_WRONG_STATE;
		}
		foreach (Filter f in g.Filters)
		{
			FileSource source = f as FileSource;
			if (source != null)
			{
				source.Seek(time);
			}
		}
		return S_OK;
	}

	/// <summary>IMediaSeeking::GetDuration: the longest file source's, 100 ns.</summary>
	public static int GetDuration(void* graph, long* duration)
	{
		Graph g = Get<Graph>(graph);
		if (g == null)
		{
			return E_POINTER;
		}
		*duration = 0;
		foreach (Filter f in g.Filters)
		{
			FileSource source = f as FileSource;
			if (source != null)
			{
				*duration = Math.Max(*duration, source.Duration);
			}
		}
		return S_OK;
	}
}
