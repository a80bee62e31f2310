/*
 * The render command: starts the engine, builds a timeline from the clips named (each file made a
 * simple graph by the plug-in the engine picks for it, its media information read, the clips laid
 * end to end, each later one above the one before), and renders its first frames through Graph in
 * strict mode at the timeline's size, printing each frame as the render loop hands it on.
 *
 * Options are one table: each entry names an option and what it does with its argument to the
 * timeline being built. An option that makes a clip adds it (Add); one that sets up a clip applies
 * to the last clip named before it (Last). A new option is one more entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using AudioPlayback;

namespace melvimex
{
	static class Render
	{
		public const string Usage =
			"  render   [--size WxH] [--fps F] [--frames N] <file> [clip options] <file>...\n" +
			"           build a timeline of the files end to end and render its first N frames (needs WPF)\n";

		/// <summary>The timeline being built from the command line.</summary>
		internal sealed class Timeline
		{
			public int Width = 1280;
			public int Height = 720;
			public double FrameRate = 30.0;
			public int Frames = 30;
			public readonly List<Graph> Clips = new List<Graph>();

			public Graph Last
			{
				get
				{
					if (Clips.Count == 0) throw new ArgumentException("a clip option comes after the clip it sets up");
					return Clips[Clips.Count - 1];
				}
			}

			public void Add(Graph clip)
			{
				clip.initMediaInfo(true);
				Clips.Add(clip);
			}
		}

		static readonly Dictionary<string, Action<Timeline, string>> Options = new Dictionary<string, Action<Timeline, string>>
		{
			{ "--size", (t, v) => { string[] wh = v.Split('x'); t.Width = int.Parse(wh[0]); t.Height = int.Parse(wh[1]); } },
			{ "--fps", (t, v) => t.FrameRate = double.Parse(v, CultureInfo.InvariantCulture) },
			{ "--frames", (t, v) => t.Frames = int.Parse(v) },
		};

		public static int Run(string[] args)
		{
			if (args.Length < 2) { Console.WriteLine("usage: melvimex\n" + Usage); return 2; }
			return Plugins.WithEngine("render", () =>
			{
				Timeline t = Parse(args, 1, new Timeline());
				if (t.Clips.Count == 0) { Console.WriteLine("render: no clips"); return 2; }
				using (Graph timeline = Build(t))
					return RenderFrames(timeline, t);
			});
		}

		/// <summary>Builds up the timeline from the clips and options from args[first] on.</summary>
		internal static Timeline Parse(string[] args, int first, Timeline t)
		{
			for (int i = first; i < args.Length; i++)
			{
				Action<Timeline, string> option;
				if (!Options.TryGetValue(args[i], out option))
					t.Add(Graph.createSimpleFileSourceGraph(Path.GetFullPath(args[i]), null, false));
				else if (i + 1 < args.Length)
					option(t, args[++i]);
				else
					throw new ArgumentException(args[i] + " needs a value");
			}
			return t;
		}

		internal static Graph Build(Timeline t)
		{
			Graph timeline = Graph.createTimelineGraph();
			timeline.Width = t.Width;
			timeline.Height = t.Height;
			timeline.pixelWidth = t.Width;
			timeline.pixelHeight = t.Height;
			timeline.FrameRate = t.FrameRate;
			long start = 0;
			for (int i = 0; i < t.Clips.Count; i++)
			{
				Graph clip = t.Clips[i];
				timeline.AddInput(clip, start, t.Clips.Count - i);
				timeline.hasVisual |= clip.hasVisual;
				timeline.hasAudio |= clip.hasAudio;
				Console.WriteLine("clip {0}: {1}x{2}, {3:0.000} s from {4:0.000} s", i, clip.Width, clip.Height, clip.ActualDuration / 1e9, start / 1e9);
				start += clip.ActualDuration;
			}
			timeline.StartTime = 0;
			timeline.Duration = start;
			timeline.setInOutPoint(0, timeline.EndTime);
			return timeline;
		}

		internal static int RenderFrames(Graph timeline, Timeline t)
		{
			long frame_time = timeline.OneFrameTime;
			int frames = (int)Math.Max(1, Math.Min(t.Frames, timeline.Duration / frame_time));
			int rendered = 0;
			var done = new ManualResetEvent(false);
			timeline.onRendered += (visual, target, audio, packet) =>
			{
				rendered++;
				Console.WriteLine("frame {0} at {1:0.000} s: {2}{3}", rendered - 1, timeline.Time / 1e9,
					visual ? target.actualWidth + "x" + target.actualHeight : "no picture",
					audio ? ", " + packet.sampleCount + " audio samples" : "");
			};
			timeline.onStrictModeFinished += () => done.Set();
			timeline.onRenderingError += (graph, exc) => { Console.WriteLine("rendering failed: {0}", exc.Message); done.Set(); };
			timeline.StartStrictMode(0, (frames - 1) * frame_time, t.Width, t.Height, frame_time, 1.0, false, false);
			int seen = -1;
			while (!done.WaitOne(60000))
			{
				if (rendered == seen) { Console.WriteLine("render: no frame for a minute; stopped"); break; }
				seen = rendered;
			}
			timeline.Stop();
			Console.WriteLine("rendered {0} of {1} frames at {2}x{3}", rendered, frames, t.Width, t.Height);
			return rendered == frames ? 0 : 1;
		}
	}
}
