/*
 * The audio deque's own parts: making and freeing it, pushing silence, and the converters that
 * turn 8-, 16-, 24- and 32-bit PCM into the 4-byte slots of the ring, where a sample is a full-
 * scale 32-bit value (16-bit input is shifted up 16 bits, 8-bit up 24, 24-bit up 8) as the
 * engine's audio packets keep it. The flag byte at 28 marks big-endian input, whose 8-bit
 * samples are signed; it starts clear.
 */
using System;

internal unsafe partial class Module1
{
	/// <summary>
	/// Builds the ring in the 32 bytes at memory with room for count slots, all counters zero.
	/// </summary>
	internal static DequeNative* ConstructDeque(DequeNative* memory, int count)
	{
		*(nint*)memory = (nint)AllocateHeap((uint)count * 4u);
		*(int*)((nint)memory + 8) = count;
		ResetDequeIndices(memory);
		*(byte*)((nint)memory + 28) = 0;
		return memory;
	}

	internal static void DestroyDeque(DequeNative* deque)
	{
		FreeHeap((void*)*(nint*)deque);
		FreeHeap(deque);
	}

	/// <summary>
	/// Pushes count zero slots with the same clamping and wrapping as the PushBack methods.
	/// </summary>
	internal static void PushSilence(DequeNative* deque, int count)
	{
		int freeCount = *(int*)((nint)deque + 8) - *(int*)((nint)deque + 20);
		int pushCount = Math.Min(count, freeCount);
		int* slots = (int*)*(nint*)deque;
		int tail = *(int*)((nint)deque + 16);
		for (int i = 0; i < pushCount; i++)
		{
			slots[(tail + i) % *(int*)((nint)deque + 8)] = 0;
		}
		*(int*)((nint)deque + 16) = (tail + pushCount) % *(int*)((nint)deque + 8);
		*(int*)((nint)deque + 20) = *(int*)((nint)deque + 20) + pushCount;
		*(int*)((nint)deque + 24) = *(int*)((nint)deque + 24) + pushCount;
	}

	static void Convert8BitSamples(nint destination, void* source, int count, bool bigEndian)
	{
		int* d = (int*)destination;
		byte* s = (byte*)source;
		for (int i = 0; i < count; i++)
		{
			d[i] = (bigEndian ? (sbyte)s[i] : s[i] - 128) << 24;
		}
	}

	static void Convert16BitSamples(nint destination, void* source, int count, bool bigEndian)
	{
		int* d = (int*)destination;
		byte* s = (byte*)source;
		for (int i = 0; i < count; i++, s += 2)
		{
			d[i] = (short)(bigEndian ? s[0] << 8 | s[1] : s[1] << 8 | s[0]) << 16;
		}
	}

	// 24-bit input is little-endian
	static void Convert24BitSamples(nint destination, byte* source, int count)
	{
		int* d = (int*)destination;
		for (int i = 0; i < count; i++, source += 3)
		{
			d[i] = (source[0] << 8) | (source[1] << 16) | (source[2] << 24);
		}
	}

	static void Convert32BitSamples(nint destination, void* source, int count, bool bigEndian)
	{
		int* d = (int*)destination;
		byte* s = (byte*)source;
		for (int i = 0; i < count; i++, s += 4)
		{
			d[i] = bigEndian ? s[0] << 24 | s[1] << 16 | s[2] << 8 | s[3] : *(int*)s;
		}
	}
}
