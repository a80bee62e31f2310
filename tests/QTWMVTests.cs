/*
 * Runs the QuickTime and WMV encoders from end to end on an 8×4 drawing device and checks the
 * chunked files they write. Each export test builds an encoder through QuickTimeWMV.Create and
 * calls begin, writes video and audio, then calls end. It reads the output back with Chunks and
 * Ints to compare tags, header integers and payload bytes. The constructor and Dispose wrap every
 * test with a fresh temp folder and an initialized device. The Drawing collection keeps these
 * tests from running in parallel with other device users.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using AudioPlayback;
using melvimex;
using Xunit;

namespace Tests
{
	[Collection("Drawing")]
	public unsafe class QTWMVTests : IDisposable
	{
		/// <summary>
		/// With W·H = 32 pixels, a 32-bit frame is 128 bytes and a YV12 frame is 48 bytes.
		/// </summary>
		const int W = 8, H = 4;
		/// <summary>
		/// xUnit creates a new instance for each test, so each test gets its own random folder for
		/// presets and output.
		/// </summary>
		readonly string temp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

		public QTWMVTests()
		{
			Directory.CreateDirectory(temp);
			// The device must exist before any TargetTexture, surface fill or frame read-back in
			// the tests.
			Drawing.initialize(EngineTests.Window, W, H);
		}

		public void Dispose()
		{
			// The device is released first, then the folder and everything the encoders wrote to
			// it.
			Drawing.uninitialize();
			Directory.Delete(temp, true);
		}

		// the stand-ins' files: chunks of a 4-byte tag, a 4-byte length and the payload
		static List<KeyValuePair<string, byte[]>> Chunks(string path)
		{
			byte[] data = File.ReadAllBytes(path);
			var chunks = new List<KeyValuePair<string, byte[]>>();
			// Each step skips the 8-byte header plus the length stored at at + 4, so a 12-byte
			// payload moves at by 20; the loop ends once at reaches or passes the end.
			for (int at = 0; at < data.Length; at += 8 + BitConverter.ToInt32(data, at + 4))
				chunks.Add(new KeyValuePair<string, byte[]>(Encoding.ASCII.GetString(data, at, 4), data.Skip(at + 8).Take(BitConverter.ToInt32(data, at + 4)).ToArray()));
			return chunks;
		}

		static int[] Ints(byte[] payload, int count)
		{
			// Reads the first count 32-bit integers from offset 0, four bytes each, in the
			// machine's byte order.
			return Enumerable.Range(0, count).Select(i => BitConverter.ToInt32(payload, i * 4)).ToArray();
		}

		// 100 stereo samples, each 0x1234 in 16 bits
		static AudioPacket Packet()
		{
			AudioPacket packet = new AudioPacket(48000, 2);
			// 200 ints hold 100 interleaved frames of 2 channels each.
			packet.samples = (int*)Module1.MemAlloc(200 * 4);
			packet.sampleCount = 100;
			// Only the upper 16 bits are set, so each sample is expected back as the bytes 0x34,
			// 0x12 in the audio payload.
			for (int i = 0; i < 200; i++) packet.samples[i] = 0x12340000;
			return packet;
		}

		/// <summary>
		/// A W×H YV12 surface with its Y, U and V planes filled with 0x10, 0x20 and 0x30 bytes, so
		/// the order in which the encoder writes the planes can be seen in the output.
		/// </summary>
		sealed class Yv12Frame : SystemMemorySurfaceYV12
		{
			public Yv12Frame() : base(W, H, ColorFmt.YV12)
			{
				// each plane packs four samples to a 32-bit pixel
				D3D9.ColorFill(Drawing.D3D9_GetDevice(), sysmemSurfaceY, 0x10101010);
				D3D9.ColorFill(Drawing.D3D9_GetDevice(), sysmemSurfaceU, 0x20202020);
				D3D9.ColorFill(Drawing.D3D9_GetDevice(), sysmemSurfaceV, 0x30303030);
			}
		}

		[Fact]
		public void QuickTimeExportConvertsTheRenderedFramesAndAudioWithThePreset()
		{
			string output = Path.Combine(temp, "out.mp4");
			// Presets are read from the temp folder; the text std written here shows up in the
			// expt chunk after its leading integer.
			QTEncoder.presetFolder = temp;
			File.WriteAllText(Path.Combine(temp, "PSP_Std.rtm"), "std");
			IEncoder encoder = QuickTimeWMV.Create("psp", new[] { "--preset", "standard" });
			encoder.begin(output, W, H, 30, 2, 48000);
			// the render's A8R8G8B8 target, read back for the encoder's X8R8G8B8
			using (TargetTexture target = new TargetTexture(W, H, W, H))
			{
				// 0xFF336699 is A=FF R=33 G=66 B=99, so each read-back pixel gives the bytes 99 66
				// 33 FF checked in the video sample.
				D3D9.ColorFill(Drawing.D3D9_GetDevice(), target.D3D9_GetSurface(), 0xFF336699);
				using (SystemMemorySurface frame = target.GetResultSysSurface(null, encoder.getInputVideoColorFormat()))
					encoder.writeVideo(frame, 0);
			}
			using (AudioPacket packet = Packet())
				Assert.Equal(200, encoder.writeAudio(packet, 1000, 0));
			encoder.end();

			// the session licence was asked for and refused; the export ran all the same
			Assert.True(Pointer.Unbox(typeof(QTEncoder).GetField("licenseRef", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(encoder)) == null);
			Assert.Equal("converted 100%", QuickTimeWMV.Finished(encoder));
			var chunks = Chunks(output);
			// One expt chunk, then a trak/mdia pair for each track, then the video sample and the
			// audio sample.
			Assert.Equal(new[] { "expt", "trak", "mdia", "trak", "mdia", "smpl", "smpl" }, chunks.Select(c => c.Key));
			Assert.Equal(0x6D706734, BitConverter.ToInt32(chunks[0].Value, 0));
			Assert.Equal("std", Encoding.ASCII.GetString(chunks[0].Value, 4, 3));
			Assert.Equal(new[] { 1, 0x76696465, 30000 }, Ints(chunks[2].Value, 3));
			// The sample header's third integer is the payload size, 8 × 4 × 4 = 128 bytes.
			Assert.Equal(new[] { 1, 1000, W * H * 4 }, Ints(chunks[5].Value, 3));
			Assert.Equal(Enumerable.Range(0, W * H).SelectMany(i => new byte[] { 0x99, 0x66, 0x33, 0xFF }), chunks[5].Value.Skip(12));
			// 400 bytes are 200 samples of 2 bytes.
			Assert.Equal(new[] { 2, 100, 400 }, Ints(chunks[6].Value, 3));
			Assert.Equal(Enumerable.Range(0, 200).SelectMany(i => new byte[] { 0x34, 0x12 }), chunks[6].Value.Skip(12));
		}

		[Fact]
		public void ConvertProgressAndCancel()
		{
			// 16.16 percent, clamped at 1; only an update answers the cancel (-128)
			QTEncoder.gUserCancelled = true;
			// 0x18000 / 65536 = 1.5, which is stored as 1.0; the second argument, 0 here and 1
			// below, selects whether the cancel flag is answered.
			Assert.Equal(0, Module1.OnConvertProgress(null, 0, 0, 0x18000, 0));
			Assert.Equal(1.0, QTEncoder.gConvertProgress);
			Assert.Equal(-128, Module1.OnConvertProgress(null, 1, 0, 0x8000, 0));
			Assert.Equal(0.5, QTEncoder.gConvertProgress, 3);
			// The flag is static and shared with the encoder's conversion, so it is cleared before
			// the export below runs.
			QTEncoder.gUserCancelled = false;
			Assert.Equal(0, Module1.OnConvertProgress(null, 1, 0, 0x8000, 0));

			// cancelled during end's conversion: no error, the file stops after the first chunk
			string output = Path.Combine(temp, "out.mov");
			IEncoder encoder = QuickTimeWMV.Create("quicktimemovie", new string[0]);
			// A zero size and frame rate give an audio-only export.
			encoder.begin(output, 0, 0, 0, 2, 48000);
			using (AudioPacket packet = Packet())
				encoder.writeAudio(packet, 1000, 0);
			// Cancel comes before end because end runs the conversion.
			QuickTimeWMV.Cancel(encoder);
			encoder.end();
			Assert.Equal("conversion cancelled at 4%", QuickTimeWMV.Finished(encoder));
			Assert.Equal(new[] { "expt", "trak" }, Chunks(output).Select(c => c.Key));
		}

		[Fact]
		public void ExportTables()
		{
			// Two entries, m4v and 3gp, joined in the description|pattern form used by file dialog
			// filters.
			Assert.Equal("iPhone(*.m4v)|*.m4v|iPhone Cellular(*.3gp)|*.3gp", QTEncoder.getExportableFileFilter(new QTOutPresetInfo(QTFILEOUT_DEVICETYPE.iPhone)));
			Assert.Equal("PS3_HiQ.rtm", QTEncoder.getFileInfoForExportComponent(new QTOutPresetInfo(QTFILEOUT_DEVICETYPE.ps3, QTFILEOUT_PRESETTYPE.HighQuality, null)).presetFileName);
			Assert.Equal("iPod.rtm", QTEncoder.getFileInfoForExportComponent(new QTOutPresetInfo(QTFILEOUT_DEVICETYPE.iPod, QTFILEOUT_PRESETTYPE.Compact, null)).presetFileName);
			// A psp preset with the mov format has no export component.
			Assert.Null(QTEncoder.getFileInfoForExportComponent(new QTOutPresetInfo(QTFILEOUT_DEVICETYPE.psp, QTFILEOUT_PRESETTYPE.Compact, null) { format = QTFILEOUT_FORMAT.mov }));
		}

		[Fact]
		public void WmvExportWritesYV12FramesAudioAndTheIndex()
		{
			string output = Path.Combine(temp, "out.wmv");
			IEncoder encoder = QuickTimeWMV.Create("wmv", new[] { "--video-codec", "Windows Media Video V8", "--audio-codec", "Windows Media Audio 9" });
			// Frames must therefore come as YV12 surfaces such as Yv12Frame.
			Assert.Equal(ColorFmt.YV12, encoder.getInputVideoColorFormat());
			// begin, end, the result and the encoder's Dispose, as export asks them
			EncoderFeed feed;
			using (feed = new EncoderFeed(encoder, output, W, H, 29.97, 2, 48000))
			{
				using (Yv12Frame frame = new Yv12Frame())
					encoder.writeVideo(frame, 33366667);
				using (AudioPacket packet = Packet())
					Assert.Equal(200, encoder.writeAudio(packet, 1000, 0));
			}
			Assert.Equal("index created", feed.Finished);
			var chunks = Chunks(output);
			Assert.Equal(new[] { "vids", "auds", "aspc", "smpl", "smpl", "indx" }, chunks.Select(c => c.Key));
			// 29.97 fps is stored as 29970.
			Assert.Equal(new[] { 1, W, H, 29970 }, Ints(chunks[0].Value, 4));
			Assert.Equal(new[] { 2, 128, 44, 2, 2, 48000 }, Ints(chunks[1].Value, 6));
			Assert.Equal(new[] { 1, 333666, 0, W * H * 3 / 2 }, Ints(chunks[3].Value, 4));
			// YV12 puts the V plane before U, so the 8 V bytes (0x30) precede the 8 U bytes (0x20)
			// after the 32 Y bytes.
			byte[] yvu = Enumerable.Repeat((byte)0x10, W * H).Concat(Enumerable.Repeat((byte)0x30, W * H / 4)).Concat(Enumerable.Repeat((byte)0x20, W * H / 4)).ToArray();
			Assert.Equal(yvu, chunks[3].Value.Skip(16));
			Assert.Equal(new[] { 2, 0, 0, 400 }, Ints(chunks[4].Value, 4));
			// Each entry is four ints ending in the chunk's file offset: the audio sample's chunk
			// starts at 76 + 8 + 16 + 48 = 148, past the video chunk's header, sample header and
			// frame.
			Assert.Equal(new[] { 1, 333666, 0, 76, 2, 0, 0, 76 + 16 + 8 + W * H * 3 / 2 }, Ints(chunks[5].Value, 8));
		}
	}
}
