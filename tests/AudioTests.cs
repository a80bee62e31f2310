using System;
using System.Linq;
using System.Threading;
using AudioPlayback;
using Xunit;

namespace Tests
{
	[Collection("Drawing")]
	public unsafe class AudioTests
	{
		static AudioPacket Packet(int rate, int channels, params int[] data)
		{
			var p = new AudioPacket(rate, channels);
			p.sampleCount = data.Length / channels;
			p.samples = (int*)Module1.MemAlloc((uint)(data.Length * 4));
			for (int i = 0; i < data.Length; i++) p.samples[i] = data[i];
			return p;
		}

		static int[] Data(AudioPacket p)
		{
			var d = new int[p.dataCount];
			for (int i = 0; i < d.Length; i++) d[i] = p.samples[i];
			return d;
		}

		[Theory]
		[InlineData("CoreAudio", 4)]
		[InlineData("DirectSound", 2)]
		public void PacketsPlayThroughTheEngineToTheDevice(string api, int bytes)
		{
			Environment.SetEnvironmentVariable("MELVIMEX_SOUND_API", api);
			try
			{
				EngineTests.WithEngine(() =>
				{
					SoundEndpoint.Clear();
					var graph = new object();
					Engine.soundStart(graph);
					// three 50 ms stereo packets of a ramp that is never silent
					int[] all = Enumerable.Range(0, 3 * 2205 * 2).Select(i => (i % 20000 + 1) << 16).ToArray();
					for (int k = 0; k < 3; k++)
					{
						AudioPacket p = Packet(44100, 2, all.Skip(k * 4410).Take(4410).ToArray());
						p.bufferableTime = 1000000000L;
						Engine.soundOut(graph, p);
					}
					byte[] got = null;
					for (int wait = 0; wait < 300; wait++)
					{
						Thread.Sleep(10);
						got = SoundEndpoint.Received();
						int start = 0;
						while (start < got.Length && got[start] == 0) start++;
						got = got.Skip(start / bytes * bytes).ToArray();          // after the silence played before them
						if (got.Length >= all.Length * bytes) break;
					}
					Engine.soundStop(graph);
					Assert.Equal(bytes * 8, SoundEndpoint.Format.bitPerSample);
					int[] played = Enumerable.Range(0, all.Length).Select(i => bytes == 4 ? BitConverter.ToInt32(got, i * 4) : BitConverter.ToInt16(got, i * 2) << 16).ToArray();
					Assert.Equal(all, played);
				});
			}
			finally
			{
				Environment.SetEnvironmentVariable("MELVIMEX_SOUND_API", null);
			}
		}

		[Fact]
		public void ConvertsToPcmAtEachDepthRoundingAndClipping()
		{
			int[] data = { int.MaxValue, int.MinValue, 0, 0x00017FFF, 0x00018001, -0x01800001, 0x7F800000 };
			var pcm16 = new short[7];
			var pcm8 = new byte[7];
			var pcms8 = new sbyte[7];
			var pcm32 = new int[7];
			using (AudioPacket p = Packet(44100, 1, data))
			{
				fixed (short* d = pcm16)
				{
					Assert.Equal(3, p.soundData(d, 6, 3, 16));
					Assert.Equal(4, p.soundData(d + 3, 8, 10, 16));   // no more than is left
				}
				p.soundedDataCount = 0;
				fixed (byte* d = pcm8) p.soundData(d, 7, 7, 8);
				p.soundedDataCount = 0;
				fixed (sbyte* d = pcms8) p.soundData(d, 7, 7, -8);
				p.soundedDataCount = 0;
				fixed (int* d = pcm32) p.soundData(d, 28, 7, 32);
			}
			Assert.Equal(new short[] { 32767, -32768, 0, 1, 2, -384, 32640 }, pcm16);
			Assert.Equal(new byte[] { 255, 0, 128, 128, 128, 126, 255 }, pcm8);
			Assert.Equal(new sbyte[] { 127, -128, 0, 0, 0, -2, 127 }, pcms8);
			Assert.Equal(data, pcm32);
		}

		[Fact]
		public void VolumeRampsAndClips()
		{
			using (AudioPacket p = Packet(44100, 2, 1000, -1000, 1000, -1000, 1000, -1000, 1000, -1000, int.MaxValue / 2 + 10, int.MinValue / 2 - 10))
			{
				p.animateVolume(i => i / 2.0);
				Assert.Equal(new[] { 0, 0, 500, -500, 1000, -1000, 1500, -1500, int.MaxValue, int.MinValue }, Data(p));
			}
		}

