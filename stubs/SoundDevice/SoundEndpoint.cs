/*
 * Stand-in for the sound output device itself (the speakers that DirectSound and Core Audio feed;
 * a device, not had here). Nothing is heard: the PCM bytes that reach it, as the device's clock
 * plays them, are kept. When the setting MELVIMEX_SOUND_OUT (environment variable) names a file,
 * they are written there as a WAV file in the format their stream was opened with; they are also
 * kept in memory (Received) until Clear. A stream opened in another format starts the file anew.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using AudioPlayback;

internal static unsafe class SoundEndpoint
{
	public const string Setting = "MELVIMEX_SOUND_OUT";

	static readonly object gate = new object();
	static readonly MemoryStream received = new MemoryStream();
	static AudioSetting format;
	static FileStream wav;

	/// <summary>The format of the bytes received last.</summary>
	public static AudioSetting Format
	{
		get { lock (gate) return format; }
	}

	/// <summary>Every byte received since the last Clear, in order.</summary>
	public static byte[] Received()
	{
		lock (gate) return received.ToArray();
	}

	public static void Clear()
	{
		lock (gate) {
			received.SetLength(0);
			closeWav();
		}
	}

	/// <summary>The device plays size bytes of PCM in the given format.</summary>
	public static void Receive(AudioSetting fmt, byte* data, int size)
	{
		if (size <= 0)
			return;
		lock (gate) {
			if (fmt.samplesPerSec != format.samplesPerSec || fmt.bitPerSample != format.bitPerSample || fmt.numChannels != format.numChannels) {
				closeWav();
				format = fmt;
			}
			byte[] bytes = new byte[size];
			Marshal.Copy((IntPtr)data, bytes, 0, size);
			received.Write(bytes, 0, size);

			string path = Environment.GetEnvironmentVariable(Setting);
			if (!string.IsNullOrEmpty(path)) {
				if (wav == null)
					openWav(path);
				wav.Seek(0, SeekOrigin.End);
				wav.Write(bytes, 0, size);
				long data_size = wav.Length - 44;
				wav.Seek(4, SeekOrigin.Begin);
				writeInt((int)(data_size + 36));
				wav.Seek(40, SeekOrigin.Begin);
				writeInt((int)data_size);
				wav.Flush();
			}
		}
	}

	static void openWav(string path)
	{
		wav = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
		int block = format.numChannels * format.bitPerSample / 8;
		writeAscii("RIFF"); writeInt(36); writeAscii("WAVE");
		writeAscii("fmt "); writeInt(16);
		writeShort(1); writeShort((short)format.numChannels);
		writeInt(format.samplesPerSec); writeInt(format.samplesPerSec * block);
		writeShort((short)block); writeShort((short)format.bitPerSample);
		writeAscii("data"); writeInt(0);
	}

	static void closeWav()
	{
		if (wav != null) {
			wav.Dispose();
			wav = null;
		}
	}

	static void writeAscii(string s)
	{
		foreach (char c in s) wav.WriteByte((byte)c);
	}

	static void writeInt(int v)
	{
		wav.Write(BitConverter.GetBytes(v), 0, 4);
	}

	static void writeShort(short v)
	{
		wav.Write(BitConverter.GetBytes(v), 0, 2);
	}

	#region handles
	// The device hands out pointers to blocks that hold a GCHandle of the object behind them.
	internal static void* NewHandle(object target)
	{
		IntPtr* p = (IntPtr*)Marshal.AllocHGlobal(IntPtr.Size);
		*p = GCHandle.ToIntPtr(GCHandle.Alloc(target));
		return p;
	}

	internal static T Target<T>(void* handle) where T : class
	{
		return (T)GCHandle.FromIntPtr(*(IntPtr*)handle).Target;
	}

	internal static void FreeHandle(void* handle)
	{
		GCHandle.FromIntPtr(*(IntPtr*)handle).Free();
		Marshal.FreeHGlobal((IntPtr)handle);
	}
	#endregion
}
