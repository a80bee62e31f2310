extern alias enc;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using AudioPlayback;
using Xunit;
using enc::MediaEncoders;
using MediaFile = enc::DShow.MediaFile;

namespace Tests
{
	/// <summary>
	/// Capture through DShowCapture on the capture device stand-in: a deck whose tape has 10 frames
	/// of 8x4 YUY2 at 30 fps (every byte of frame i is i) with their sound, a blank deck, a sound input.
	/// </summary>
	public class CaptureTests : IDisposable
	{
		const int Frames = 10;
		readonly string temp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		int frames;

		public CaptureTests()
		{
			Directory.CreateDirectory(temp);
			string tape = Path.Combine(temp, "tape"), mic = Path.Combine(temp, "mic");
			Write(tape, "stream 0: video 8x4 YUY2 30 fps; stream 1: audio 1 ch 3000 Hz 16 bit", 0, 1);
			Write(mic, "audio 1 ch 3000 Hz 16 bit", -1, 0);
			Environment.SetEnvironmentVariable("MELVIMEX_CAPTURE_DEVICES", "Cam=" + tape + ";Deck=" + Path.Combine(temp, "blank") + ";Mic=" + mic);
		}

		public void Dispose()
		{
			Environment.SetEnvironmentVariable("MELVIMEX_CAPTURE_DEVICES", null);
			Directory.Delete(temp, true);
		}

		internal static void Write(string path, string header, int video, int audio)
		{
			using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
			{
				writer.Write(Encoding.UTF8.GetBytes(header + "\n"));
				for (int i = 0; i < Frames; i++)
				{
					foreach (int stream in new[] { video, audio }.Where(s => s >= 0))
					{
						byte[] data = Enumerable.Repeat((byte)i, stream == video ? 64 : 200).ToArray();
						writer.Write(stream);
						writer.Write(i * 333333L);
						writer.Write((i + 1) * 333333L);
						writer.Write(data.Length);
						writer.Write(data);
					}
				}
			}
		}

		static List<byte[]> VideoFrames(string path)
		{
			MediaFile file = new MediaFile(path);
			int video = file.Streams.FindIndex(s => s.Video);
			return Enumerable.Range(0, file.Count).Select(file.Read).Where(s => s.Stream == video).Select(s => s.Data).ToList();
		}

		DShowCapture Open()
		{
			DShowCapture capture = new DShowCapture();
			capture.OnRenderedVideoData += () => Interlocked.Increment(ref frames);
			return capture;
		}

		static void Wait(Func<bool> condition)
		{
			Assert.True(SpinWait.SpinUntil(() => { Thread.Sleep(5); return condition(); }, 10000));
		}

		[Fact]
		public void RecordsTheTapeToAFileAndWritesTheFileBackToABlankTape()
		{
			string output = Path.Combine(temp, "out.avi");
			using (DShowCapture capture = Open())
			{
				Assert.Equal(new[] { "Cam", "Deck" }, capture.ConnectedVideoDevicesNameList.Keys);
				Assert.Equal(new[] { "Mic" }, capture.ConnectedAudioDevicesNameList.Keys);
				ManualResetEventSlim analyzed = new ManualResetEventSlim();
				capture.OnAnalyzed += (video, audio) => { if (video && audio) analyzed.Set(); };
				AudioPacket packet = new AudioPacket();
				capture.SetOutputAudioPacket(packet);
				Assert.True(capture.ChooseDevice("Cam", null));
				Assert.True(analyzed.Wait(10000));
				capture.WriteDeviceToFile(output);
				Wait(() => frames == Frames);
				capture.CancelWriting();
				Assert.Equal(0x0909 << 16, packet.getValue(0, 0));
				Assert.Equal(ColorFmt.YUY2, capture.GetColorFmt());

				// the recorded frames are the tape's last ones, through AVI Mux into the file
				List<byte[]> recorded = VideoFrames(output);
				int first = Frames - recorded.Count;
				Assert.InRange(first, 1, Frames - 1);
				Assert.Equal(Enumerable.Range(first, recorded.Count).Select(i => (byte)i), recorded.Select(f => f[0]));
				Assert.Contains("AVI Mux > File Writer", File.ReadLines(output).First());

				Assert.True(capture.ChooseDevice("Deck", null));
				Wait(() => capture.GetCaptureDeviceMode() == CaptureDeviceMode.Play);
				capture.WriteFileToDevice(output);
				Wait(() => capture.GetCaptureDeviceMode() == CaptureDeviceMode.Stop);
				Assert.Equal(recorded.Select(f => f[0]), VideoFrames(Path.Combine(temp, "blank")).Select(f => f[0]));
			}
		}

		[Fact]
		public void TransportCommandsGoThroughTheCommandTableAndOnlyDecksHaveOne()
		{
			using (DShowCapture capture = Open())
			{
				Assert.Equal(CaptureDeviceMode.Indetermination, capture.GetCaptureDeviceMode());
				Action<CaptureDeviceMode> send = mode => Wait(() => { capture.TransferDeviceCommand(mode); return capture.GetCaptureDeviceMode() == mode; });

				// choosing a deck plays it; rewinding and playing again hands the tape once more
				Assert.True(capture.ChooseDevice("Cam", null));
				Wait(() => frames == Frames);
				Assert.True(capture.HasDeviceController());
				send(CaptureDeviceMode.FastRewind);
				send(CaptureDeviceMode.Play);
				Wait(() => frames == 2 * Frames);
				foreach (CaptureDeviceMode mode in new[] { CaptureDeviceMode.Stop, CaptureDeviceMode.FastForward, CaptureDeviceMode.Record, CaptureDeviceMode.PlaySlowestReverse })
					send(mode);

				// a sound input has no transport: commands reach nothing and its mode is unknown;
				// beside a video name that no device has, the sound input is chosen alone
				Assert.True(capture.ChooseDevice("Gone", "Mic"));
				Wait(() => !capture.HasDeviceController());
				Assert.True(capture.ChooseDevice(null, "Mic"));
				Wait(() => !capture.HasDeviceController());
				capture.TransferDeviceCommand(CaptureDeviceMode.Play);
				Thread.Sleep(50);
				Assert.Equal(CaptureDeviceMode.Indetermination, capture.GetCaptureDeviceMode());
				Assert.Equal(CaptureOutputFormat.unknown, capture.GetOutputFormat());
			}
		}

		[Fact]
		public void AWriteBackThatCannotBeDoneFailsAndThePreviewComesBack()
		{
			string tape = Path.Combine(temp, "tape");
			byte[] before = File.ReadAllBytes(tape);
			using (DShowCapture capture = Open())
			{
				int errors = 0;
				capture.OnRenderingErrorEvt += e => Interlocked.Increment(ref errors);
				Action<CaptureDeviceMode> send = mode => Wait(() => { capture.TransferDeviceCommand(mode); return capture.GetCaptureDeviceMode() == mode; });

				// a missing file is not written: the tape is as it was and the deck plays it again
				Assert.True(capture.ChooseDevice("Cam", null));
				Wait(() => frames == Frames);
				capture.WriteFileToDevice(Path.Combine(temp, "missing.avi"));
				Wait(() => errors == 1);
				Assert.Equal(before, File.ReadAllBytes(tape));
				send(CaptureDeviceMode.FastRewind);
				send(CaptureDeviceMode.Play);
				Wait(() => frames == 2 * Frames);

				// a sound input has no deck to write to
				Assert.True(capture.ChooseDevice(null, "Mic"));
				capture.WriteFileToDevice(tape);
				Wait(() => errors == 2);
			}
		}
	}
}
