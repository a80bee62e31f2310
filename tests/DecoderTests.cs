extern alias enc;
extern alias fx;

using System;
using System.IO;
using System.Threading;
using AudioPlayback;
using Xunit;
using enc::MediaEncoders;
using fx::BlindEffects;

namespace Tests
{
	// The decoders are Elements and need WPF; these check what they play through: 002's
	// DShowPlayer, 006's MediaDecoder and Media Foundation, 007's QuickTime utilities and renderer.
	[Collection("Drawing")]
	public unsafe class DecoderTests : IDisposable
	{
		const long Frame = 33333300;	// the file's frame time (333333 x 100 ns)
		readonly string temp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		readonly string movie;

		// a file as the File Writer writes it: 10 frames of 8x4 YUY2 (every byte of frame i is i)
		// and mono 16-bit sound at 3000 Hz, 100 samples a frame
		public DecoderTests()
		{
			Directory.CreateDirectory(temp);
			movie = Path.Combine(temp, "clip.avi");
			CaptureTests.Write(movie, "input 0: (stream 0: video 8x4 YUY2 30 fps; stream 1: audio 1 ch 3000 Hz 16 bit) > AVI Mux > File Writer", 0, 1);
			Drawing.initialize(EngineTests.Window, 8, 4);
		}

		public void Dispose()
		{
			Drawing.uninitialize();
			Directory.Delete(temp, true);
		}

		static byte FirstByte(Texture texture)
		{
			void* bits;
			int pitch;
			D3D9.LockRect(texture.D3D9_GetTexture(), 0, &bits, &pitch);
			byte b = *(byte*)bits;
			D3D9.UnlockRect(texture.D3D9_GetTexture(), 0);
			return b;
		}

		static void Wait(Func<bool> done)
		{
			Assert.True(SpinWait.SpinUntil(done, 10000));
		}

		[Fact]
		public void DShowPlayerReadsTheFilesFormatsAndNoneOfAnUnknownFile()
		{
			MediaInfo info = (MediaInfo)DShowPlayer.getMediaInfo(movie);
			Assert.Equal(new[] { 8, 4 }, new[] { info.Width, info.Height });
			Assert.Equal(Frame, info.OneFrameTime);
			Assert.Equal(10 * Frame, info.Duration);
			Assert.True(info.HasVisual && info.HasAudio);
			File.WriteAllText(Path.Combine(temp, "text.avi"), "not a movie\n");
			Assert.Null(DShowPlayer.getMediaInfo(Path.Combine(temp, "text.avi")));
		}

		// schedule: busy until the frame covering the time is in the output texture; a seek goes
		// back; the audio is handed out up to one frame past the time, stamped from the start
		[Fact]
		public void DShowPlayerShowsTheScheduledFrameAndHandsOutItsSound()
		{
			using (DShowPlayer player = new DShowPlayer(true, false, null))
			using (DynamicTexture texture = new DynamicTexture(8, 4, ColorFmt.YUY2))
			{
				player.setSource(DShowPlayer.getMediaInfo(movie), true, true);
				player.createInstanceResource(0, null);
				Assert.Equal(ColorFmt.YUY2, player.mediaFormat);
				player.setOutputTexture(texture);
				long time = 5 * Frame + 1;
				player.schedule(false, true, TimeRemapState.NoTimeRemap, time);
				Wait(() => !player.isVideoBusy && !player.isAudioBusy);
				Assert.Equal(5, FirstByte(texture));
				using (AudioPacket packet = player.getAudioPacket())
				{
					Assert.Equal((int)((time + Frame) * 3000 / 1000000000L), packet.sampleCount);
					Assert.Equal(0, packet.timeStamp);
					Assert.Equal(0x0101 << 16, packet.samples[100]);	// frame 1's sound, every byte 1
				}
				player.schedule(true, true, TimeRemapState.NoTimeRemap, 2 * Frame + 1);
				Wait(() => !player.isVideoBusy);
				Assert.Equal(2, FirstByte(texture));
			}
		}

		// frames come out as YV12 (the file's YUY2 converted), audio up to one frame past the request
		[Fact]
		public void MediaDecoderDecodesTheRequestedFrameAndItsSound()
		{
			MediaFoundation.Startup();
			ValueType info = MediaDecoder.GetMediaInfo(movie);
			Assert.Equal(10 * Frame, ((MediaInfo)info).Duration);
			using (MediaDecoder decoder = new MediaDecoder(info, true, true, null, true))
			using (PlanerYUVTextureSetYV textures = new PlanerYUVTextureSetYV(8, 4))
			{
				decoder.Open(0);
				long time = 3 * Frame + 1;
				decoder.RequestFrame(false, true, TimeRemapState.NoTimeRemap, time);
				Wait(() => !decoder.IsBusy());
				Assert.True(decoder.TransferFrame(textures));
				Assert.Equal(new byte[] { 3, 3, 3 }, new[] { FirstByte(textures.texY), FirstByte(textures.texU), FirstByte(textures.texV) });
				Assert.True(decoder.HasAudioPacket());
				using (AudioPacket packet = decoder.PopAudioPacket())
					Assert.Equal((int)((time + Frame) * 3000 / 1000000000L), packet.sampleCount);
				Assert.False(decoder.HasAudioPacket());
			}
			Assert.Null(MediaDecoder.GetMediaInfo(Path.Combine(temp, "none.mp4")));
		}

