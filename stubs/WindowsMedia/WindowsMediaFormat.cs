/*
 * Stand-in for the Windows Media format SDK (its codec lists, profiles, stream configurations, the
 * writer that encodes streams into a WMV file with its header attributes, and the indexer; an
 * outside library not had here), as far as the engine's WMV export calls it. Its codecs are the
 * ones the engine's WMFormat tables name (it encodes with none of them). The writer encodes
 * nothing: it writes what it is given to its output file as a run of chunks, each a 4-byte tag, a
 * 4-byte payload length and the payload (little-endian):
 *   "vids" codec, width, height, frame rate × 1000   (one per video stream of the profile)
 *   "auds" codec, kbps, kHz, channels of the format, then channels and sampling rate of the input
 *   "aspc" stream number, aspect ratio x, y          (header attributes set before writing)
 *   "smpl" stream number, time (8 bytes, 100 ns units), byte count, then the sample's bytes
 *   "indx" per sample: stream number, time (8 bytes), file offset of its "smpl" chunk
 * Streams are numbered from 1 in the order they were added. The indexer appends "indx" to the
 * file and reports to the status callback before it returns. Calls answer 0 (S_OK), or
 * E_INVALIDARG for a codec index past the codec list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

internal static unsafe class NWMFormat
{
	const int E_INVALIDARG = unchecked((int)0x80070057);
	const int E_FAIL = unchecked((int)0x80004005);

	static string[] codecs(bool video)
	{
		return video ? AudioPlayback.WMFormat.VIDEO_CODEC_TABLE : AudioPlayback.WMFormat.AUDIO_CODEC_TABLE;
	}

	public static int GetCodecCount(bool video, int* count)
	{
		*count = codecs(video).Length;
		return 0;
	}

	public static int GetCodecName(bool video, int index, out string name)
	{
		name = codecs(video)[index];
		return 0;
	}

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
		public readonly List<byte[]> attributes = new List<byte[]>();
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
		if (codec >= (uint)codecs(true).Length)
			return E_INVALIDARG;
		p.streams.Add(chunk("vids", null, (int)codec, width, height, (int)Math.Round(frame_rate * 1000)));
		StreamConfig c = new StreamConfig();
		c.number = p.streams.Count;
		*config = (StreamConfigHandle*)newHandle(c);
		return 0;
	}

	public static int AddAudioStream(ProfileHandle* profile, uint codec, int kbps, int khz, int format_channels, int channels, int samples_per_sec, StreamConfigHandle** config)
	{
		Profile p = target<Profile>(profile);
		if (codec >= (uint)codecs(false).Length)
			return E_INVALIDARG;
		p.streams.Add(chunk("auds", null, (int)codec, kbps, khz, format_channels, channels, samples_per_sec));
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

	/// <summary>The writer's header: its attributes go to the file when writing begins.</summary>
	public static int GetHeaderInfo(WriterHandle* writer, HeaderHandle** header)
	{
		*header = (HeaderHandle*)newHandle(target<Writer>(writer));
		return 0;
	}

	public static int SetAspectRatio(HeaderHandle* header, int stream_number, int x, int y)
	{
		target<Writer>(header).attributes.Add(chunk("aspc", null, stream_number, x, y));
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
		foreach (byte[] attribute in w.attributes)
			w.file.Write(attribute, 0, attribute.Length);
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

	/// <summary>
	/// Indexes the written file: takes a reference on the callback (add_ref), appends the "indx"
	/// chunk and reports status 13 (done) with S_OK, or status 0 with E_FAIL when the file can't be
	/// read or written.
	/// </summary>
	public static int StartIndexing(string path, IndexHandle* callback, delegate*<IndexHandle*, uint> add_ref,
		delegate*<IndexHandle*, IndexCallbackStatus, int, IndexCallbackState, byte*, void*, int> on_status, void* context)
	{
		add_ref(callback);
		List<int> entries = new List<int>();
		try {
			byte[] data = File.ReadAllBytes(path);
			for (int at = 0; at < data.Length; at += 8 + BitConverter.ToInt32(data, at + 4)) {
				if (Encoding.ASCII.GetString(data, at, 4) == "smpl")
					entries.AddRange(new int[] { BitConverter.ToInt32(data, at + 8), BitConverter.ToInt32(data, at + 12), BitConverter.ToInt32(data, at + 16), at });
			}
			byte[] index = chunk("indx", null, entries.ToArray());
			using (FileStream file = new FileStream(path, FileMode.Append, FileAccess.Write))
				file.Write(index, 0, index.Length);
		} catch (IOException) {
			on_status(callback, 0, E_FAIL, default(IndexCallbackState), null, context);
			return 0;
		}
		on_status(callback, (IndexCallbackStatus)13, 0, default(IndexCallbackState), null, context);
		return 0;
	}

	public static void Release(HeaderHandle* header)
	{
		freeHandle(header);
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
