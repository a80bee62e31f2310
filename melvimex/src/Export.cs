/*
 * The export command: starts the engine, builds the timeline the render command builds (its
 * options and clips) and renders the whole of it through Graph in strict mode into the encoder of
 * the format named: each rendered picture is read back in the encoder's input format and written,
 * each audio packet written until it is drained; then the encoder ends. The formats are 002's
 * encoders by name (one table: each entry makes its encoder and sets its profile from the encoder
 * options) and QuickTime's and wmv (QuickTimeWMV). EncoderFeed is the encoder's side of it and
 * names no WPF type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using AudioPlayback;
using MediaEncoders;
using IEncoder = AudioPlayback.IEncoder;

namespace melvimex
{
	static class Export
	{
		public const string Usage =
			"  export   <format> [encoder options] <output> [render options] <file>...\n" +
			"           render the whole timeline render builds into the encoder of the format (needs WPF)\n" +
			"           avi [--codec name|DV] [--audio-codec name] [--broadcast n], mpeg2, nv-h264, wav,\n" +
			"           mc-mpeg2 / mc-h264 / mc-mp4 [--preset n] [--quality Fastest..Best],\n" +
			"           msdk-mp4 [--profile n] [--bitrate avg:max] [--audio-bitrate n], msdk-dvd [--standard ntsc|pal]\n" +
			"           [--aspect 4:3|16:9] [--bitrate bps], msdk-bd-mpeg2 [--preset FullHD_NTSC|HD_NTSC|FULLHD_PAL|HD_PAL]\n" +
			"           [--audio-bitrate n], msdk-bd-h264 (audio beside the output as .aac),\n" +
			"           msdk-device-mp4 [--device iPod|iPhone3G|iPhone4|iPad|iPad3|PS3|PSP|PSVita|Mobile3G|AppleTV|OldAppleTV]\n" +
			"           [--bitrate avg:max]; Ctrl+C cancels a QuickTime conversion, ends any other\n";

		/// <summary>What an encoder's profile is set up from.</summary>
		sealed class Job
		{
			public string[] Options;
			public string Output;
			public bool Video, Audio;
			public Render.Timeline Timeline;

			public string Option(string name, string fallback)
			{
				return QuickTimeWMV.Option(Options, name, fallback);
			}

			public int[] Numbers(string name, string fallback)
			{
				return Option(name, fallback).Split(':').Select(int.Parse).ToArray();
			}
		}

		static DShowMCEncoder.Quality Quality(Job j)
		{
			return (DShowMCEncoder.Quality)Enum.Parse(typeof(DShowMCEncoder.Quality), j.Option("--quality", "Balance"), true);
		}

		static DShowAVICodec Codec(List<DShowAVICodec> codecs, string name)
		{
			return name == null ? null : codecs.First(c => c.name == name);
		}

		static readonly Dictionary<string, Func<Job, IEncoder>> Encoders = new Dictionary<string, Func<Job, IEncoder>>
		{
			{ "avi", j =>
				{
					var e = new DShowAVIEncoder();
					string codec = j.Option("--codec", "DV");
					e.setProfile(j.Video, j.Audio, codec == "DV" ? e.getDVCodec() : Codec(e.vcmCodecList, codec),
						Codec(e.acmCodecList, j.Option("--audio-codec", null)), int.Parse(j.Option("--broadcast", "0")));
					return e;
				} },
			{ "mpeg2", j => new DShowMpeg2Encoder() },
			{ "mc-mpeg2", j =>
				{
					var e = new DShowMCEncoder();
					e.setProfileMPEG2(int.Parse(j.Option("--preset", "0")), 0, Quality(j), j.Timeline.Width, j.Timeline.Height, j.Timeline.FrameRate);
					return e;
				} },
			{ "mc-h264", j =>
				{
					var e = new DShowMCEncoder();
					e.setProfileH264(int.Parse(j.Option("--preset", "0")), Quality(j), DShowMCEncoder.ContainerKind.MPEG_TS);
					return e;
				} },
			{ "mc-mp4", j =>
				{
					var e = new DShowMCEncoder();
					e.setProfileH264(int.Parse(j.Option("--preset", "0")), Quality(j), DShowMCEncoder.ContainerKind.MP4);
					return e;
				} },
			{ "nv-h264", j =>
				{
					var e = new DShowNvEncoder();
					e.setProfile(j.Video, j.Audio, NvCodecType.H264);
					return e;
				} },
			{ "msdk-mp4", j =>
				{
					var e = new DShowIntelMSDKMP4Encoder { HasAudio = j.Audio };
					int[] bitrate = j.Numbers("--bitrate", "4000:6000");
					e.configure(int.Parse(j.Option("--profile", "1")), bitrate[0], bitrate[bitrate.Length - 1], int.Parse(j.Option("--audio-bitrate", "2")), false);
					return e;
				} },
			{ "msdk-dvd", j =>
				{
					var e = new DShowIntelMSDKDVDEncoder { HasAudio = j.Audio };
					e.configure(j.Option("--standard", "ntsc") == "ntsc", j.Option("--aspect", "16:9") == "4:3", int.Parse(j.Option("--bitrate", "6000000")));
					return e;
				} },
			{ "msdk-bd-mpeg2", j =>
				{
					var e = new DShowIntelMSDKBDMpeg2Encoder { HasAudio = j.Audio, AudioOutputPath = Path.ChangeExtension(j.Output, ".aac") };
					e.configure((DShowIntelMSDKBDMpeg2Encoder.Preset)Enum.Parse(typeof(DShowIntelMSDKBDMpeg2Encoder.Preset), j.Option("--preset", "FullHD_NTSC"), true),
						int.Parse(j.Option("--audio-bitrate", "256")), false);
					return e;
				} },
			{ "msdk-bd-h264", j =>
				{
					var e = new DShowIntelMSDKBDH264Encoder { HasAudio = j.Audio, AudioOutputPath = Path.ChangeExtension(j.Output, ".aac") };
					e.configure(false);
					return e;
				} },
			{ "msdk-device-mp4", j =>
				{
					var e = new DShowIntelMSDKMP4DeviceEncoder { HasAudio = j.Audio };
					// configureIPod(), configurePS3(bitrate), configureIPad(average, max), ...
					MethodInfo configure = e.GetType().GetMethod("configure" + j.Option("--device", "iPod"), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
					int[] bitrate = j.Numbers("--bitrate", "2500:5000");
					configure.Invoke(e, bitrate.Take(configure.GetParameters().Length).Cast<object>().ToArray());
					return e;
				} },
			{ "wav", j =>
				{
					var e = new DShowWavEncoder();
					e.setProfile(j.Audio);
					return e;
				} },
		};

		public static int Run(string[] args)
		{
			int output = 2;
			while (output + 1 < args.Length && args[output].StartsWith("--"))
				output += 2;
			if (output + 1 >= args.Length) { Console.WriteLine("usage: melvimex\n" + Usage + QuickTimeWMV.Usage()); return 2; }
			var job = new Job { Options = args.Skip(2).Take(output - 2).ToArray(), Output = Path.GetFullPath(args[output]) };
			// the job on the host's WPF thread, as render's: a text clip takes its text property there
			return Plugins.WithEngine("export", () => Save.OnWpfThread(() =>
			{
				job.Timeline = Render.Parse(args, output + 1, new Render.Timeline { Frames = int.MaxValue });
				if (job.Timeline.Clips.Count == 0) { Console.WriteLine("export: no clips"); return 2; }
				using (Graph timeline = Render.Build(job.Timeline))
				{
					job.Video = timeline.hasVisual;
					job.Audio = timeline.hasAudio;
					Func<Job, IEncoder> create;
					IEncoder encoder = QuickTimeWMV.Create(args[1], job.Options) ?? (Encoders.TryGetValue(args[1], out create) ? create(job) : null);
					if (encoder == null) { Console.WriteLine("export: no format {0}", args[1]); return 2; }
					ConsoleCancelEventHandler cancel = (sender, e) => { e.Cancel = encoder is QTEncoder; QuickTimeWMV.Cancel(encoder); };
					Console.CancelKeyPress += cancel;
					try
					{
						int result;
						Render.Timeline t = job.Timeline;
						EncoderFeed feed;
						using (feed = new EncoderFeed(encoder, job.Output, job.Video ? t.Width : 0, job.Video ? t.Height : 0, t.FrameRate,
							job.Audio ? Engine.NumChannels : 0, Engine.SamplesPerSec))
						{
							timeline.onRendered += feed.Write;
							result = Render.RenderFrames(timeline, t);
						}
						Console.WriteLine(result == 0 ? "exported to {0} {1}" : "export to {0} failed", job.Output, feed.Finished);
						return result;
					}
					finally { Console.CancelKeyPress -= cancel; }
				}
			}));
		}
	}

	/// <summary>
	/// The encoder's side of an export (it names no WPF type): begin, then per rendered frame the
	/// picture read back in the encoder's input format and the audio packet written until it is
	/// drained, and on Dispose end, the encoder's result (Finished) and the encoder's Dispose.
	/// </summary>
	public sealed class EncoderFeed : IDisposable
	{
		readonly IEncoder encoder;
		readonly long frameTime;
		SystemMemorySurface surface;
		int frames;
		public string Finished { get; private set; }

		public EncoderFeed(IEncoder encoder, string path, int width, int height, double fps, int channels, int rate)
		{
			this.encoder = encoder;
			frameTime = (long)(1.0 / fps * 1e+09);
			encoder.begin(path, width, height, fps, channels, rate);
		}

		/// <summary>Graph.onRendered's handler.</summary>
		public void Write(bool visual, IRenderTarget target, bool audio, AudioPacket packet)
		{
			if (visual)
			{
				surface = target.GetResultSysSurface(surface, encoder.getInputVideoColorFormat());
				encoder.writeVideo(surface, frames++ * frameTime);
			}
			while (audio && packet.unsoundedDataCount > 0)
			{
				int left = packet.unsoundedDataCount;
				encoder.writeAudio(packet, left, packet.soundedTimeStamp);
				if (packet.unsoundedDataCount == left)
					break; // the encoder takes no audio
			}
		}

		public void Dispose()
		{
			try
			{
				encoder.end();
				Finished = QuickTimeWMV.Finished(encoder);
			}
			finally
			{
				if (surface != null)
					surface.Dispose();
				IDisposable disposable = encoder as IDisposable;
				if (disposable != null)
					disposable.Dispose();
			}
		}
	}
}
