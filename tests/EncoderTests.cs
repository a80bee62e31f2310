/*
 * Encodes three frames and their sound through each DirectShow encoder wrapper, using the call
 * order in Encode. It then parses the written file with Read and checks its streams with
 * CheckStreams, or reads the header line that lists the joined temporary tracks. Every test works
 * in its own temporary folder, which Dispose deletes. The remaining tests call the native helpers
 * in Module1 directly through raw pointers: Intel output parameters, the H.264 bit reader,
 * start-code search and picture order count, and the audio deque, both managed and native.
 */
extern alias enc;

using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using AudioPlayback;
using Xunit;
using enc::MediaEncoders;
using Native = enc::Module1;

namespace Tests
{
	public unsafe class EncoderTests : IDisposable
	{
		/// <summary>
		/// 1600 samples a packet is one frame's sound at 48000 Hz and 30 fps (48000 / 30 = 1600).
		/// </summary>
		const int W = 32, H = 24, Frames = 3, Rate = 48000, Channels = 2, PacketSamples = 1600;
		readonly string temp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

		public EncoderTests()
		{
			Directory.CreateDirectory(temp);
		}

		public void Dispose()
		{
			Directory.Delete(temp, true);
		}

		/// <summary>
		/// A frame in the encoder's input format whose every byte is its number.
		/// </summary>
		sealed class Frame : SystemMemorySurface
		{
			/// <summary>
			/// The byte that every copy writes; frames are numbered from 1.
			/// </summary>
			readonly byte fill;

			/// <summary>
			/// The base surface is built as NV12, then privateFormat is replaced by the encoder's
			/// input format, so the frame reports that format while copySurface ignores any layout.
			/// </summary>
			public Frame(ColorFmt format, byte fill) : base(W, H, ColorFmt.NV12)
			{
				privateFormat = format;
				this.fill = fill;
			}

			public override void copySurface(byte* buffer, int size)
			{
				// Fills the whole buffer the encoder hands over, whatever size it asks for, so the
				// sample size in the output depends only on the encoder's format.
				for (int i = 0; i < size; i++) buffer[i] = fill;
			}
		}

		/// <summary>
		/// The caller's sequence: begin, per frame writeVideo and writeAudio until the packet is
		/// drained (in pieces of 1000), end, Dispose. Answers the output path.
		/// </summary>
		string Encode(DShowEncoder encoder, string name, bool video = true)
		{
			string path = Path.Combine(temp, name);
			// Audio-only encoding passes a 0x0 frame size and then skips writeVideo.
			encoder.begin(path, video ? W : 0, video ? H : 0, 29.97, Channels, Rate);
			for (int f = 0; f < Frames; f++)
			{
				// Presentation time in ns at 29.97 fps: frame 1 is 1 × 10^9 × 1001 / 30000 =
				// 33366666 ns.
				long time = f * 1000000000L * 1001 / 30000;
				if (video)
					using (var frame = new Frame(encoder.getInputVideoColorFormat(), (byte)(f + 1)))
						encoder.writeVideo(frame, time);
				using (var packet = new AudioPacket(Rate, Channels) { sampleCount = PacketSamples })
				{
					packet.samples = (int*)Marshal.AllocHGlobal(PacketSamples * Channels * 4);
					// The value i sits in the upper 16 bits of each 32-bit sample.
					for (int i = 0; i < PacketSamples * Channels; i++) packet.samples[i] = i << 16;
					// writeAudio takes at most 1000 samples per call, so each 1600-sample packet
					// needs two calls, 1000 and then 600; each call must return more than zero.
					while (packet.unsoundedDataCount > 0)
						Assert.True(encoder.writeAudio(packet, 1000, time) > 0);
				}
			}
			encoder.end();
			((IDisposable)encoder).Dispose();
			return path;
		}

