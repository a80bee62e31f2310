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

		public static int Run(string[] args)
		{
			double seconds;
			if (args.Length < 3 || !double.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds))
			{
				Console.WriteLine("usage: melvimex\n" + Usage);
				return 2;
			}
			double volume = 1.0, speed = 1.0;
			var clips = new List<string>();
			for (int i = 2; i < args.Length; i++)
			{
				if (i + 1 < args.Length && args[i] == "--volume") volume = double.Parse(args[++i], CultureInfo.InvariantCulture);
				else if (i + 1 < args.Length && args[i] == "--speed") speed = double.Parse(args[++i], CultureInfo.InvariantCulture);
				else if (i + 1 < args.Length && args[i] == "--api") Environment.SetEnvironmentVariable("MELVIMEX_SOUND_API", args[++i]);
				else if (i + 1 < args.Length && args[i] == "--wav") Environment.SetEnvironmentVariable("MELVIMEX_SOUND_OUT", Path.GetFullPath(args[++i]));
				else clips.Add(args[i]);
			}
			return Plugins.WithEngine("play", () =>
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
			});
		}
	}
}