		[Fact]
		public void SpeedChangesTheLengthNotTheRate()
		{
			int[] ramp = Enumerable.Range(0, 1000).Select(i => i * 1000).ToArray();
			double remain = 0, offset = 0;
			using (AudioPacket p = Packet(44100, 1, ramp))
			{
				Assert.Same(p, p.convertSpeed(1.0, &remain, &offset));
				using (AudioPacket fast = p.convertSpeed(2.0, &remain, &offset))
				{
					Assert.Equal(44100, fast.samplesPerSec);
					Assert.Equal(Enumerable.Range(0, 500).Select(i => i * 2000), Data(fast));
				}
				remain = offset = 0;
				using (AudioPacket slow = p.convertSpeed(0.5, &remain, &offset))
				{
					Assert.Equal(2000, slow.sampleCount);
					Assert.Equal(new[] { 0, 500, 1000, 1500 }, Data(slow).Take(4));
				}
			}
		}

		[Theory]
		[InlineData(48000, 44100, 480, 4410)]
		[InlineData(44100, 32000, 1000, 7256)]
		public void RateConversionKeepsTheStreamLength(int from, int to, int frames, int total)
		{
			double remain = 0, offset = 0;
			int count = 0;
			for (int k = 0; k < 10; k++)
				using (AudioPacket p = Packet(from, 2, new int[frames * 2]))
				using (AudioPacket q = p.convertSamplingRate(to, &remain, &offset))
				{
					Assert.Equal(to, q.samplesPerSec);
					count += q.sampleCount;
				}
			Assert.Equal(total, count);
		}

		[Fact]
		public void LowPassCutsTheHighBandOnly()
		{
			// 1 kHz + 18 kHz at 44.1 kHz; the second channel is the first negated
			const int n = 2048;
			Func<int, double> low = i => 1e8 * Math.Sin(2 * Math.PI * 1000 * i / 44100.0);
			Func<int, double> high = i => 1e8 * Math.Sin(2 * Math.PI * 18000 * i / 44100.0);
			int[] data = Enumerable.Range(0, n * 2).Select(j => (int)((low(j / 2) + high(j / 2)) * (j % 2 == 0 ? 1 : -1))).ToArray();
			Func<AudioPacket, double> residual = p => Enumerable.Range(100, n - 200)
				.Max(i => Math.Max(Math.Abs(p.getValue(i, 0) - low(i)), Math.Abs(p.getValue(i, 1) + low(i)))) / 1e8;
			using (AudioPacket p = Packet(44100, 2, data))
			{
				p.execLPF(12000, false);
				Assert.True(residual(p) < 0.01);
			}
			using (AudioPacket p = Packet(44100, 2, data))
			{
				p.execLPF(12000, true);                    // blended with the source: half the cut
				Assert.InRange(residual(p), 0.45, 0.55);
			}
			using (AudioPacket p = Packet(44100, 2, data))
			{
				p.execLPF(9000, false);                    // below 10 kHz it is left alone
				Assert.Equal(data, Data(p));
			}
		}

		[Fact]
		public void RingWrapsAroundAndGrowsKeepingItsContent()
		{
			using (var ring = new LayersAudioBuffer(100, 1, 1))     // one block: 100 data
			{
				int next = 0;
				Action<int> write = n =>
				{
					int[] d = Enumerable.Range(next, n).ToArray();
					next += n;
					fixed (int* p = d) ring.writeBuffer(p, n);
				};
				Func<int, int, int[]> read = (n, expected) =>
				{
					var d = new int[n];
					fixed (int* p = d) Assert.Equal(expected, ring.readBuffer(p, n));
					return d;
				};
				write(70);
				read(60, 60);
				write(70);                                          // past the ring's end
				Assert.Equal(Enumerable.Range(60, 80), read(80, 80));
				write(30);
				write(250);                                         // more than it holds
				Assert.Equal(Enumerable.Range(140, 280).Concat(new int[20]), read(300, 280));
				Assert.Equal(420, ring.soundedDataCount);
				Assert.Equal(4200000000L, ring.cumulativeWroteTime);
			}
		}
	}
}