		/// <summary>
		/// The File Writer stand-in's file: its header line, then per stream the sample sizes and
		/// start times.
		/// </summary>
		static string Read(string path, out Dictionary<int, List<KeyValuePair<long, int>>> streams)
		{
			// Records follow the layout that CaptureTests.Write produces: stream number, start,
			// end (skipped here), data length and data.
			streams = new Dictionary<int, List<KeyValuePair<long, int>>>();
			using (var reader = new BinaryReader(File.OpenRead(path)))
			{
				var line = new List<byte>();
				// Reads the header one byte at a time up to the newline, which is not kept.
				for (byte b; (b = reader.ReadByte()) != '\n'; ) line.Add(b);
				while (reader.BaseStream.Position < reader.BaseStream.Length)
				{
					int stream = reader.ReadInt32();
					long start = reader.ReadInt64();
					reader.ReadInt64();
					int length = reader.ReadInt32();
					reader.ReadBytes(length);
					if (!streams.ContainsKey(stream)) streams[stream] = new List<KeyValuePair<long, int>>();
					// Samples are grouped per stream, in file order, as (start, length) pairs.
					streams[stream].Add(new KeyValuePair<long, int>(start, length));
				}
				return Encoding.UTF8.GetString(line.ToArray());
			}
		}

		static int Total(List<KeyValuePair<long, int>> samples)
		{
			int total = 0;
			foreach (var s in samples) total += s.Value;
			return total;
		}

		/// <summary>
		/// Video stream 0 holds every frame at the input format's size, timed by frame number;
		/// audio stream 1 holds all the PCM, 16 bits a sample.
		/// </summary>
		static void CheckStreams(Dictionary<int, List<KeyValuePair<long, int>>> streams, int bytesPerPixel)
		{
			Assert.Equal(Frames, streams[0].Count);
			Assert.All(streams[0], s => Assert.Equal(W * H * bytesPerPixel, s.Value));
			// Starts are the frame number × 333667 in 100 ns units: frame 2 is 667334, not the
			// 667333 that its 66733333 ns time would give.
			Assert.Equal(new[] { 0L, 333667L, 667334L }, streams[0].ConvertAll(s => s.Key).ToArray());
			// 3 packets × 1600 samples × 2 channels × 2 bytes = 19200 bytes of PCM.
			Assert.Equal(Frames * PacketSamples * Channels * 2, Total(streams[1]));
		}

		[Fact]
		public void AviEncodesThroughTheDVCodecIntoTheAviMux()
		{
			var encoder = new DShowAVIEncoder();
			// The codec that getDVCodec offers must pass isDVCodec before it is handed back to
			// setProfile; the header then names the DV Video Encoder with broadcast type 1.
			Assert.True(DShowAVIEncoder.isDVCodec(encoder.getDVCodec()));
			encoder.setProfile(true, true, encoder.getDVCodec(), null, 1);
			string header = Read(Encode(encoder, "out.avi"), out var streams);
			Assert.Contains("DV Video Encoder (broadcast type=1)", header);
			Assert.Contains("AVI Mux", header);
			// The encoder's input format takes 4 bytes a pixel, so each video sample is 32 × 24 ×
			// 4 = 3072 bytes.
			CheckStreams(streams, 4);
		}

		[Fact]
		public void Mpeg2EncoderFeedsOneFilterWithBothStreams()
		{
			string header = Read(Encode(new DShowMpeg2Encoder(), "out.mpg"), out var streams);
			// Both pins come from Export Source into a single MPEG-2 encoder, with the video as
			// GRAY32.
			Assert.Contains("(stream 0: video 32x24 GRAY32 29.97 fps from Export Source; stream 1: audio 2 ch 48000 Hz 16 bit from Export Source) > MainConcept MPEG-2 Encoder > File Writer", header);
			CheckStreams(streams, 4);
		}

		[Fact]
		public void MainConceptEncoderUsesTheProfile()
		{
			var encoder = new DShowMCEncoder();
			// The profile values come back in the filter names: preset 3, aspect ratio 2, quality
			// Best and the increase-audio-fps flag.
			encoder.setProfileMPEG2(3, 2, DShowMCEncoder.Quality.Best, W, H, 29.97, true);
			string header = Read(Encode(encoder, "out.m2p"), out var streams);
			Assert.Contains("MainConcept MPEG-2 Video Encoder (preset=3, quality=Best, aspect ratio=2, increase audio fps=True)", header);
			Assert.Contains("MainConcept AAC Encoder", header);
			Assert.Contains("MainConcept MPEG Multiplexer (container=MPEG_PS)", header);
			CheckStreams(streams, 4);
		}

