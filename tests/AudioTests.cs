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

		// Hands the packets to the engine's sound output at once and returns the data the device
		// played after the silence before them (16-bit data shifted up to 32 bits).
		static int[] Played(string api, int data_count, params AudioPacket[] packets)
		{
			Environment.SetEnvironmentVariable("MELVIMEX_SOUND_API", api);
			try
			{
				byte[] got = null;
				int bytes = 0;
				EngineTests.WithEngine(() =>
				{
					SoundEndpoint.Clear();
					var graph = new object();
					Engine.soundStart(graph);
					foreach (AudioPacket p in packets)
						Engine.soundOut(graph, p);
					bytes = Engine.getSoundOutAudioSetting().bitPerSample / 8;
					for (int wait = 0; wait < 300; wait++)
					{
						Thread.Sleep(10);
						got = SoundEndpoint.Received();
						int start = 0;
						while (start < got.Length && got[start] == 0) start++;
						got = got.Skip(start / bytes * bytes).ToArray();          // after the silence played before them
						if (got.Length >= data_count * bytes) break;
					}
					Engine.soundStop(graph);
				});
				return Enumerable.Range(0, got.Length / bytes).Select(i => bytes == 4 ? BitConverter.ToInt32(got, i * 4) : BitConverter.ToInt16(got, i * 2) << 16).ToArray();
			}
			finally
			{
				Environment.SetEnvironmentVariable("MELVIMEX_SOUND_API", null);
			}
		}

		[Theory]
		[InlineData("CoreAudio", 4)]
		[InlineData("DirectSound", 2)]
		public void PacketsPlayThroughTheEngineToTheDevice(string api, int bytes)
		{
			// a burst of six 50 ms stereo packets of a ramp that is never silent, handed over at once
			int[] all = Enumerable.Range(0, 6 * 2205 * 2).Select(i => (i % 20000 + 1) << 16).ToArray();
			int[] played = Played(api, all.Length, Enumerable.Range(0, 6).Select(k => Packet(44100, 2, all.Skip(k * 4410).Take(4410).ToArray())).ToArray());
			Assert.Equal(bytes * 8, SoundEndpoint.Format.bitPerSample);
			Assert.Equal(all, played.Take(all.Length));
		}

		[Fact]
		public void MonoClipComesOutOnBothChannelsAtItsOwnLength()
		{
			// 100 ms of a mono clip in 10 ms packets, brought to the output's channels where the graph converts a clip's rate
			int[] mono = Enumerable.Range(0, 4410).Select(i => (i % 20000 + 1) << 16).ToArray();
			var packets = new AudioPacket[10];
			double remain = 0, offset = 0;
			for (int k = 0; k < packets.Length; k++)
				using (AudioPacket p = Packet(44100, 1, mono.Skip(k * 441).Take(441).ToArray()))
					packets[k] = p.convertSamplingRate(44100, &remain, &offset, true, 2);
			int[] played = Played("CoreAudio", mono.Length * 2, packets);
			Assert.Equal(mono.SelectMany(v => new[] { v, v }), played.Take(mono.Length * 2));
		}

		[Theory]
		[InlineData("CoreAudio", 48000)]       // down to the device's 44.1 kHz: a packet's first samples lie before it
		[InlineData("DirectSound", 32000)]     // up: its last ones lie between it and the next
		public void SineThroughRateConversionInPacketsHasNoEdgeError(string api, int rate)
		{
			// a 997 Hz sine from its peak at half full scale, stereo, played in one piece and in packets of 500 frames
			const int frames = 500, count = 20;
			int[] sine = Enumerable.Range(0, frames * count * 2).Select(j => (int)(Math.Cos(2 * Math.PI * 997 / rate * (j / 2)) * 0x40000000)).ToArray();
			int data_count = frames * count * 44100 / rate * 2;
			int[] whole = Played(api, data_count, Packet(rate, 2, sine));
			int[] packets = Played(api, data_count, Enumerable.Range(0, count).Select(k => Packet(rate, 2, sine.Skip(k * frames * 2).Take(frames * 2).ToArray())).ToArray());
			Assert.Equal(sine.Take(2), whole.Take(2));              // from its start: none of it was cut
			double worst = Enumerable.Range(0, data_count).Max(j => Math.Abs((double)packets[j] - whole[j])) / int.MaxValue;
			Assert.InRange(worst, 0, 1e-4);                         // 16-bit rounding at most; the edges were off by up to 0.14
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
