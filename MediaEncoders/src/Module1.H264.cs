/*
 * The H.264 parser's own helpers: the bit reader over a NAL unit's payload (address of the data
 * at 0, its length in bytes at 8, the position in bits at 12, counted from the most significant
 * bit of the first byte) with its single bits, fixed-width fields and Exp-Golomb codes; the HRD
 * parameters of the sequence parameter set's VUI; and the library pieces the picture lists use
 * (median of three picture entries under each ordering, copies and reservations of the vectors,
 * whose begin, end and capacity sit at 12, 16 and 20).
 */
using System;

internal unsafe partial class Module1
{
	/// <summary>
	/// One bit; past the end of the data it reads 0.
	/// </summary>
	internal static bool cqe(BitReader* reader)
	{
		int position = *(int*)((byte*)reader + 12);
		if (position >= *(int*)((byte*)reader + 8) << 3)
		{
			return false;
		}
		byte* data = (byte*)*(nint*)reader;
		*(int*)((byte*)reader + 12) = position + 1;
		return ((data[position >> 3] >> (7 - (position & 7))) & 1) != 0;
	}

	/// <summary>
	/// A field of count bits (up to 32), most significant bit first.
	/// </summary>
	internal static uint cqe(BitReader* reader, int count)
	{
		uint value = 0u;
		for (int i = 0; i < count; i++)
		{
			value = (value << 1) | (cqe(reader) ? 1u : 0u);
		}
		return value;
	}

	/// <summary>
	/// ue(v): n leading zero bits, a one, then n bits b give 2^n − 1 + b. For example 1 gives 0,
	/// 010 gives 1, 011 gives 2 and 00111 gives 6.
	/// </summary>
	static uint ReadExpGolombCode(BitReader* reader)
	{
		int zeros = 0;
		while (!cqe(reader))
		{
			if (++zeros > 31 || *(int*)((byte*)reader + 12) >= *(int*)((byte*)reader + 8) << 3)
			{
				return uint.MaxValue;
			}
		}
		return (uint)((1ul << zeros) - 1ul + cqe(reader, zeros));
	}

	/// <summary>
	/// hrd_parameters(): the CPB count, the two scales, each CPB's bit rate, size and CBR flag
	/// (ints at 12 and 140, bytes at 268, 32 of each) and the four delay lengths at 300 to 312.
	/// </summary>
	internal static void cqe(lp* parser, qx* hrd, BitReader* reader)
	{
		byte* h = (byte*)hrd;
		uint count = ReadBits(reader);
		*(int*)h = (int)count;
		*(int*)(h + 4) = (int)cqe(reader, 4);
		*(int*)(h + 8) = (int)cqe(reader, 4);
		for (uint i = 0; i <= count && i < 32u; i++)
		{
			*(int*)(h + 12 + i * 4) = (int)ReadBits(reader);
			*(int*)(h + 140 + i * 4) = (int)ReadBits(reader);
			*(h + 268 + i) = (byte)(cqe(reader) ? 1 : 0);
		}
		*(int*)(h + 300) = (int)cqe(reader, 5);
		*(int*)(h + 304) = (int)cqe(reader, 5);
		*(int*)(h + 308) = (int)cqe(reader, 5);
		*(int*)(h + 312) = (int)cqe(reader, 5);
	}

	#region picture entries
	static void SwapEntries(ph* left, ph* right)
	{
		for (int i = 0; i < 16; i++)
		{
			byte b = ((byte*)left)[i];
			((byte*)left)[i] = ((byte*)right)[i];
			((byte*)right)[i] = b;
		}
	}

	// the median of three entries in place, under each list's ordering
	internal static void cqe(ph* first, ph* middle, ph* last, qf comparer)
	{
		if (ComparePocDistance(&comparer, middle, first)) SwapEntries(middle, first);
		if (ComparePocDistance(&comparer, last, middle)) SwapEntries(last, middle);
		if (ComparePocDistance(&comparer, middle, first)) SwapEntries(middle, first);
	}

	internal static void cqe(ph* first, ph* middle, ph* last, qg comparer)
	{
		if (IsLessThanSecondField(middle, first)) SwapEntries(middle, first);
		if (IsLessThanSecondField(last, middle)) SwapEntries(last, middle);
		if (IsLessThanSecondField(middle, first)) SwapEntries(middle, first);
	}

	internal static void cqe(ph* first, ph* middle, ph* last, qh comparer)
	{
		if (IsLowerPoc(&comparer, middle, first)) SwapEntries(middle, first);
		if (IsLowerPoc(&comparer, last, middle)) SwapEntries(last, middle);
		if (IsLowerPoc(&comparer, middle, first)) SwapEntries(middle, first);
	}

