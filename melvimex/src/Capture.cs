/*
 * The capture command: starts the engine and finds the captor plug-in (Engine.CreateCaptureGraph over
 * the plug-ins found in plugins/), sets up the device interface and lists the video and audio
 * devices; then it chooses one and records it to a file for some seconds, sends it a transport
 * command, or writes a file back to it (to tape). It prints the capture graph's events.
 */
using System;
using System.Linq;
using System.Threading;
using AudioPlayback;

namespace melvimex
{
	static class Capture
	{
		public const string Usage =
			"  capture  [--devices name=file;...] list | record <device> <seconds> <file> [--volume v]\n" +
			"           | command <device> <mode> | write <device> <file>\n" +
			"           list the capture devices, record one to a file, send it a transport mode\n" +
			"           (Play, Stop, FastForward, FastRewind, Record, ...) or write a file back to it (needs\n" +
			"           WPF); --devices sets MELVIMEX_CAPTURE_DEVICES, the capture device stand-in";

		/// <summary>
		/// Milliseconds, so ten seconds; it bounds every WaitFor and the wait for the device's grab
		/// information in record.
		/// </summary>
		const int Timeout = 10000;

		static void WaitFor(Func<bool> condition, string what)
		{
			// The predicate sleeps 10 ms before each check, so the condition is polled about every
			// 10 ms until it holds or Timeout passes; then a TimeoutException such as "the device
			// did not play" is thrown.
			if (!SpinWait.SpinUntil(() => { Thread.Sleep(10); return condition(); }, Timeout))
				throw new TimeoutException("the device did not " + what);
		}

		public static int Run(string[] args)
		{
			// args[0] is the command name, so the job sits at args[1], or at args[3] when a
			// --devices value takes args[1] and args[2].
			int first = 1;
			if (args.Length > 2 && args[1] == "--devices")
			{
				// Set here, before Plugins.WithEngine below starts the engine.
				Environment.SetEnvironmentVariable("MELVIMEX_CAPTURE_DEVICES", args[2]);
				first = 3;
			}
			string job = args.Length > first ? args[first] : null;
			// list needs only the job; command and write need the device and one more argument;
			// record needs device, seconds and file. For example, "capture record cam 5" has 4
			// arguments, fewer than first + 4 = 5, so the usage is printed.
			if (job == null || (job != "list" && args.Length < first + 3) || (job == "record" && args.Length < first + 4))
			{
				Console.WriteLine("usage: melvimex\n" + Usage);
				return 2;
			}
			// Indetermination is left out of the accepted modes; the name is matched ignoring
			// case, as Enum.Parse at the command case parses it.
			string[] modes = Enum.GetNames(typeof(CaptureDeviceMode)).Where(m => m != "Indetermination").ToArray();
			if (job == "command" && !modes.Contains(args[first + 2], StringComparer.OrdinalIgnoreCase))
			{
				Console.WriteLine("no transport mode {0}: one of {1}", args[first + 2], String.Join(", ", modes));
				return 2;
			}

			// The work runs inside Plugins.WithEngine, and its return code becomes the command's.
			return Plugins.WithEngine("capture", () => Run(args, first, job));
		}