		// a movie as the QuickTime stand-in keeps it: per track its media type and time scale and
		// its samples' durations (a sound sample of d frames holds d 16-bit stereo frames)
		string QuickTimeMovie(params (uint type, int scale, int[] durations)[] tracks)
		{
			string path = Path.Combine(temp, "movie.mov");
			using (BinaryWriter w = new BinaryWriter(File.Create(path)))
			{
				Action<string, int[], byte[]> chunk = (tag, values, tail) =>
				{
					w.Write(tag.ToCharArray());
					w.Write(values.Length * 4 + tail.Length);
					foreach (int v in values) w.Write(v);
					w.Write(tail);
				};
				for (int id = 1; id <= tracks.Length; id++)
				{
					bool sound = tracks[id - 1].type == 0x736F756E;
					chunk("trak", new[] { id, sound ? 0 : 2, sound ? 0 : 2 }, new byte[0]);
					chunk("mdia", new[] { id, (int)tracks[id - 1].type, tracks[id - 1].scale }, new byte[0]);
					int frame = 0;
					foreach (int d in tracks[id - 1].durations)
					{
						byte[] data = new byte[sound ? d * 4 : 16];
						for (int i = 0; i < data.Length; i += 2) data[i + 1] = 1;
						if (!sound) data[0] = (byte)frame++;	// a video sample's first byte is its index
						chunk("smpl", new[] { id, d, data.Length }, data);
					}
				}
			}
			return path;
		}

		const uint Video = 0x76696465, Sound = 0x736F756E, Mpeg = 0x4D504547;

		[Fact]
		public void QuickTimeExtractionDurationIsTheLongestSoundTrack()
		{
			using (QTGrabVideoRenderer r = new QTGrabVideoRenderer(true))
			{
				r.open(QuickTimeMovie((Sound, 600, new[] { 1200 }), (Sound, 600, new[] { 1000, 2000 }), (Video, 600, new[] { 6000 })));
				Assert.Equal(5.0, QTUtility.GetMovieExtractionDuration(r.pQTMovie));
			}
		}

		// the static frame rate is samples times scale over duration; an MPEG movie counts its
		// frames over the movie's duration (its own scale left aside)
		[Fact]
		public void QuickTimeStaticFrameRateAndMpegFrameCount()
		{
			using (QTGrabVideoRenderer r = new QTGrabVideoRenderer(true))
			{
				r.open(QuickTimeMovie((Video, 600, new[] { 20, 20, 20 })));
				Assert.Equal(30.0, r.getStaticFrameRate());
			}
			using (QTGrabVideoRenderer r = new QTGrabVideoRenderer(true))
			{
				r.open(QuickTimeMovie((Mpeg, 1200, new[] { 48, 48, 48, 48, 48 })));
				Assert.Equal(5, QTUtility.GetMPEGFrameCount(r.pQTMovie));
				Assert.Equal(25.0, r.getStaticFrameRate());
			}
		}

		// frame k asked for is frame k read: from DirectShow opened at frame k, its texture handed
		// over after its graph has run (as DirectShowDecoder does), and from QuickTime at the
		// timeline's frame times (k x 33333333 ns at 30 fps)
		[Fact]
		public void TheFrameAskedForIsTheFrameRead()
		{
			using (DShowPlayer player = new DShowPlayer(true, false, null))
			using (DynamicTexture texture = new DynamicTexture(8, 4, ColorFmt.YUY2))
			{
				player.setSource(DShowPlayer.getMediaInfo(movie), true, true);
				player.createInstanceResource(4 * Frame + 1, null);
				Thread.Sleep(200);	// the graph reaches frame 4 meanwhile
				player.setOutputTexture(texture);
				player.schedule(false, true, TimeRemapState.NoTimeRemap, 4 * Frame + 1);
				Wait(() => !player.isVideoBusy);
				Assert.Equal(4, FirstByte(texture));
			}
			using (QTPlayer player = new QTPlayer(QTPlayer.getMediaInfo(QuickTimeMovie((Video, 600, new[] { 20, 20, 20, 20 }))), false, true))
			using (DynamicTexture texture = new DynamicTexture(2, 2, ColorFmt.A8R8G8B8))
			{
				for (int k = 0; k < 4; k++)
				{
					player.fetch(false, true, true, TimeRemapState.NoTimeRemap, k * 33333333L);
					Wait(() => player.canGetGrabData);
					player.getImage(texture);
					Assert.Equal(k, FirstByte(texture));
				}
			}
		}

		// one piece of sound (4096 bytes) is buffered as full-scale samples and drained whole
		[Fact]
		public void QuickTimeAudioBufferTakesOnePieceAndDrainsIt()
		{
			using (QTGrabVideoRenderer r = new QTGrabVideoRenderer(false))
			{
				r.open(QuickTimeMovie((Sound, 8000, new[] { 800, 800, 800 })));
				QTGrabAudioRenderer audio = r.pQTGrabAudioRenderer;
				fx::Pointer start = default(fx::Pointer);
				audio.framePlay(r.pQTMovie, &start);
				Assert.True(audio.isFirstSampleReceived());
				Assert.Equal(2048, audio.getBufferedCount());
				int* samples = stackalloc int[2048];
				Assert.True(audio.getAudioSample(samples, 2048 * 4));
				Assert.Equal(1 << 24, samples[2047]);
				Assert.Equal(0, audio.getBufferedCount());
				Assert.False(audio.getAudioSample(samples, 4));
			}
		}
	}
}