	// by the smaller field order count, lowest first
	internal static void cqe(ph* first, ph* middle, ph* last, qj comparer)
	{
		if (GetMinimumEntry(middle) < GetMinimumEntry(first)) SwapEntries(middle, first);
		if (GetMinimumEntry(last) < GetMinimumEntry(middle)) SwapEntries(last, middle);
		if (GetMinimumEntry(middle) < GetMinimumEntry(first)) SwapEntries(middle, first);
	}

	// by the smaller field order count, highest first
	internal static void cqe(ph* first, ph* middle, ph* last, qk comparer)
	{
		if (GetMinimumEntry(middle) > GetMinimumEntry(first)) SwapEntries(middle, first);
		if (GetMinimumEntry(last) > GetMinimumEntry(middle)) SwapEntries(last, middle);
		if (GetMinimumEntry(middle) > GetMinimumEntry(first)) SwapEntries(middle, first);
	}

	/// <summary>
	/// Copies the 16-byte entries between two iterators (container at 0, position at 4) to
	/// destination and answers the end of the copy.
	/// </summary>
	internal static ph* cqe(oz first, oz last, ph* destination, pk* allocator)
	{
		byte* from = (byte*)*(int*)((byte*)&first + 4);
		int bytes = *(int*)((byte*)&last + 4) - (int)from;
		if (bytes > 0)
		{
			MoveMemory(destination, (uint)bytes, from, (uint)bytes);
		}
		return (ph*)((byte*)destination + Math.Max(bytes, 0));
	}

	/// <summary>
	/// Inserts the entries between first and last before position, growing the list's storage
	/// when they do not fit.
	/// </summary>
	internal static void cqe(pj* list, pe position, oz first, oz last, mc category)
	{
		byte* l = (byte*)list;
		int begin = *(int*)(l + 12), end = *(int*)(l + 16), capacity = *(int*)(l + 20);
		int at = *(int*)((byte*)&position + 4);
		int from = *(int*)((byte*)&first + 4), bytes = *(int*)((byte*)&last + 4) - from;
		if (bytes <= 0)
		{
			return;
		}
		if (end + bytes > capacity)
		{
			int size = end - begin, grown = Math.Max(size * 2, size + bytes);
			byte* storage = (byte*)cqf((uint)grown);
			MoveMemory(storage, (uint)grown, (void*)begin, (uint)size);
			at = (int)storage + (at - begin);
			cqw((void*)begin);
			begin = (int)storage;
			end = begin + size;
			*(int*)(l + 12) = begin;
			*(int*)(l + 20) = begin + grown;
		}
		MoveMemory((void*)(at + bytes), (uint)(end - at), (void*)at, (uint)(end - at));
		MoveMemory((void*)at, (uint)bytes, (void*)from, (uint)bytes);
		*(int*)(l + 16) = end + bytes;
	}
	#endregion

	#region vectors of 8-byte items
	// clear: the end goes back to the beginning
	internal static void cqe(nr* vector)
	{
		*(int*)((byte*)vector + 16) = *(int*)((byte*)vector + 12);
	}

	internal static mo.mp* cqe(mo.mp* first, mo.mp* last, mo.mp* destination)
	{
		int bytes = (int)((byte*)last - (byte*)first);
		if (bytes > 0)
		{
			MoveMemory(destination, (uint)bytes, first, (uint)bytes);
		}
		return (mo.mp*)((byte*)destination + Math.Max(bytes, 0));
	}

	internal static mo.mp* cqe(nr* vector, mo.mp* first, mo.mp* last, mo.mp* destination)
	{
		return cqe(first, last, destination);
	}

	/// <summary>
	/// Fresh storage for count items; false (and an empty vector) for none.
	/// </summary>
	internal static bool cqe(nr* vector, uint count)
	{
		*(int*)((byte*)vector + 12) = 0;
		*(int*)((byte*)vector + 16) = 0;
		*(int*)((byte*)vector + 20) = 0;
		if (count == 0)
		{
			return false;
		}
		if (536870911u < count)
		{
			ThrowLengthError();
		}
		int storage = (int)cqf(count * 8u);
		*(int*)((byte*)vector + 12) = storage;
		*(int*)((byte*)vector + 16) = storage;
		*(int*)((byte*)vector + 20) = storage + (int)count * 8;
		return true;
	}

	// front(): the first item
	internal static mm* cqg(ml* vector)
	{
		return (mm*)*(int*)((byte*)vector + 12);
	}

	internal static lu* cqg(mh* vector)
	{
		return (lu*)*(int*)((byte*)vector + 12);
	}
	#endregion
}
