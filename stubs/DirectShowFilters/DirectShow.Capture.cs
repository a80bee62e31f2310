/*
 * Stand-in for the DirectShow parts a capture graph uses besides the devices: the Sample Grabber
 * (ISampleGrabber: hands each sample reaching its input to the callback it is given), the media
 * type of a pin, and IGraphBuilder::AddSourceFilter for the files the File Writer stand-in writes
 * (MediaFile reads them back: the first line names the streams, the i-th format named being
 * stream i, "video WxH SUBTYPE FPS fps" or "audio C ch R Hz B bit"; then the samples). The File
 * Source has an output per stream and pushes every sample, in file order, as fast as it is taken.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

internal static unsafe partial class DShow
{
	/// <summary>
	/// A file in the File Writer's layout: the formats its first line names and where each
	/// sample lies. A file that does not exist has no streams and no samples.
	/// </summary>
	internal sealed class MediaFile
	{
		static readonly Regex Format = new Regex(@"video (\d+)x(\d+) (\S+) ([\d.]+) fps|audio (\d+) ch (\d+) Hz (\d+) bit");
		readonly string path;
		public readonly List<MediaType> Streams = new List<MediaType>();
		readonly List<long> offsets = new List<long>();

		public MediaFile(string path)
		{
			this.path = path;
			if (!File.Exists(path))
			{
				return;
			}
			using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
			{
				List<byte> line = new List<byte>();
				for (int b; (b = reader.BaseStream.ReadByte()) >= 0 && b != '\n';)
				{
					line.Add((byte)b);
				}
				foreach (Match m in Format.Matches(Encoding.UTF8.GetString(line.ToArray())))
				{
					Streams.Add(m.Groups[1].Success
						? new MediaType { Video = true, Width = int.Parse(m.Groups[1].Value), Height = int.Parse(m.Groups[2].Value), Subtype = m.Groups[3].Value, FramesPerSecond = double.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture) }
						: new MediaType { Channels = int.Parse(m.Groups[5].Value), SamplesPerSec = int.Parse(m.Groups[6].Value), BitsPerSample = int.Parse(m.Groups[7].Value) });
				}
				Stream stream = reader.BaseStream;
				while (stream.Position + 24 <= stream.Length)
				{
					offsets.Add(stream.Position);
					stream.Seek(20, SeekOrigin.Current);
					stream.Seek(reader.ReadInt32(), SeekOrigin.Current);
				}
			}
		}

		public int Count { get { return offsets.Count; } }

		public Sample Read(int index)
		{
			using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
			{
				reader.BaseStream.Position = offsets[index];
				Sample sample = new Sample { Stream = reader.ReadInt32(), Start = reader.ReadInt64(), Stop = reader.ReadInt64() };
				sample.Data = reader.ReadBytes(reader.ReadInt32());
				return sample;
			}
		}
	}

	/// <summary>
	/// Pushes a media file's samples, each to the output of its stream, then ends every output.
	/// </summary>
	internal sealed class FileSource : Filter
	{
		readonly MediaFile file;
		int next;

		public FileSource(string path) : base("File Source")
		{
			file = new MediaFile(path);
			foreach (MediaType type in file.Streams)
			{
				AddPin(true, type);
			}
			if (Pins.Count > 0)
			{
				Pins[0].Fill = Push;
			}
		}

		bool Push()
		{
			if (next < file.Count)
			{
				Sample sample = file.Read(next++);
				Pin output = Pins.Find(p => p.Index == sample.Stream);
				if (output != null && output.Peer != null)
				{
					output.Peer.Owner.Receive(output.Peer, sample);
				}
				return true;
			}
			for (int i = 1; i < Pins.Count; i++)
			{
				DeliverEndOfStream(Pins[i].Pointer);
			}
			return false;
		}
	}

	internal sealed class Grabber : Filter
	{
		public Action<Sample> Callback;

		public Grabber() : base("Sample Grabber")
		{
			AddPin(false, null);
		}

		public override Pin FreeInput()
		{
			return Pins.Find(p => p.Peer == null);
		}

		public override void Receive(Pin input, Sample sample)
		{
			Action<Sample> callback = Callback;
			if (callback != null)
			{
				callback(sample);
			}
		}
	}

	/// <summary>
	/// ISampleGrabber::SetCallback: the callback gets every sample the grabber receives, on the
	/// streaming thread.
	/// </summary>
	public static int SetCallback(void* grabber, Action<Sample> callback)
	{
		Grabber g = Get<Grabber>(grabber);
		if (g == null)
		{
			return E_POINTER;
		}
		g.Callback = callback;
		return S_OK;
	}

	/// <summary>
	/// The format a pin carries (for an output, the one it offers).
	/// </summary>
	public static MediaType GetPinType(void* pin)
	{
		Pin p = Get<Pin>(pin);
		return p == null ? null : p.Type;
	}

	/// <summary>
	/// IGraphBuilder::AddSourceFilter: a File Source for the file, added to the graph; the caller
	/// holds a reference.
	/// </summary>
	public static int AddSourceFilter(void* graph, string fileName, void** filter)
	{
		FileSource source = new FileSource(fileName);
		int hr = AddFilter(graph, source.Pointer, null);
		*filter = source.Pointer;
		return hr;
	}
}