		[Fact]
		public void NvEncoderJoinsItsTemporaryFilesWithMP4Box()
		{
			var encoder = new DShowNvEncoder();
			encoder.setProfile(true, true, NvCodecType.H264);
			string path = Encode(encoder, "out.mp4");
			// Succeeded reports whether the join went through; afterwards no nvenc_ temporary
			// files are left in the DravoNia temp folder.
			Assert.True(encoder.Succeeded);
			string header = File.ReadAllText(path);
			Assert.StartsWith("MP4Box stand-in: fps 29.97; track 1: nvenc_video", header);
			Assert.Contains("NVENC H.264 Encoder", header);
			Assert.Contains("MainConcept AAC Encoder", header);
			Assert.Empty(Directory.GetFiles(Path.Combine(Path.GetTempPath(), "DravoNia"), "nvenc_*"));
		}

		[Fact]
		public void WavEncoderWritesTheAudioOnly()
		{
			var encoder = new DShowWavEncoder();
			encoder.setProfile(true);
			// setProfile(false) is refused with NormalError; true is accepted.
			Assert.Throws<NormalError>(() => encoder.setProfile(false));
			// Without video, the audio becomes stream 0 and its total is the full 19200 bytes.
			string header = Read(Encode(encoder, "out.wav", false), out var streams);
			Assert.Contains("audio 2 ch 48000 Hz 16 bit from Export Source) > WAV Dest > File Writer", header);
			Assert.Equal(Frames * PacketSamples * Channels * 2, Total(streams[0]));
		}

		[Fact]
		public void IntelMP4EncoderBuildsItsGraphThroughTheHooks()
		{
			var encoder = new DShowIntelMSDKMP4Encoder { HasAudio = true };
			encoder.configure(1, 4000, 6000, 2, true);
			// The Intel graph takes UYVY at 2 bytes a pixel, so CheckStreams is told 2;
			// configure's last two arguments appear as bitrate index 2 and high speed True.
			string header = Read(Encode(encoder, "out.mp4"), out var streams);
			Assert.True(encoder.Succeeded);
			Assert.Contains("video 32x24 UYVY 29.97 fps from Export Source > Intel Media SDK H.264 Encoder (high speed=True)", header);
			Assert.Contains("Intel Media SDK AAC Encoder (bitrate index=2)) > Intel Media SDK MP4 Muxer", header);
			CheckStreams(streams, 2);
		}

		[Fact]
		public void IntelBDEncoderWritesVideoAndAudioApart()
		{
			// With AudioOutputPath set, the sound goes to its own file: the video file has only
			// stream 0 with three frames, and the audio file's stream 0 holds all the PCM.
			var encoder = new DShowIntelMSDKBDMpeg2Encoder { HasAudio = true, AudioOutputPath = Path.Combine(temp, "out.aac") };
			encoder.configure(DShowIntelMSDKBDMpeg2Encoder.Preset.HD_PAL, 256, true);
			Read(Encode(encoder, "out.m2v"), out var video);
			Read(encoder.AudioOutputPath, out var audio);
			Assert.Equal(Frames, video[0].Count);
			Assert.Equal(Frames * PacketSamples * Channels * 2, Total(audio[0]));
		}

		[Fact]
		public void IntelDeviceEncoderMuxesWithMP4BoxAndRemovesItsTemporaryFiles()
		{
			var encoder = new DShowIntelMSDKMP4DeviceEncoder { HasAudio = true };
			encoder.configurePS3(5000);
			string path = Encode(encoder, "out.mp4");
			string header = File.ReadAllLines(path)[0];
			// The first line lists the temporary device_video and device_audio files as tracks 1
			// and 2; afterwards they are gone from the DravoNia folder.
			Assert.StartsWith("MP4Box stand-in: fps 29.97; track 1: device_video", header);
			Assert.Contains("track 2: device_audio", header);
			Assert.Empty(Directory.GetFiles(Path.Combine(Path.GetTempPath(), "DravoNia"), "device_*"));
		}

