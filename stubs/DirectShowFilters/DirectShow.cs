/*
 * Stand-in for DirectShow (quartz.dll) as the export encoders use it: the Filter Graph Manager
 * with its control and event interfaces, filters and pins and their connection, media samples,
 * the push-source base classes (an output pin delivers what the part hands it; a pin given a
 * fill routine gets a streaming thread on Run that calls it until it answers false, as
 * CSourceStream does), the compressor categories and the system filters File Writer, AVI Mux,
 * WAV Dest and DV Video Encoder (the capture side, Sample Grabber and the File Source that reads
 * what the File Writer wrote, is in DirectShow.Capture.cs; the capture devices in
 * stubs/CaptureDevice). The categories hold only what this stand-in provides: the video
 * compressors its DV Video Encoder, the audio compressors nothing; no filter has property pages. A transform filter (the codec
 * stand-ins of stubs/CodecSDKs make theirs here) keeps the settings it is given and passes each
 * sample on unchanged; nothing is encoded. A mux forwards each input's samples numbered by input.
 * The File Writer writes what reaches it to its file: one text line naming each stream and the
 * filters it came through, then every sample as stream number (int), start and stop (long,
 * 100 ns), length (int) and bytes. Objects are handed out as pointers to GC handles of the
 * objects that keep them; calls answer an HRESULT.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

internal static unsafe partial class DShow
{
	public const int S_OK = 0;
	public const int S_FALSE = 1;
	public const int E_FAIL = unchecked((int)0x80004005);
	public const int E_POINTER = unchecked((int)0x80004003);
	public const int E_ABORT = unchecked((int)0x80004004);
	public const int E_FILE_NOT_FOUND = unchecked((int)0x80070002);
	public const int VFW_E_ALREADY_CONNECTED = unchecked((int)0x80040204);
	public const int VFW_E_NOT_CONNECTED = unchecked((int)0x80040209);
	public const int VFW_E_WRONG_STATE = unchecked((int)0x80040227);
	public const int EC_COMPLETE = 1;

	internal abstract class Unknown
	{
		int refCount = 1;
		GCHandle handle;

		protected Unknown()
		{
			handle = GCHandle.Alloc(this);
		}

		public void* Pointer { get { return (void*)GCHandle.ToIntPtr(handle); } }

		public void AddRef()
		{
			refCount++;
		}

		public uint Release()
		{
			if (--refCount == 0)
			{
				OnFinalRelease();
				handle.Free();
			}
			return (uint)refCount;
		}

		protected virtual void OnFinalRelease()
		{
		}
	}

	/// <summary>
	/// The format a pin carries: video frames (size, subtype name, frame rate) or audio.
	/// </summary>
	internal sealed class MediaType
	{
		public bool Video;
		public int Width, Height;
		public string Subtype;
		public double FramesPerSecond;
		public int Channels, SamplesPerSec, BitsPerSample;

		public override string ToString()
		{
			return Video
				? String.Format(System.Globalization.CultureInfo.InvariantCulture, "video {0}x{1} {2} {3} fps", Width, Height, Subtype, FramesPerSecond)
				: String.Format("audio {0} ch {1} Hz {2} bit", Channels, SamplesPerSec, BitsPerSample);
		}
	}

	internal sealed class Sample
	{
		public int Stream;
		public long Start, Stop;
		public byte[] Data;
	}

	internal sealed class Pin : Unknown
	{
		public Filter Owner;
		public bool Output;
		public Pin Peer;
		public MediaType Type;
		public int Index;
		public bool Ended;
		public Func<bool> Fill;
		public Thread Streaming;
	}

	internal class Filter : Unknown
	{
		public string Name;
		public Graph Graph;
		public readonly List<Pin> Pins = new List<Pin>();
		public readonly List<KeyValuePair<string, string>> Settings = new List<KeyValuePair<string, string>>();
		public readonly Dictionary<string, byte[]> Blocks = new Dictionary<string, byte[]>();

		public Filter(string name)
		{
			Name = name;
		}

		public Pin AddPin(bool output, MediaType type)
		{
			Pin pin = new Pin { Owner = this, Output = output, Type = type, Index = Pins.FindAll(p => p.Output == output).Count };
			Pins.Add(pin);
			return pin;
		}

		/// <summary>
		/// The input a new connection goes to; transforms have one, muxes and writers grow one per
		/// connection.
		/// </summary>
		public virtual Pin FreeInput()
		{
			return Pins.Find(p => !p.Output && p.Peer == null) ?? AddPin(false, null);
		}

		public Pin FirstOutput()
		{
			return Pins.Find(p => p.Output);
		}

		public virtual void Connected(Pin input)
		{
		}

		public virtual void Receive(Pin input, Sample sample)
		{
			foreach (Pin output in Pins)
			{
				if (output.Output && output.Peer != null)
				{
					output.Peer.Owner.Receive(output.Peer, sample);
				}
			}
		}

		public virtual void EndOfStream(Pin input)
		{
			input.Ended = true;
			if (Pins.TrueForAll(p => p.Output || p.Ended))
			{
				foreach (Pin output in Pins)
				{
					if (output.Output && output.Peer != null)
					{
						output.Peer.Owner.EndOfStream(output.Peer);
					}
				}
			}
		}

		public virtual void Start()
		{
		}

		public virtual void Finish()
		{
		}

		public string Label
		{
			get { return Settings.Count == 0 ? Name : Name + " (" + String.Join(", ", Settings.ConvertAll(s => s.Key + "=" + s.Value)) + ")"; }
		}

		/// <summary>
		/// What leaves the given output: for a source, the pin's format.
		/// </summary>
		public virtual string Through(Pin output)
		{
			return output.Type + " from " + Label;
		}

		/// <summary>
		/// What reaches the given input: the filters upstream of it, in order.
		/// </summary>
		public static string Upstream(Pin input)
		{
			return input.Peer == null ? "nothing" : input.Peer.Owner.Through(input.Peer);
		}
	}

	/// <summary>
	/// One input, one output of the input's format; samples pass through unchanged.
	/// </summary>
	internal sealed class Transform : Filter
	{
		public Transform(string name) : base(name)
		{
			AddPin(false, null);
			AddPin(true, null);
		}

		public override Pin FreeInput()
		{
			return Pins.Find(p => !p.Output && p.Peer == null);
		}

		public override void Connected(Pin input)
		{
			FirstOutput().Type = input.Type;
		}

		public override string Through(Pin output)
		{
			return Upstream(Pins[0]) + " > " + Label;
		}
	}

	/// <summary>
	/// Forwards every input's samples to its one output with the input's number as stream.
	/// </summary>
	internal sealed class Mux : Filter
	{
		public Mux(string name) : base(name)
		{
			AddPin(true, null);
		}

		public override void Receive(Pin input, Sample sample)
		{
			Pin output = FirstOutput();
			if (output.Peer != null)
			{
				output.Peer.Owner.Receive(output.Peer, new Sample { Stream = input.Index, Start = sample.Start, Stop = sample.Stop, Data = sample.Data });
			}
		}

		public override string Through(Pin output)
		{
			List<Pin> inputs = Pins.FindAll(p => !p.Output);
			return "(" + String.Join("; ", inputs.ConvertAll(i => "stream " + i.Index + ": " + Upstream(i))) + ") > " + Label;
		}
	}

	internal sealed class FileWriter : Filter
	{
		public string FileName;
		BinaryWriter writer;
		readonly object writeLock = new object();

		public FileWriter() : base("File Writer")
		{
		}

		public override void Start()
		{
			writer = new BinaryWriter(File.Create(FileName));
			List<string> streams = new List<string>();
			foreach (Pin input in Pins)
			{
				streams.Add("input " + input.Index + ": " + Upstream(input) + " > " + Name);
			}
			writer.Write(Encoding.UTF8.GetBytes(String.Join("; ", streams) + "\n"));
		}

		public override void Receive(Pin input, Sample sample)
		{
			lock (writeLock)
			{
				if (writer == null)
				{
					return;
				}
				writer.Write(input.Peer.Owner is Mux ? sample.Stream : input.Index);
				writer.Write(sample.Start);
				writer.Write(sample.Stop);
				writer.Write(sample.Data.Length);
				writer.Write(sample.Data);
			}
		}

		public override void EndOfStream(Pin input)
		{
			input.Ended = true;
			Graph.CheckComplete();
		}

		public override void Finish()
		{
			lock (writeLock)
			{
				if (writer != null)
				{
					writer.Close();
					writer = null;
				}
			}
		}
	}

	internal sealed class Graph : Unknown
	{
		public readonly List<Filter> Filters = new List<Filter>();
		public bool Running;
		readonly ManualResetEvent complete = new ManualResetEvent(false);

		public void CheckComplete()
		{
			if (Filters.TrueForAll(f => !(f is FileWriter || f is CaptureFilter) || f.Pins.TrueForAll(p => p.Output || p.Ended)))
			{
				complete.Set();
			}
		}

		public int Run()
		{
			if (Running)
			{
				return S_FALSE;
			}
			foreach (Filter filter in Filters)
			{
				filter.Start();
			}
			Running = true;
			complete.Reset();
			foreach (Filter filter in Filters)
			{
				foreach (Pin pin in filter.Pins)
				{
					if (pin.Fill != null)
					{
						Pin streamPin = pin;
						streamPin.Streaming = new Thread(() =>
						{
							while (Running && streamPin.Fill())
							{
							}
							DeliverEndOfStream(streamPin.Pointer);
						});
						streamPin.Streaming.IsBackground = true;
						streamPin.Streaming.Start();
					}
				}
			}
			return S_OK;
		}

		public int Stop()
		{
			Running = false;
			foreach (Filter filter in Filters)
			{
				foreach (Pin pin in filter.Pins)
				{
					if (pin.Streaming != null)
					{
						pin.Streaming.Join();
						pin.Streaming = null;
					}
				}
			}
			foreach (Filter filter in Filters)
			{
				filter.Finish();
			}
			return S_OK;
		}

		public bool WaitComplete(int milliseconds)
		{
			return complete.WaitOne(milliseconds);
		}

		/// <summary>
		/// A released graph disconnects and lets go of its filters, so they can join another.
		/// </summary>
		protected override void OnFinalRelease()
		{
			if (Running)
			{
				Stop();
			}
			foreach (Filter filter in Filters)
			{
				foreach (Pin pin in filter.Pins)
				{
					pin.Peer = null;
					pin.Ended = false;
				}
				filter.Graph = null;
				filter.Release();
			}
			Filters.Clear();
		}
	}

	public static T Get<T>(void* pointer) where T : class
	{
		return pointer == null ? null : GCHandle.FromIntPtr((IntPtr)pointer).Target as T;
	}

	public static uint Release(void* unknown)
	{
		Unknown target = Get<Unknown>(unknown);
		return target == null ? 0u : target.Release();
	}

	/// <summary>
	/// CoCreateInstance for the filters this stand-in provides, by their names.
	/// </summary>
	public static int CreateFilter(string name, void** filter)
	{
		Filter created;
		switch (name)
		{
			case "Filter Graph":
				*filter = new Graph().Pointer;
				return S_OK;
			case "File Writer":
				created = new FileWriter();
				break;
			case "AVI Mux":
			case "WAV Dest":
				created = new Mux(name);
				break;
			case "DV Video Encoder":
				created = new Transform(name);
				break;
			case "Sample Grabber":
				created = new Grabber();
				break;
			default:
				*filter = null;
				return unchecked((int)0x80040154);
		}
		*filter = created.Pointer;
		return S_OK;
	}

	/// <summary>
	/// The filters the codec SDK stand-ins make: a pass-through transform or a mux.
	/// </summary>
	public static void* CreateCodecFilter(string name, bool mux)
	{
		return mux ? new Mux(name).Pointer : new Transform(name).Pointer;
	}

	/// <summary>
	/// The names of the compressors in the video (VCM) or audio (ACM) category.
	/// </summary>
	public static string[] EnumCompressors(bool video)
	{
		return video ? new[] { "DV Video Encoder" } : new string[0];
	}

	/// <summary>
	/// Whether a filter offers property pages (ISpecifyPropertyPages); none of these does.
	/// </summary>
	public static bool HasPropertyPages(void* filter)
	{
		return false;
	}

	public static int AddFilter(void* graph, void* filter, string name)
	{
		Graph g = Get<Graph>(graph);
		Filter f = Get<Filter>(filter);
		if (g == null || f == null)
		{
			return E_POINTER;
		}
		f.Graph = g;
		if (name != null)
		{
			f.Name = name;
		}
		g.Filters.Add(f);
		f.AddRef();
		return S_OK;
	}

	public static int SetFileName(void* fileWriter, string fileName)
	{
		FileWriter writer = Get<FileWriter>(fileWriter);
		if (writer == null)
		{
			return E_POINTER;
		}
		writer.FileName = fileName;
		return S_OK;
	}

	/// <summary>
	/// Keeps a setting on a filter (IPropertyBag-like); the File Writer's header lists them.
	/// </summary>
	public static int SetSetting(void* filter, string name, object value)
	{
		Filter f = Get<Filter>(filter);
		if (f == null)
		{
			return E_POINTER;
		}
		f.Settings.RemoveAll(s => s.Key == name);
		f.Settings.Add(new KeyValuePair<string, string>(name, Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)));
		return S_OK;
	}

	/// <summary>
	/// Keeps a copy of a parameter block the filter is given, by name.
	/// </summary>
	public static int SetBlock(void* filter, string name, void* block, int size)
	{
		Filter f = Get<Filter>(filter);
		if (f == null || block == null)
		{
			return E_POINTER;
		}
		byte[] copy = new byte[size];
		Marshal.Copy((IntPtr)block, copy, 0, size);
		f.Blocks[name] = copy;
		return S_OK;
	}

	/// <summary>
	/// The output pin of a source, transform or mux (for a source, its n-th output).
	/// </summary>
	public static void* GetOutputPin(void* filter, int n)
	{
		Filter f = Get<Filter>(filter);
		if (f == null)
		{
			return null;
		}
		List<Pin> outputs = f.Pins.FindAll(p => p.Output);
		return n < outputs.Count ? outputs[n].Pointer : null;
	}

	/// <summary>
	/// IGraphBuilder::Connect from an output pin to the filter's free input.
	/// </summary>
	public static int ConnectToFilter(void* outputPin, void* filter)
	{
		Pin output = Get<Pin>(outputPin);
		Filter f = Get<Filter>(filter);
		if (output == null || f == null)
		{
			return E_POINTER;
		}
		if (output.Peer != null)
		{
			return VFW_E_ALREADY_CONNECTED;
		}
		Pin input = f.FreeInput();
		if (input == null)
		{
			return VFW_E_ALREADY_CONNECTED;
		}
		input.Type = output.Type;
		output.Peer = input;
		input.Peer = output;
		f.Connected(input);
		return S_OK;
	}

	/// <summary>
	/// A push source (CSource): a filter whose output pins the part creates.
	/// </summary>
	public static void* CreateSource(string name)
	{
		return new Filter(name).Pointer;
	}

	/// <summary>
	/// Adds an output pin of the given format; with a fill routine the pin streams on its own
	/// thread while the graph runs (CSourceStream), otherwise the part delivers to it.
	/// </summary>
	public static void* CreateSourcePin(void* source, MediaType type, Func<bool> fill)
	{
		Filter f = Get<Filter>(source);
		if (f == null)
		{
			return null;
		}
		Pin pin = f.AddPin(true, type);
		pin.Fill = fill;
		return pin.Pointer;
	}

	public static int Deliver(void* outputPin, byte* data, int length, long start, long stop)
	{
		Pin pin = Get<Pin>(outputPin);
		if (pin == null)
		{
			return E_POINTER;
		}
		if (pin.Peer == null)
		{
			return VFW_E_NOT_CONNECTED;
		}
		if (pin.Owner.Graph == null || !pin.Owner.Graph.Running)
		{
			return VFW_E_WRONG_STATE;
		}
		byte[] bytes = new byte[length];
		Marshal.Copy((IntPtr)data, bytes, 0, length);
		pin.Peer.Owner.Receive(pin.Peer, new Sample { Start = start, Stop = stop, Data = bytes });
		return S_OK;
	}

	public static int DeliverEndOfStream(void* outputPin)
	{
		Pin pin = Get<Pin>(outputPin);
		if (pin == null)
		{
			return E_POINTER;
		}
		if (pin.Peer != null && !pin.Peer.Ended)
		{
			pin.Peer.Owner.EndOfStream(pin.Peer);
		}
		return S_OK;
	}

	/// <summary>
	/// IMediaControl and IMediaEventEx are the graph itself here.
	/// </summary>
	public static int QueryInterface(void* graph, void** control)
	{
		Graph g = Get<Graph>(graph);
		if (g == null)
		{
			return E_POINTER;
		}
		g.AddRef();
		*control = graph;
		return S_OK;
	}

	public static int Run(void* control)
	{
		Graph g = Get<Graph>(control);
		return g == null ? E_POINTER : g.Run();
	}

	public static int Stop(void* control)
	{
		Graph g = Get<Graph>(control);
		return g == null ? E_POINTER : g.Stop();
	}

	/// <summary>
	/// IMediaEvent::WaitForCompletion: EC_COMPLETE once every File Writer and capture device has
	/// seen the end of all its inputs, E_ABORT when the time runs out first.
	/// </summary>
	public static int WaitForCompletion(void* events, int milliseconds, int* eventCode)
	{
		Graph g = Get<Graph>(events);
		if (g == null)
		{
			return E_POINTER;
		}
		if (!g.WaitComplete(milliseconds))
		{
			*eventCode = 0;
			return E_ABORT;
		}
		*eventCode = EC_COMPLETE;
		return S_OK;
	}
}
