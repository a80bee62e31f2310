/*
 * Stand-in for the Windows Media format SDK (profiles, stream configurations and the writer that
 * encodes streams into a WMV file; an outside library not had here), as far as the engine's WMV
 * export calls it. The writer encodes nothing: it writes what it is given to its output file as a
 * run of chunks, each a 4-byte tag, a 4-byte payload length and the payload (little-endian):
 *   "vids" codec, width, height, frame rate × 1000   (one per video stream of the profile)
 *   "auds" codec, format index, channels, sampling rate
 *   "smpl" stream number, time (8 bytes, 100 ns units), byte count, then the sample's bytes
 * Streams are numbered from 1 in the order they were added. Calls answer 0 (S_OK).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

internal static unsafe class NWMFormat
{
	sealed class Profile
	{
		public readonly List<byte[]> streams = new List<byte[]>();
	}

	sealed class StreamConfig
	{
		public int number;
	}

	sealed class Writer
	{
		public Profile profile;
		public string path;
		public FileStream file;
	}

	public static int CreateProfile(ProfileHandle** profile)
	{
		*profile = (ProfileHandle*)newHandle(new Profile());
		return 0;
	}

	public static int AddVideoStream(ProfileHandle* profile, uint codec, int width, int height, double frame_rate, StreamConfigHandle** config)
	{
		Profile p = target<Profile>(profile);
		p.streams.Add(chunk("vids", null, (int)codec, width, height, (int)Math.Round(frame_rate * 1000)));
		StreamConfig c = new StreamConfig();
		c.number = p.streams.Count;
		*config = (StreamConfigHandle*)newHandle(c);
		return 0;
	}

	public static int AddAudioStream(ProfileHandle* profile, uint codec, int format_index, int channels, int samples_per_sec, StreamConfigHandle** config)
	{
		Profile p = target<Profile>(profile);
		p.streams.Add(chunk("auds", null, (int)codec, format_index, channels, samples_per_sec));
		StreamConfig c = new StreamConfig();
		c.number = p.streams.Count;
		*config = (StreamConfigHandle*)newHandle(c);
		return 0;
	}

	public static int GetStreamNumber(StreamConfigHandle* config, int* number)
	{
		*number = target<StreamConfig>(config).number;
		return 0;
	}

	public static int CreateWriter(WriterHandle** writer)
	{
		*writer = (WriterHandle*)newHandle(new Writer());
		return 0;
	}

	public static int SetProfile(WriterHandle* writer, ProfileHandle* profile)
	{
		target<Writer>(writer).profile = target<Profile>(profile);
		return 0;
	}

	public static int SetOutputFilename(WriterHandle* writer, string path)
	{
		target<Writer>(writer).path = path;
		return 0;
	}

	public static int BeginWriting(WriterHandle* writer)
	{
		Writer w = target<Writer>(writer);
		w.file = new FileStream(w.path, FileMode.Create, FileAccess.Write, FileShare.Read);
		foreach (byte[] stream in w.profile.streams)
			w.file.Write(stream, 0, stream.Length);
		return 0;
	}

	public static int WriteSample(WriterHandle* writer, int stream_number, long time, byte* data, int size)
	{
		Writer w = target<Writer>(writer);
		byte[] bytes = new byte[size];
		if (size > 0)
			Marshal.Copy((IntPtr)data, bytes, 0, size);
		byte[] head = chunk("smpl", null, stream_number, (int)time, (int)(time >> 32), size);
		int length = head.Length - 8 + size;
		Array.Copy(BitConverter.GetBytes(length), 0, head, 4, 4);
		w.file.Write(head, 0, head.Length);
		w.file.Write(bytes, 0, size);
		return 0;
	}

	public static int EndWriting(WriterHandle* writer)
	{
		Writer w = target<Writer>(writer);
		if (w.file != null) {
			w.file.Dispose();
			w.file = null;
		}
		return 0;
	}

	public static void Release(WriterHandle* writer)
	{
		if (writer == null)
			return;
		EndWriting(writer);
		freeHandle(writer);
	}

	public static void Release(ProfileHandle* profile)
	{
		freeHandle(profile);
	}

	public static void Release(StreamConfigHandle* config)
	{
		freeHandle(config);
	}

	static byte[] chunk(string tag, byte[] tail, params int[] values)
	{
		MemoryStream m = new MemoryStream();
		m.Write(Encoding.ASCII.GetBytes(tag), 0, 4);
		m.Write(BitConverter.GetBytes(values.Length * 4 + (tail == null ? 0 : tail.Length)), 0, 4);
		foreach (int v in values)
			m.Write(BitConverter.GetBytes(v), 0, 4);
		if (tail != null)
			m.Write(tail, 0, tail.Length);
		return m.ToArray();
	}

	// A handle is a pointer to a block that holds a GCHandle of the object behind it.
	static void* newHandle(object o)
	{
		IntPtr* p = (IntPtr*)Marshal.AllocHGlobal(IntPtr.Size);
		*p = GCHandle.ToIntPtr(GCHandle.Alloc(o));
		return p;
	}

	static T target<T>(void* handle) where T : class
	{
		return (T)GCHandle.FromIntPtr(*(IntPtr*)handle).Target;
	}

	static void freeHandle(void* handle)
	{
		if (handle == null)
			return;
		GCHandle.FromIntPtr(*(IntPtr*)handle).Free();
		Marshal.FreeHGlobal((IntPtr)handle);
	}
}
