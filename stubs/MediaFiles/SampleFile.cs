/*
 * Stand-in for what reads a movie or sound file: the container splitters and codecs behind
 * DirectShow's file source and Media Foundation's source reader (outside code, none here). A media
 * file here is one the DirectShow File Writer stand-in wrote (stubs/DirectShowFilters), which is
 * what the export encoders make: one header line naming each stream ("video WxH FORMAT FPS fps",
 * "audio C ch R Hz B bit"; the i-th named is stream i), then every
 * sample as stream number (int), start and stop (long, 100 ns), length (int) and its bytes,
 * uncompressed. Samples come back as they were written, or converted to the video format asked
 * for (4-byte BGRA kinds, R8G8B8, YUY2, UYVY, YV12, I420, NV12; BT.601). Any other file is not a
 * media file here: Open answers null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

internal sealed class SampleFile
{
	internal sealed class Stream
	{
		public int Number;
		public bool Video;
		public int Width, Height;
		public string Format;
		public double FramesPerSecond;
		public int Channels, SamplesPerSec, BitsPerSample;
		/// <summary>The samples of this stream, in file order.</summary>
		public readonly List<Entry> Entries = new List<Entry>();
	}

	internal struct Entry
	{
		public long Start, Stop, Offset;
		public int Length;
	}

	static readonly Regex StreamPattern = new Regex(@"video (\d+)x(\d+) (\S+) ([0-9.]+) fps|audio (\d+) ch (\d+) Hz (\d+) bit");

	public readonly List<Stream> Streams = new List<Stream>();
	/// <summary>Every sample in file order, with the index of its stream in Streams.</summary>
	public readonly List<KeyValuePair<int, Entry>> Order = new List<KeyValuePair<int, Entry>>();
	readonly string path;

	SampleFile(string path)
	{
		this.path = path;
	}

	/// <summary>
	/// The file's streams and sample index, or null when it is not a File Writer file.
	/// </summary>
	public static SampleFile Open(string path)
	{
		SampleFile sample_file = new SampleFile(path);
		using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
		{
			try
			{
				if (sample_file.index(file))
				{
					return sample_file;
				}
			}
			catch (EndOfStreamException)
			{
			}
		}
		return null;
	}

	bool index(FileStream file)
	{
		List<byte> line = new List<byte>();
		for (int b = file.ReadByte(); b != '\n'; b = file.ReadByte())
		{
			if (b < 0 || line.Count > 65536)
			{
				return false;
			}
			line.Add((byte)b);
		}
		foreach (Match m in StreamPattern.Matches(Encoding.UTF8.GetString(line.ToArray())))
		{
			Stream s = new Stream { Number = Streams.Count, Video = m.Groups[1].Success };
			if (s.Video)
			{
				s.Width = int.Parse(m.Groups[1].Value);
				s.Height = int.Parse(m.Groups[2].Value);
				s.Format = m.Groups[3].Value;
				s.FramesPerSecond = double.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture);
			}
			else
			{
				s.Channels = int.Parse(m.Groups[5].Value);
				s.SamplesPerSec = int.Parse(m.Groups[6].Value);
				s.BitsPerSample = int.Parse(m.Groups[7].Value);
			}
			Streams.Add(s);
		}
		BinaryReader reader = new BinaryReader(file);
		while (file.Position < file.Length)
		{
			int number = reader.ReadInt32();
			Entry e = new Entry { Start = reader.ReadInt64(), Stop = reader.ReadInt64(), Length = reader.ReadInt32() };
			e.Offset = file.Position;
			if (e.Length < 0 || e.Offset + e.Length > file.Length)
			{
				return false;
			}
			file.Position += e.Length;
			int stream = Streams.FindIndex(x => x.Number == number);
			if (stream >= 0)
			{
				Streams[stream].Entries.Add(e);
				Order.Add(new KeyValuePair<int, Entry>(stream, e));
			}
		}
		return Streams.Count > 0;
	}

	/// <summary>The end of the last sample of any stream, in 100 ns units.</summary>
	public long Duration
	{
		get
		{
			long duration = 0;
			foreach (Stream s in Streams)
			{
				foreach (Entry e in s.Entries)
				{
					duration = Math.Max(duration, e.Stop);
				}
			}
			return duration;
		}
	}

	/// <summary>The index of the stream's first sample that ends after time (100 ns).</summary>
	public static int Find(Stream s, long time)
	{
		int i = s.Entries.FindIndex(e => e.Stop > time);
		return i < 0 ? s.Entries.Count : i;
	}

	public byte[] Read(Entry e)
	{
		byte[] data = new byte[e.Length];
		using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
		{
			file.Position = e.Offset;
			int read = 0;
			while (read < data.Length)
			{
				int n = file.Read(data, read, data.Length - read);
				if (n <= 0)
				{
					throw new EndOfStreamException();
				}
				read += n;
			}
		}
		return data;
	}

	/// <summary>The bytes of one frame of the format, or 0 for a format not read here.</summary>
	public static int FrameSize(string format, int width, int height)
	{
		switch (format)
		{
			case "A8R8G8B8": case "X8R8G8B8": case "BGR32": case "GRAY32":
				return width * height * 4;
			case "R8G8B8":
				return width * height * 3;
			case "YUY2": case "UYVY":
				return width * height * 2;
			case "YV12": case "I420": case "NV12":
				return width * height + 2 * (width / 2) * (height / 2);
		}
		return 0;
	}

	/// <summary>
	/// One frame converted from one format to another through full-size Y, U and V planes.
	/// </summary>
	public static byte[] Convert(byte[] frame, string from, string to, int width, int height)
	{
		if (from == to || FrameSize(from, width, height) == 0 || FrameSize(to, width, height) == 0)
		{
			return frame;
		}
		int n = width * height;
		byte[] y = new byte[n], u = new byte[n], v = new byte[n];
		int quarter = (width / 2) * (height / 2);
		for (int row = 0; row < height; row++)
		{
			for (int col = 0; col < width; col++)
			{
				int i = row * width + col;
				int c = Math.Min(row / 2, height / 2 - 1) * (width / 2) + Math.Min(col / 2, width / 2 - 1);
				switch (from)
				{
					case "R8G8B8":
						toYuv(frame[i * 3 + 2], frame[i * 3 + 1], frame[i * 3], out y[i], out u[i], out v[i]);
						break;
					case "YUY2": case "UYVY":
						int p = (row * width + (col & ~1)) * 2, yo = from == "YUY2" ? 0 : 1;
						y[i] = frame[p + yo + (col & 1) * 2];
						u[i] = frame[p + 1 - yo];
						v[i] = frame[p + 3 - yo];
						break;
					case "YV12": case "I420":
						y[i] = frame[i];
						u[i] = frame[n + (from == "I420" ? 0 : quarter) + c];
						v[i] = frame[n + (from == "I420" ? quarter : 0) + c];
						break;
					case "NV12":
						y[i] = frame[i];
						u[i] = frame[n + c * 2];
						v[i] = frame[n + c * 2 + 1];
						break;
					default:
						toYuv(frame[i * 4 + 2], frame[i * 4 + 1], frame[i * 4], out y[i], out u[i], out v[i]);
						break;
				}
			}
		}
		byte[] result = new byte[FrameSize(to, width, height)];
		for (int row = 0; row < height; row++)
		{
			for (int col = 0; col < width; col++)
			{
				int i = row * width + col;
				switch (to)
				{
					case "R8G8B8":
						toRgb(y[i], u[i], v[i], result, i * 3);
						break;
					case "YUY2": case "UYVY":
						int yo = to == "YUY2" ? 0 : 1;
						result[i * 2 + yo] = y[i];
						result[i * 2 + 1 - yo] = (col & 1) == 0 ? u[i] : v[i];
						break;
					case "YV12": case "I420": case "NV12":
						result[i] = y[i];
						if ((row & 1) == 0 && (col & 1) == 0 && row / 2 < height / 2 && col / 2 < width / 2)
						{
							int c = (row / 2) * (width / 2) + col / 2;
							if (to == "NV12")
							{
								result[n + c * 2] = u[i];
								result[n + c * 2 + 1] = v[i];
							}
							else
							{
								result[n + (to == "I420" ? 0 : quarter) + c] = u[i];
								result[n + (to == "I420" ? quarter : 0) + c] = v[i];
							}
						}
						break;
					default:
						toRgb(y[i], u[i], v[i], result, i * 4);
						result[i * 4 + 3] = 255;
						break;
				}
			}
		}
		return result;
	}

	static byte clamp(double x)
	{
		return (byte)Math.Max(0, Math.Min(255, Math.Round(x)));
	}

	static void toYuv(int r, int g, int b, out byte y, out byte u, out byte v)
	{
		y = clamp(16 + 0.257 * r + 0.504 * g + 0.098 * b);
		u = clamp(128 - 0.148 * r - 0.291 * g + 0.439 * b);
		v = clamp(128 + 0.439 * r - 0.368 * g - 0.071 * b);
	}

	// BGR order, as the 4- and 3-byte formats keep their bytes
	static void toRgb(int y, int u, int v, byte[] to, int at)
	{
		double c = 1.164 * (y - 16);
		to[at + 2] = clamp(c + 1.596 * (v - 128));
		to[at + 1] = clamp(c - 0.392 * (u - 128) - 0.813 * (v - 128));
		to[at] = clamp(c + 2.017 * (u - 128));
	}
}