		[Theory]
		[InlineData(60.5, 60)]
		[InlineData(59.95, 59.94)]
		[InlineData(29.95, 29.97)]
		[InlineData(29.5, 25)]
		[InlineData(23.976, 23.97)]
		[InlineData(14.95, 14.98)]
		[InlineData(11, 30)]
		public void FrameRatesSnapToTheStandardOnes(double fps, double expected)
		{
			// Snapping is not plain rounding: 29.5 gives 25 rather than 29.97, and 11 gives 30.
			Assert.Equal(expected, DShowNvEncoder.getValidFps(fps));
		}

		[Fact]
		public void FrameSizesRoundUpToTheCodecsAlignment()
		{
			int w = 1278, h = 719;
			// For H.264, 1278x719 rounds up to 1280x720.
			DShowMCEncoder.validateH264ImageSize(ref w, ref h);
			Assert.Equal((1280, 720), (w, h));
			w = 1366; h = 767;
			DShowMCEncoder.validateMPEG2ImageSize(ref w, ref h);
			// For MPEG-2, 1366 rounds up to 1368, the next multiple of 8, and 767 rounds up to
			// 768.
			Assert.Equal((1368, 768), (w, h));
		}

		static (int, int, int) Fields(byte* config, int a, int b, int c)
		{
			// Reads three 16-bit fields at byte offsets a, b and c of the configuration block.
			return (*(ushort*)(config + a), *(ushort*)(config + b), *(ushort*)(config + c));
		}

		/// <summary>
		/// DVD: sample aspect from the lines and the 4:3 or 16:9 shape, video bitrate in kbps
		/// capped at 6000; MP4: the H.264 profile code of the index, the nearest for one outside.
		/// </summary>
		[Fact]
		public void IntelParametersFollowTheStandardAndCapTheBitrate()
		{
			// One 1024-byte stack buffer serves first as the OutputConfig and then as the
			// ConfigBlock.
			byte* config = stackalloc byte[1024];
			Native.ConfigureOutput((enc::OutputConfig*)config, true, true, 8000000);
			// 8000000 gives 8000 kbps, capped to 6000; the aspect fields read 1920 and 2160.
			Assert.Equal((1920, 2160, 6000), Fields(config, 310, 312, 346));
			Native.ConfigureOutput((enc::OutputConfig*)config, false, false, 4000000);
			// 4000000 gives 4000 kbps, under the cap; these flags give aspect fields of 9216 and
			// 6480.
			Assert.Equal((9216, 6480, 4000), Fields(config, 310, 312, 346));
			Native.ConfigureH264Profile((enc::ConfigBlock*)config, 7, 3000, 5000);
			// Index 7 yields profile code 100, and the two bitrates land unchanged at offsets 346
			// and 348.
			Assert.Equal((100, 3000, 5000), Fields(config, 324, 346, 348));
		}

		/// <summary>
		/// Lays out a BitReader by hand in 16 bytes: the data pointer in the first 8, the length at
		/// 8 and the bit position, 0, at 12.
		/// </summary>
		static enc::BitReader* Reader(byte* data, int length, byte* memory)
		{
			*(IntPtr*)memory = (IntPtr)data;
			*(int*)(memory + 8) = length;
			*(int*)(memory + 12) = 0;
			return (enc::BitReader*)memory;
		}