		static int Run(string[] args, int first, string job)
		{
			CaptureGraph graph = Engine.CreateCaptureGraph();
			if (graph == null)
			{
				Console.WriteLine("no captor plug-in found in {0}", Engine.getPluginDirPath());
				return 1;
			}
			using (graph)
			{
				int frames = 0;
				// analyzed is set by the first OnAnalyzed, so the device line prints once; record
				// waits on it. failed is set by a rendering error, and write polls it.
				ManualResetEventSlim analyzed = new ManualResetEventSlim(), failed = new ManualResetEventSlim();
				graph.OnAnalyzed += (video, audio) => { if (!analyzed.IsSet) Console.WriteLine("device {0}: controller {1}, output {2}", args[first + 1], graph.HasDeviceController(), graph.GetOutputFormat()); analyzed.Set(); };
				graph.onStartRendering += (g, has_visual, back_buffer, has_audio) => Console.WriteLine("rendering: video {0}, audio {1}", has_visual, has_audio);
				// frames is incremented atomically and read when the recording ends.
				graph.onRendered += (visual, surface, audio, packet) => { if (visual) Interlocked.Increment(ref frames); };
				graph.onRenderingError += (g, exc) => { Console.WriteLine("error: {0}", exc.Message); failed.Set(); };
				graph.SetUpInterfaceToDevices();
				var videoDevices = graph.GetConnectedVideoDevicesNameList();
				var audioDevices = graph.GetConnectedAudioDevicesNameList();
				if (job == "list")
				{
					Console.WriteLine("video devices: {0}", String.Join(", ", videoDevices.Keys));
					Console.WriteLine("audio devices: {0}", String.Join(", ", audioDevices.Keys));
					return 0;
				}

				string device = args[first + 1];
				// A name that is not a video device is tried as an audio device; ChooseDevice gets
				// that name and null for the other kind.
				bool isVideo = videoDevices.ContainsKey(device);
				if (!graph.ChooseDevice(isVideo ? device : null, isVideo ? null : device))
				{
					Console.WriteLine("no device {0}", device);
					return 1;
				}
				// A video device must reach Play first. An audio-only device has no transport, so
				// only record goes on.
				if (isVideo)
					WaitFor(() => graph.GetCaptureDeviceMode() == CaptureDeviceMode.Play, "play");
				else if (job != "record")
				{
					Console.WriteLine("device {0} has no deck", device);
					return 1;
				}

				switch (job)
				{
					case "record":
						string file = args[first + 3];
						// Width, Height and FrameRate are printed only after the device has been
						// analyzed.
						if (!analyzed.Wait(Timeout))
							throw new TimeoutException("the device gave no grab information");
						Console.WriteLine("{0}x{1} at {2:0.##} fps, audio {3}", graph.Width, graph.Height, graph.FrameRate, graph.HasAudio);
						// The options after the file are scanned in pairs. A --volume value is
						// parsed in the invariant culture, so "0.5" works in any locale.
						for (int i = first + 4; i + 1 < args.Length; i += 2)
							if (args[i] == "--volume")
								graph.SetVolume(float.Parse(args[i + 1], System.Globalization.CultureInfo.InvariantCulture));
						if (isVideo)
							graph.WriteDeviceToFile(file);
						else
							graph.WriteDeviceToFile(file, device, 0);
						// The seconds may be fractional: "2.5" sleeps 2500 ms before writing is
						// cancelled.
						Thread.Sleep((int)(double.Parse(args[first + 2], System.Globalization.CultureInfo.InvariantCulture) * 1000));
						graph.CancelWriting();
						Console.WriteLine("recorded {0} to {1} ({2} frames shown, volume {3})", device, file, frames, graph.GetVolume());
						return 0;
					case "command":
						CaptureDeviceMode mode = (CaptureDeviceMode)Enum.Parse(typeof(CaptureDeviceMode), args[first + 2], true);
						// The command is sent again on every poll until the device reports that
						// mode or Timeout passes.
						WaitFor(() => { graph.TransferDeviceCommand(mode); return graph.GetCaptureDeviceMode() == mode; }, "take " + mode);
						Console.WriteLine("device {0}: {1}", device, graph.GetCaptureDeviceMode());
						return 0;
					case "write":
						graph.WriteFileToDevice(args[first + 2]);
						// This wait has no timeout; it ends only on a rendering error or when the
						// device reports Stop.
						SpinWait.SpinUntil(() => { Thread.Sleep(10); return failed.IsSet || graph.GetCaptureDeviceMode() == CaptureDeviceMode.Stop; });
						if (failed.IsSet)
							return 1;
						Console.WriteLine("wrote {0} to {1}", args[first + 2], device);
						return 0;
				}
				// Reached by any other job name, after a device was chosen.
				Console.WriteLine("usage: melvimex\n" + Usage);
				return 2;
			}
		}
	}
}
