/*
 * The play command: starts the engine, builds the render command's timeline of the clips named
 * (with its clip options) and plays it for the given seconds at the given volume and speed. The
 * graph mixes its clips' sound (each clip's speed, rate and Volume, the timeline's user volume and
 * play speed) and its render loop hands each packet to Engine.soundOut, which feeds the sound
 * device (Core Audio, or DirectSound) from its manager thread; then it stops.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using AudioPlayback;

namespace melvimex
{
	static class Play
	{
		public const string Usage =
			"  play     <seconds> [--volume v] [--speed s] [--api DirectSound] [--wav file] <file> [clip options] <file>...\n" +
			"           play the sound of the render command's timeline through the sound device (needs WPF);\n" +
			"           --api sets MELVIMEX_SOUND_API, --wav MELVIMEX_SOUND_OUT (the device's WAV file)\n";

		// a number as the seconds are read (invariant culture, no thousands separator); NaN if it is none
		static double Number(string text)
		{
			double value;
			return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : double.NaN;
		}

		public static int Run(string[] args)
		{
			double seconds = args.Length < 3 ? double.NaN : Number(args[1]);
			double volume = 1.0, speed = 1.0;
			var clips = new List<string>();
			for (int i = 2; i < args.Length; i++)
			{
				if (i + 1 < args.Length && args[i] == "--volume") volume = Number(args[++i]);
				else if (i + 1 < args.Length && args[i] == "--speed") speed = Number(args[++i]);
				else if (i + 1 < args.Length && args[i] == "--api") Environment.SetEnvironmentVariable("MELVIMEX_SOUND_API", args[++i]);
				else if (i + 1 < args.Length && args[i] == "--wav") Environment.SetEnvironmentVariable("MELVIMEX_SOUND_OUT", Path.GetFullPath(args[++i]));
				else clips.Add(args[i]);
			}
			if (!(seconds >= 0) || double.IsNaN(volume) || !(speed > 0)) { Console.WriteLine("usage: melvimex\n" + Usage); return 2; }
			// the job on the host's WPF thread, as render's: a text clip takes its text property there
			return Plugins.WithEngine("play", () => Save.OnWpfThread(() =>
			{
				Render.Timeline t = Render.Parse(clips.ToArray(), 0, new Render.Timeline());
				if (t.Clips.Count == 0) { Console.WriteLine("play: no clips"); return 2; }
				using (Graph timeline = Render.Build(t))
				{
					int packets = 0;
					long samples = 0;
					timeline.onRendered += (visual, target, audio, packet) =>
					{
						if (audio) { packets++; samples += packet.sampleCount; }
					};
					timeline.onRenderingError += (graph, exc) => Console.WriteLine("rendering failed: {0}", exc.Message);
					timeline.volumeControl(volume);
					timeline.Start(speed);
					Thread.Sleep(TimeSpan.FromSeconds(seconds));
					timeline.Stop();
					Console.WriteLine("played {0:0.0} s at volume {1} and speed {2}: {3} audio packets, {4} sample frames to the sound device",
						seconds, volume, speed, packets, samples);
					return packets > 0 ? 0 : 1;
				}
			}));
		}
	}
}
