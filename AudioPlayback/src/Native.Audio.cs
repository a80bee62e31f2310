/*
 * Native structs and handles of the sound output, QuickTime / Windows Media export and marshalling
 * code, declared with the size and fields the managed code reads and nothing more. Devices and
 * libraries hand out pointers to the opaque ones (the stand-ins under stubs/ keep what stands
 * behind them). The holders here are the program's own helpers: native strings filled from managed
 * ones (Unmanaged), C-runtime memory (CrtMemory, the same heap as Module1.MemAlloc) and a lock kept
 * in native memory (NativeLock).
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

// DirectSound
public struct DirectSoundDevice { }
public struct DirectSoundBuffer { }

// Core Audio
public struct CoreAudioClient { }
public struct AudioRenderClient { }

/// <summary>A file (or wave format block) handed out by a library.</summary>
public struct FileHandle { }

// QuickTime
public struct MovieHandle { }
public struct MediaHandle { }
public struct TrackHandle { }
public struct LicenseHandle { }

/// <summary>
/// One video frame of the movie being written: its size, its pixel buffer and how long it lasts
/// in the video media's time scale.
/// </summary>
public unsafe struct VideoFrameInfo {
	public int isValid;
	public int width;
	public int height;
	public byte* baseAddress;
	public int bufferSize;
	public int frameDuration;
}

/// <summary>One run of PCM samples handed to the movie's sound media.</summary>
public unsafe struct AudioSampleInfo {
	public int isValid;
	public short channelCount;
	public short bitsPerChannel;
	public int samplesPerSecond;
	public int numberOfSamples;
	public sbyte* sampleBuffer;
}

// Windows Media format SDK
public struct WriterHandle { }
public struct StreamConfigHandle { }
public struct ProfileHandle { }
public struct HeaderHandle { }

/// <summary>
/// A lock kept in native memory. The monitor object is made on first use, so zeroed memory is
/// a ready lock; NativeLock.Delete frees it.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 24)]
public struct LockHandle {
	[FieldOffset(0)] public IntPtr monitor;
}

/// <summary>
/// The index writer's end point: the two flags the index callback sets (offsets 4 and 5), the lock
/// held while they are written (offset 8) and the callback counter (offset 32).
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 36)]
public struct IndexHandle {
	[FieldOffset(4)] public sbyte dispatchIndexPolling;
	[FieldOffset(5)] public sbyte createIndexSucceeded;
	[FieldOffset(8)] public LockHandle indexLock;
	[FieldOffset(32)] public int counter;
}

/// <summary>A native narrow string: its characters, null-terminated, and their count.</summary>
public unsafe struct MarshalAnsiString {
	public sbyte* chars;
	public int length;
}

/// <summary>A native wide string: its characters, null-terminated, and their count.</summary>
public unsafe struct MarshalUni {
	public char* chars;
	public int length;
}

internal static unsafe class Unmanaged {
	/// <summary>Empties the string, freeing what it held.</summary>
	public static void MarshalAnsi0(MarshalAnsiString* s)
	{
		if (s->chars != null)
			CrtMemory.free(s->chars);
		s->chars = null;
		s->length = 0;
	}

	/// <summary>Copies the null-terminated text into the string.</summary>
	public static void MarshalAnsi1(MarshalAnsiString* s, sbyte* text)
	{
		int n = 0;
		while (text[n] != 0) n++;
		sbyte* chars = (sbyte*)CrtMemory.malloc((uint)(n + 1));
		for (int i = 0; i <= n; i++) chars[i] = text[i];
		MarshalAnsi0(s);
		s->chars = chars;
		s->length = n;
	}

	public static void MarshalUni0(MarshalUni* s)
	{
		if (s->chars != null)
			CrtMemory.free(s->chars);
		s->chars = null;
		s->length = 0;
	}

	public static void MarshalUni1(MarshalUni* s, char* text)
	{
		int n = 0;
		while (text[n] != 0) n++;
		char* chars = (char*)CrtMemory.malloc((uint)((n + 1) * sizeof(char)));
		for (int i = 0; i <= n; i++) chars[i] = text[i];
		MarshalUni0(s);
		s->chars = chars;
		s->length = n;
	}
}

/// <summary>C-runtime heap; blocks from here and from Module1.MemAlloc free each other.</summary>
internal static unsafe class CrtMemory {
	public static void* malloc(uint size)
	{
		return Module1.MemAlloc(size);
	}

	public static void free(void* memory)
	{
		Module1.MemFree(memory);
	}
}

internal static unsafe class NativeLock {
	static object monitorOf(LockHandle* l)
	{
		if (l->monitor == IntPtr.Zero) {
			IntPtr made = GCHandle.ToIntPtr(GCHandle.Alloc(new object()));
			if (Interlocked.CompareExchange(ref l->monitor, made, IntPtr.Zero) != IntPtr.Zero)
				GCHandle.FromIntPtr(made).Free();
		}
		return GCHandle.FromIntPtr(l->monitor).Target;
	}

	public static void Enter(LockHandle* l)
	{
		Monitor.Enter(monitorOf(l));
	}

	public static void Leave(LockHandle* l)
	{
		Monitor.Exit(monitorOf(l));
	}

	public static void Delete(LockHandle* l)
	{
		if (l->monitor != IntPtr.Zero)
			GCHandle.FromIntPtr(l->monitor).Free();
		l->monitor = IntPtr.Zero;
	}
}
