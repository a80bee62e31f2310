/*
 * Stand-in for the capture devices (camcorders and decks, sound inputs) as DirectShow shows them:
 * the video and audio capture device categories, each device's capture filter and a deck's
 * transport (IAMExtTransport). MELVIMEX_CAPTURE_DEVICES names the devices, `;`-separated, each
 * `name=file`; the file is the device's medium in the layout the File Writer stand-in writes (see
 * DShow.MediaFile). A device whose file has a video stream, or that has no file yet (a blank
 * tape), is a video device with a deck; one whose file has only audio is an audio device.
 *
 * The capture filter has two outputs per stream of the medium, capture then preview, and both
 * hand each of the stream's samples, each once its stop time has come (times start where the
 * handing started). An audio device hands its file from the start when its graph runs. A deck
 * hands its tape from its position while its transport is in play mode. The transport keeps the
 * mode number it is given; of the numbers the callers send, these move the tape: play (4296),
 * fast forward (4300: to the end), rewind (4301: to the start), step forward (4304) and step
 * reverse (4905: one sample). In record mode (4302) what reaches the deck's inputs replaces the
 * tape, written as the File Writer writes (input i as stream i). A device's mode and position
 * outlive the graphs it is in.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

internal static unsafe partial class DShow
{
	public const int ModePlay = 4296, ModeFastForward = 4300, ModeRewind = 4301, ModeRecord = 4302, ModeStepForward = 4304, ModeStepReverse = 4905;

	internal sealed class CaptureDevice
	{
		static readonly Dictionary<string, CaptureDevice> devices = new Dictionary<string, CaptureDevice>();
		public readonly string Name, File;
		public int Mode, Position;

		CaptureDevice(string name, string file)
		{
			Name = name;
			File = file;
		}

		/// <summary>
		/// The devices the setting names, the same object for the same entry.
		/// </summary>
		public static List<CaptureDevice> All()
		{
			List<CaptureDevice> list = new List<CaptureDevice>();
			string setting = Environment.GetEnvironmentVariable("MELVIMEX_CAPTURE_DEVICES") ?? "";
			lock (devices)
			{
				foreach (string entry in setting.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
				{
					int equals = entry.IndexOf('=');
					if (equals <= 0)
					{
						continue;
					}
					CaptureDevice device;
					if (!devices.TryGetValue(entry, out device))
					{
						devices[entry] = device = new CaptureDevice(entry.Substring(0, equals), entry.Substring(equals + 1));
					}
					list.Add(device);
				}
			}
			return list;
		}

		public static bool IsDeck(MediaFile medium)
		{
			return medium.Streams.Count == 0 || medium.Streams.Exists(s => s.Video);
		}
	}

	internal sealed class CaptureFilter : Filter
	{
		static readonly Stopwatch clock = Stopwatch.StartNew();
		readonly CaptureDevice device;
		readonly MediaFile medium;
		public readonly bool Deck;
		// when handing began (clock ms), the output time then, and tape time minus output time
		long playClock = -1, playOutput, shift, outputTime;
		BinaryWriter recording;

		public CaptureFilter(CaptureDevice device) : base(device.Name)
		{
			this.device = device;
			medium = new MediaFile(device.File);
			Deck = CaptureDevice.IsDeck(medium);
			foreach (MediaType type in medium.Streams)
			{
				AddPin(true, type);
				AddPin(true, type);
			}
			if (Pins.Count > 0)
			{
				Pins[0].Fill = Hand;
			}
		}

		/// <summary>
		/// One step of the streaming thread: hands the next sample when its time has come, or
		/// waits a little when not playing or at the end.
		/// </summary>
		bool Hand()
		{
			int index;
			lock (device)
			{
				index = device.Position;
				if ((Deck && device.Mode != ModePlay) || index >= medium.Count)
				{
					playClock = -1;
					index = -1;
				}
				else
				{
					device.Position++;
				}
			}
			if (index < 0)
			{
				Thread.Sleep(10);
				return true;
			}
			Sample sample = medium.Read(index);
			if (playClock < 0)
			{
				playClock = clock.ElapsedMilliseconds;
				playOutput = outputTime;
				shift = sample.Start - outputTime;
			}
			sample.Start -= shift;
			sample.Stop -= shift;
			while (Graph != null && Graph.Running && clock.ElapsedMilliseconds < playClock + (sample.Stop - playOutput) / 10000)
			{
				Thread.Sleep(1);
			}
			outputTime = Math.Max(outputTime, sample.Stop);
			foreach (Pin pin in Pins)
			{
				if (pin.Output && pin.Index / 2 == sample.Stream && pin.Peer != null)
				{
					pin.Peer.Owner.Receive(pin.Peer, sample);
				}
			}
			return true;
		}

		public int Mode
		{
			get { return device.Mode; }
			set
			{
				lock (device)
				{
					device.Mode = value;
					if (value == ModeFastForward)
					{
						device.Position = medium.Count;
					}
					else if (value == ModeRewind)
					{
						device.Position = 0;
					}
					else if (value == ModeStepForward || value == ModeStepReverse)
					{
						device.Position = Math.Max(0, Math.Min(medium.Count, device.Position + (value == ModeStepForward ? 1 : -1)));
					}
					if (value != ModeRecord)
					{
						EndRecording();
					}
				}
			}
		}

		/// <summary>
		/// Only a deck takes input (the DV input of a camcorder or deck).
		/// </summary>
		public override Pin FreeInput()
		{
			return Deck ? base.FreeInput() : null;
		}

		public override void Receive(Pin input, Sample sample)
		{
			lock (device)
			{
				if (device.Mode != ModeRecord)
				{
					return;
				}
				if (recording == null)
				{
					recording = new BinaryWriter(System.IO.File.Create(device.File));
					List<string> streams = Pins.FindAll(p => !p.Output).ConvertAll(p => "input " + p.Index + ": " + Upstream(p) + " > " + Name);
					recording.Write(Encoding.UTF8.GetBytes(String.Join("; ", streams) + "\n"));
					device.Position = 0;
				}
				recording.Write(input.Index);
				recording.Write(sample.Start);
				recording.Write(sample.Stop);
				recording.Write(sample.Data.Length);
				recording.Write(sample.Data);
				device.Position++;
			}
		}

		public override void EndOfStream(Pin input)
		{
			input.Ended = true;
			Graph.CheckComplete();
		}

		public override void Finish()
		{
			lock (device)
			{
				EndRecording();
			}
		}

		void EndRecording()
		{
			if (recording != null)
			{
				recording.Close();
				recording = null;
			}
		}
	}

	/// <summary>
	/// The friendly names of the video or audio capture devices.
	/// </summary>
	public static string[] EnumCaptureDevices(bool video)
	{
		return CaptureDevice.All().FindAll(d => CaptureDevice.IsDeck(new MediaFile(d.File)) == video).ConvertAll(d => d.Name).ToArray();
	}

	/// <summary>
	/// The capture filter of the device of that name (IMoniker::BindToObject), or null.
	/// </summary>
	public static void* CreateCaptureFilter(string name)
	{
		CaptureDevice device = CaptureDevice.All().Find(d => d.Name == name);
		return device == null ? null : new CaptureFilter(device).Pointer;
	}

	/// <summary>
	/// Whether the device's filter has a transport (IAMExtTransport): decks do.
	/// </summary>
	public static bool HasTransport(void* filter)
	{
		CaptureFilter f = Get<CaptureFilter>(filter);
		return f != null && f.Deck;
	}

	/// <summary>
	/// IAMExtTransport::put_Mode.
	/// </summary>
	public static int SetTransportMode(void* filter, int mode)
	{
		CaptureFilter f = Get<CaptureFilter>(filter);
		if (f == null || !f.Deck)
		{
			return E_FAIL;
		}
		f.Mode = mode;
		return S_OK;
	}

	/// <summary>
	/// IAMExtTransport::get_Mode.
	/// </summary>
	public static int GetTransportMode(void* filter, int* mode)
	{
		CaptureFilter f = Get<CaptureFilter>(filter);
		if (f == null || !f.Deck)
		{
			return E_FAIL;
		}
		*mode = f.Mode;
		return S_OK;
	}
}
