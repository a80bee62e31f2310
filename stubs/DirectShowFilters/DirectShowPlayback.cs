/*
 * Stand-in for DirectShow as 002's player uses it besides the file source (DirectShow.Capture.cs):
 * renderers whose sample and end-of-stream routines the part supplies (CBaseRenderer), and the
 * file sources' position and duration (IMediaSeeking). Samples keep their own times (100 ns).
 * Nothing is decoded: the samples are the uncompressed frames and PCM the file holds.
 */
using System;
using System.Collections.Generic;

internal static unsafe partial class DShow
{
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
	/// A renderer of the part's own (CBaseRenderer): render gets each sample on the streaming
	/// thread, end the end of the stream.
	/// </summary>
	public static void* CreateRenderer(string name, Action<Sample> render, Action end)
	{
		return new Renderer(name, render, end).Pointer;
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
