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
	internal static bool ReadBit(BitReader* reader)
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
	internal static uint ReadFixedBits(BitReader* reader, int count)
	{
		uint value = 0u;
		for (int i = 0; i < count; i++)
		{
			value = (value << 1) | (ReadBit(reader) ? 1u : 0u);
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
		while (!ReadBit(reader))
		{
			if (++zeros > 31 || *(int*)((byte*)reader + 12) >= *(int*)((byte*)reader + 8) << 3)
			{
				return uint.MaxValue;
			}
		}
		return (uint)((1ul << zeros) - 1ul + ReadFixedBits(reader, zeros));
	}

	/// <summary>
	/// hrd_parameters(): the CPB count, the two scales, each CPB's bit rate, size and CBR flag
	/// (ints at 12 and 140, bytes at 268, 32 of each) and the four delay lengths at 300 to 312.
	/// </summary>
	internal static void ParseHrdParameters(H264Parser* parser, HrdParameters* hrd, BitReader* reader)
	{
		byte* h = (byte*)hrd;
		uint count = ReadBits(reader);
		*(int*)h = (int)count;
		*(int*)(h + 4) = (int)ReadFixedBits(reader, 4);
		*(int*)(h + 8) = (int)ReadFixedBits(reader, 4);
		for (uint i = 0; i <= count && i < 32u; i++)
		{
			*(int*)(h + 12 + i * 4) = (int)ReadBits(reader);
			*(int*)(h + 140 + i * 4) = (int)ReadBits(reader);
			*(h + 268 + i) = (byte)(ReadBit(reader) ? 1 : 0);
		}
		*(int*)(h + 300) = (int)ReadFixedBits(reader, 5);
		*(int*)(h + 304) = (int)ReadFixedBits(reader, 5);
		*(int*)(h + 308) = (int)ReadFixedBits(reader, 5);
		*(int*)(h + 312) = (int)ReadFixedBits(reader, 5);
	}

	#region picture entries
	static void SwapEntries(H264PictureEntry* left, H264PictureEntry* right)
	{
		for (int i = 0; i < 16; i++)
		{
			byte b = ((byte*)left)[i];
			((byte*)left)[i] = ((byte*)right)[i];
			((byte*)right)[i] = b;
		}
	}

	// the median of three entries in place, under each list's ordering
	internal static void MedianOfThree(H264PictureEntry* first, H264PictureEntry* middle, H264PictureEntry* last, PocDistanceComparer comparer)
	{
		if (ComparePocDistance(&comparer, middle, first)) SwapEntries(middle, first);
		if (ComparePocDistance(&comparer, last, middle)) SwapEntries(last, middle);
		if (ComparePocDistance(&comparer, middle, first)) SwapEntries(middle, first);
	}

	internal static void MedianOfThree(H264PictureEntry* first, H264PictureEntry* middle, H264PictureEntry* last, SecondFieldComparer comparer)
	{
		if (IsLessThanSecondField(middle, first)) SwapEntries(middle, first);
		if (IsLessThanSecondField(last, middle)) SwapEntries(last, middle);
		if (IsLessThanSecondField(middle, first)) SwapEntries(middle, first);
	}

	internal static void MedianOfThree(H264PictureEntry* first, H264PictureEntry* middle, H264PictureEntry* last, LowerPocComparer comparer)
	{
		if (IsLowerPoc(&comparer, middle, first)) SwapEntries(middle, first);
		if (IsLowerPoc(&comparer, last, middle)) SwapEntries(last, middle);
		if (IsLowerPoc(&comparer, middle, first)) SwapEntries(middle, first);
	}

	// by the smaller field order count, lowest first
	internal static void MedianOfThree(H264PictureEntry* first, H264PictureEntry* middle, H264PictureEntry* last, MinPocAscendingComparer comparer)
	{
		if (GetMinimumEntry(middle) < GetMinimumEntry(first)) SwapEntries(middle, first);
		if (GetMinimumEntry(last) < GetMinimumEntry(middle)) SwapEntries(last, middle);
		if (GetMinimumEntry(middle) < GetMinimumEntry(first)) SwapEntries(middle, first);
	}

	// by the smaller field order count, highest first
	internal static void MedianOfThree(H264PictureEntry* first, H264PictureEntry* middle, H264PictureEntry* last, MinPocDescendingComparer comparer)
	{
		if (GetMinimumEntry(middle) > GetMinimumEntry(first)) SwapEntries(middle, first);
		if (GetMinimumEntry(last) > GetMinimumEntry(middle)) SwapEntries(last, middle);
		if (GetMinimumEntry(middle) > GetMinimumEntry(first)) SwapEntries(middle, first);
	}

	/// <summary>
	/// Copies the 16-byte entries between two iterators (container at 0, position at 4) to
	/// destination and answers the end of the copy.
	/// </summary>
	internal static H264PictureEntry* CopyPictureEntries(H264PictureInputIterator first, H264PictureInputIterator last, H264PictureEntry* destination, H264PictureAllocator* allocator)
	{
		byte* from = (byte*)*(int*)((byte*)&first + 4);
		int bytes = *(int*)((byte*)&last + 4) - (int)from;
		if (bytes > 0)
		{
			MoveMemory(destination, (uint)bytes, from, (uint)bytes);
		}
		return (H264PictureEntry*)((byte*)destination + Math.Max(bytes, 0));
	}

	/// <summary>
	/// Inserts the entries between first and last before position, growing the list's storage
	/// when they do not fit.
	/// </summary>
	internal static void InsertPictureEntries(H264PictureList* list, H264PictureListPosition position, H264PictureInputIterator first, H264PictureInputIterator last, IteratorCategory category)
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
			byte* storage = (byte*)AllocateHeap((uint)grown);
			MoveMemory(storage, (uint)grown, (void*)begin, (uint)size);
			at = (int)storage + (at - begin);
			FreeHeap((void*)begin);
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
	internal static void ClearLinkVector(H264LinkVector* vector)
	{
		*(int*)((byte*)vector + 16) = *(int*)((byte*)vector + 12);
	}

	internal static H264Bucket.Link* CopyLinks(H264Bucket.Link* first, H264Bucket.Link* last, H264Bucket.Link* destination)
	{
		int bytes = (int)((byte*)last - (byte*)first);
		if (bytes > 0)
		{
			MoveMemory(destination, (uint)bytes, first, (uint)bytes);
		}
		return (H264Bucket.Link*)((byte*)destination + Math.Max(bytes, 0));
	}

	internal static H264Bucket.Link* CopyLinks(H264LinkVector* vector, H264Bucket.Link* first, H264Bucket.Link* last, H264Bucket.Link* destination)
	{
		return CopyLinks(first, last, destination);
	}

	/// <summary>
	/// Fresh storage for count items; false (and an empty vector) for none.
	/// </summary>
	internal static bool ReserveLinks(H264LinkVector* vector, uint count)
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
		int storage = (int)AllocateHeap(count * 8u);
		*(int*)((byte*)vector + 12) = storage;
		*(int*)((byte*)vector + 16) = storage;
		*(int*)((byte*)vector + 20) = storage + (int)count * 8;
		return true;
	}

	// front(): the first item
	internal static PictureItem* GetFront(PictureItemVector* vector)
	{
		return (PictureItem*)*(int*)((byte*)vector + 12);
	}

	internal static LayerItem* GetFront(LayerItemVector* vector)
	{
		return (LayerItem*)*(int*)((byte*)vector + 12);
	}
	#endregion
}
