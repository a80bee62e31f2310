/*
 * The QuickTime player's native side in this part: QuickTime's movie, track, media, media handler,
 * GWorld, region, rectangle and time record as plain structs (the toolbox is the stand-in's); the
 * player's audio description (a WAVEFORMATEX: channels at 2, rate at 4, bits at 14) and parameter
 * block (the frames extracted, a double at 72; the running flag at 112; the extraction session at
 * 80); the render modes; the C++ strings QTUtility fills; and the player's routines: the copies
 * that turn 8-, 16- and 32-bit PCM into the engine's full-scale 32-bit samples (the flag swaps the
 * bytes of big-endian input), the bounds-checked copy and the frees of what it allocates.
 */
using System;
using System.Runtime.InteropServices;

public struct MovieRecord { }
public struct TrackRecord { }
public struct MediaRecord { }
public struct ComponentInstanceRecord { }
public struct OffscreenGWorld { }
public struct Region { }
/// <summary>QuickTime's TimeRecord: value (long) at 0, time scale at 8, time base at 16.</summary>
[StructLayout(LayoutKind.Sequential, Size = 24)]
public struct Pointer { }
[StructLayout(LayoutKind.Sequential, Size = 18)]
public struct QTAudioInfo { }
[StructLayout(LayoutKind.Sequential, Size = 120)]
public struct QTAVParamBlock { }
/// <summary>A std::string / std::wstring: the heap copy of its text at 0.</summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
public struct StdString { }
[StructLayout(LayoutKind.Sequential, Size = 8)]
public struct StdWString { }

namespace BlindEffects
{
	/// <summary>QuickTime's Rect: top, left, bottom, right.</summary>
	public struct Rect
	{
		public short top, left, bottom, right;
	}
}

unsafe partial class Module1
{
	internal static void call_Std_Convert_Strings_Copy(StdWString* to, char* from)
	{
		Marshal.FreeHGlobal(*(IntPtr*)to);
		*(IntPtr*)to = Marshal.StringToHGlobalUni(new string(from));
	}

	internal static void call_Std_Convert_Strings_Copy(StdString* to, sbyte* from)
	{
		Marshal.FreeHGlobal(*(IntPtr*)to);
		*(IntPtr*)to = Marshal.StringToHGlobalAnsi(new string(from));
	}

	internal static void* DShowPlayer_malloc(int size)
	{
		return (void*)Marshal.AllocHGlobal(Math.Max(size, 1));
	}

	internal static void DShowPlayer_free(void* memory)
	{
		Marshal.FreeHGlobal((IntPtr)memory);
	}

	internal static void DShowPlayer_delete(void* memory)
	{
		Marshal.FreeHGlobal((IntPtr)memory);
	}

	internal static void DShowPlayer_aligned_free(void* memory)
	{
		Marshal.FreeHGlobal((IntPtr)memory);
	}

	internal static void DShowPlayer_memcpy_s(void* destination, uint destination_size, void* source, uint count)
	{
		Buffer.MemoryCopy(source, destination, destination_size, Math.Min(count, destination_size));
	}

	internal static void DShowPlayer_memcpy_sse(int* destination, void* source, int count, bool swap)
	{
		byte* s = (byte*)source;
		for (int i = 0; i < count; i++)
		{
			destination[i] = (s[i] - 128) << 24;
		}
	}

	internal static void DShowPlayer_memcpy_ushort_sse(int* destination, void* source, int count, bool swap)
	{
		byte* s = (byte*)source;
		for (int i = 0; i < count; i++, s += 2)
		{
			destination[i] = (short)(swap ? s[0] << 8 | s[1] : s[1] << 8 | s[0]) << 16;
		}
	}

	internal static void DShowPlayer_memcpy_uint_sse(int* destination, void* source, int count, bool swap)
	{
		byte* s = (byte*)source;
		for (int i = 0; i < count; i++, s += 4)
		{
			destination[i] = swap ? s[0] << 24 | s[1] << 16 | s[2] << 8 | s[3] : *(int*)s;
		}
	}
}