		[Fact]
		public void H264HelpersReadExpGolombCodesStartCodesAndPictureOrder()
		{
			// 1 010 011 00100 00111 then 011 00100: ue 0, 1, 2, 3, 6, then se −1, 2
			byte* bits = stackalloc byte[] { 0b10100110, 0b01000011, 0b10110010, 0b00000000 };
			byte* memory = stackalloc byte[16];
			var reader = Reader(bits, 4, memory);
			Assert.Equal(new uint[] { 0, 1, 2, 3, 6 }, new[] { Native.ReadBits(reader), Native.ReadBits(reader), Native.ReadBits(reader), Native.ReadBits(reader), Native.ReadBits(reader) });
			// Signed values map from the code number: 011 is 2, giving −1, and 00100 is 3, giving
			// +2.
			Assert.Equal((-1, 2), (Native.ReadSignedBits(reader), Native.ReadSignedBits(reader)));

			// Two stray bytes, then a four-byte prefix 00 00 00 01 before 0x67 at 6, then a
			// three-byte prefix before 0x68 at 10; the data ends 12 bytes in.
			byte* stream = stackalloc byte[] { 9, 9, 0, 0, 0, 1, 0x67, 0, 0, 1, 0x68, 0 };
			byte* parser = (byte*)Marshal.AllocHGlobal(266816);
			try
			{
				*(IntPtr*)(parser + 266792) = (IntPtr)(stream + 12);
				// Each search returns the byte just after the prefix it finds, and a search that
				// starts at that byte moves on to the next prefix; past the last prefix it returns
				// null.
				Assert.Equal((IntPtr)(stream + 6), (IntPtr)Native.FindStartCode((enc::H264Parser*)parser, stream));
				Assert.Equal((IntPtr)(stream + 10), (IntPtr)Native.FindStartCode((enc::H264Parser*)parser, stream + 6));
				Assert.Equal(IntPtr.Zero, (IntPtr)Native.FindStartCode((enc::H264Parser*)parser, stream + 10));
			}
			finally
			{
				Marshal.FreeHGlobal((IntPtr)parser);
			}

			// POC lsb wraps at 16: previous lsb 14, now 2 → msb 16, top 18, bottom 18 + 1.
			int* state = stackalloc int[6];
			byte* slice = stackalloc byte[4] { 0, 1, 0, 0 };
			// state[0] and state[1] hold the previous msb and lsb; slice flag byte 1 is set.
			state[0] = 0; state[1] = 14;
			Native.UpdateMotionPrediction((enc::PocState*)state, (enc::PocState.SliceFlags*)slice, 2, 1, 0);
			// The results land in state[4] and state[5], and the new msb 16 and lsb 2 replace the
			// previous pair for the next slice.
			Assert.Equal((18, 19, 16, 2), (state[4], state[5], state[0], state[1]));
		}

		[Fact]
		public void AudioDequePushesConvertsWrapsAndPops()
		{
			using (var deque = new AudioDequeManaged(8, Rate, Channels))
			{
				// Pushing 6 and popping 4 leaves 2 counted; the packet's sampleCount is 2 and its
				// samples are silent (samples[3] is 0).
				deque.pushBackSilence(6);
				using (AudioPacket packet = deque.popAudioPacket(4))
					Assert.Equal((2, 0, 2), (packet.sampleCount, packet.samples[3], deque.getCount()));
				deque.pushBackSilence(10);
				// Pushing 10 more onto 2 fills the capacity of 8 with no empty slot, while the
				// total count reaches 12.
				Assert.Equal((8, 0, 12), (deque.getCount(), deque.getEmptyCount(), deque.getTotalCount()));
			}

			// The native ring gets a 32-byte header from AllocateHeap and room for 4 values.
			var ring = Native.ConstructDeque((enc::DequeNative*)Native.AllocateHeap(32u), 4);
			short* input = stackalloc short[] { 1, -2, 3, 4, 5 };
			int* output = stackalloc int[4];
			Native.PushBackShorts(ring, input, 3, 2);
			Native.PopFrontCopy(ring, output, 2);
			Native.PushBackShorts(ring, input + 3, 2, 2);
			// 1 and −2 are popped first; 4 and 5 then wrap past the ring's end behind 3, and the
			// last pop returns 3, 4 and 5 shifted into the upper 16 bits.
			Native.PopFrontCopy(ring, output, 3);
			Assert.Equal(new[] { 3 << 16, 4 << 16, 5 << 16 }, new[] { output[0], output[1], output[2] });
			// DestroyDeque releases the ring built above.
			Native.DestroyDeque(ring);
		}
	}
}
