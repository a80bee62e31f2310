/*
 * Works on raw native memory at fixed byte offsets: encoder, channel and device state, byte and
 * pointer arrays, small heap handles, stream configuration blocks, timestamps, frame-rate
 * fractions and tagged header blocks. The configuration setters overwrite a few 16-bit fields in
 * the 310–352 range of one block. ConfigureStereoFormat and ConfigureInput also build extension
 * entries inside that same block and link them through the list at offset 400, so the block must
 * not move while it is in use. CreateHeader stamps a marker in the first four bytes of each block,
 * and GetHeaderData, IsValidHeader and FreeHeader check that marker before using a block. Element
 * buffers share one layout: data begin at offset 12, data end at 16 and capacity end at 20.
 */
using System.Runtime.InteropServices;

internal partial class Module1
{
	/// <summary>
	/// Returns a pointer to the smaller of the two values, not a copy; on a tie, or when the
	/// comparison is false as with NaN, it returns first.
	/// </summary>
	internal unsafe static double* PickSmaller(double* first, double* second)
	{
		double* result;
		if (*second < *first)
		{
			result = second;
		}
		else
		{
			result = first;
		}
		return result;
	}

	internal unsafe static void SwapBytes(sbyte* left, sbyte* right)
	{
		// Swapping a byte with itself is skipped, so passing the same pointer twice leaves the
		// byte unchanged.
		if ((nint)left != (nint)right)
		{
			sbyte temp = *left;
			*left = *right;
			*right = temp;
		}
	}

	internal unsafe static DeviceState.SubState* GetSubState(DeviceState* state)
	{
		return (DeviceState.SubState*)((nint)state + 224);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool CheckStatusMatch(DeviceState* state, uint status)
	{
		// True only when WaitForHandle returns 0 for the handle stored at offset 324, with status
		// passed through as its second argument.
		return 0u == WaitForHandle(*(int*)((nint)state + 324), status);
	}

	/// <summary>
	/// Returns -2 for a null info. Otherwise it returns 0 when any of bits 8–11 (mask 3840) of the
	/// 16-bit flags at offset 84 is set, and -3 when none is set; the handle argument is not read.
	/// </summary>
	internal unsafe static ResultCode CheckBufferFlags(HandleBase* handle, BufferInfo* info)
	{
		if (info == null)
		{
			return (ResultCode)(-2);
		}
		int result;
		if ((ushort)(*(ushort*)((nint)info + 84) & 3840) == 0)
		{
			result = -3;
		}
		else
		{
			result = 0;
		}
		return (ResultCode)result;
	}

	internal unsafe static void FreeHandle(NativeHandle* handle)
	{
		FreeHeap(*(int*)handle);
	}

	/// <summary>
	/// Allocates a 4-byte cell, writes the handle's own address into it and then stores the cell's
	/// address back into *handle, so the handle and the cell point at each other. If the allocation
	/// returns null, *handle becomes 0. FreeHandle releases the cell through that stored address.
	/// </summary>
	internal unsafe static NativeHandle* AllocateHandle(NativeHandle* handle, NativeTag* tag)
	{
		void* memory = AllocateHeap(4u);
		Item* item;
		Item* allocated = (Item*)memory;
		bool constructed = false;
		try
		{
			if (memory != null)
			{
				*(int*)memory = (int)handle;
				item = (Item*)memory;
			}
			else
			{
				item = null;
			}
			constructed = true;
		}
		finally
		{
			// constructed stays false only if the try body throws, and only then is the raw block
			// handed back through PlacementDelete.
			if (!constructed)
			{
				PlacementDelete((void*)allocated, memory);
			}
		}
		*(int*)handle = (int)item;
		return handle;
	}

	/// <summary>
	/// The count argument is ignored; the whole entry block goes back to the heap in one call.
	/// </summary>
	internal unsafe static void ReleaseResourceBlock(ResourceHolder* holder, ResourceOwner.ResourceEntry* entry, uint count)
	{
		FreeHeap((void*)entry);
	}

	internal unsafe static ResultCode ForwardChannelStatus(ChannelHandle* channel, ChannelArgs* args)
	{
		// Passes the inner channel value stored at offset 4 on to GetChannelStatus and returns its
		// result unchanged.
		return GetChannelStatus(*(int*)((nint)channel + 4), args);
	}

	internal unsafe static ResultCode ApplyEncoderSetting(Encoder* encoder, int* value)
	{
		SetEncoderValue(*(int*)((nint)encoder + 432), value);
		return (ResultCode)0;
	}

	internal unsafe static ResultCode ResetEncoder(Encoder* encoder)
	{
		LockGuard* guard;
		// A nonzero value at 544 is a handle that must be waited on and closed before the encoder
		// core is reset.
		uint handle = (uint)(*(int*)((nint)encoder + 544));
		if (handle != 0u)
		{
			*(sbyte*)((nint)encoder + 548) = 1;
			WaitForHandle(handle, uint.MaxValue);
			CloseNativeHandle(*(int*)((nint)encoder + 544));
			*(sbyte*)((nint)encoder + 548) = 0;
			*(int*)((nint)encoder + 544) = 0;
		}
		guard = (LockGuard*)((nint)encoder + 552);
		// ResetEncoderCore runs while holding the lock stored inline at offset 552, so other code
		// taking that lock never sees a half-reset encoder.
		EnterLock(guard);
		ResetEncoderCore(encoder);
		LeaveLock(guard);
		return (ResultCode)0;
	}

	internal unsafe static void FreeNodeHandle(NodeHandle* handle)
	{
		FreeHeap(*(int*)handle);
	}

	internal unsafe static void FreeListHandle(ListHandle* handle)
	{
		FreeHeap(*(int*)handle);
	}

	internal unsafe static void FreeListView(ListViewHandle* view)
	{
		FreeHeap(*(int*)view);
	}

	internal unsafe static void FreeNodeView(NodeViewHandle* view)
	{
		FreeHeap(*(int*)view);
	}

	/// <summary>
	/// Same two-way link as AllocateHandle: the 4-byte cell holds the handle's address and *handle
	/// receives the cell's address, or 0 if the allocation failed.
	/// </summary>
	internal unsafe static NodeHandle* AllocateNode(NodeHandle* handle, NativeItem* item)
	{
		void* memory = AllocateHeap(4u);
		Item* node;
		Item* allocated = (Item*)memory;
		bool constructed = false;
		try
		{
			if (memory != null)
			{
				*(int*)memory = (int)handle;
				node = (Item*)memory;
			}
			else
			{
				node = null;
			}
			constructed = true;
		}
		finally
		{
			if (!constructed)
			{
				PlacementDelete((void*)allocated, memory);
			}
		}
		*(int*)handle = (int)node;
		return handle;
	}

	internal unsafe static void ReleaseNodeBlock(NodeBlockHolder* holder, ListBlockOwner.BlockEntry* entry, uint count)
	{
		FreeHeap((void*)entry);
	}

	/// <summary>
	/// Same pattern as AllocateNode, used for list handles.
	/// </summary>
	internal unsafe static ListHandle* AllocateList(ListHandle* handle, NativeNode* node)
	{
		void* memory = AllocateHeap(4u);
		Item* list;
		Item* allocated = (Item*)memory;
		bool constructed = false;
		try
		{
			if (memory != null)
			{
				*(int*)memory = (int)handle;
				list = (Item*)memory;
			}
			else
			{
				list = null;
			}
			constructed = true;
		}
		finally
		{
			if (!constructed)
			{
				PlacementDelete((void*)allocated, memory);
			}
		}
		*(int*)handle = (int)list;
		return handle;
	}

	internal unsafe static void ReleaseListBlock(ListBlockHolder* holder, ListOwner.ListEntry* entry, uint count)
	{
		FreeHeap((void*)entry);
	}

	/// <summary>
	/// Destroys the elements between begin (offset 12) and end (offset 16) using the value at
	/// offset 8, then frees the storage. All three pointers are zeroed even when the buffer was
	/// already empty, which leaves the buffer reusable.
	/// </summary>
	internal unsafe static void ClearElementBuffer(ElementBuffer* buffer)
	{
		uint first = (uint)(*(int*)((nint)buffer + 12));
		if (first != 0u)
		{
			ItemRef tag = default(ItemRef);
			DestroyRange(first, *(int*)((nint)buffer + 16), (NativeValue*)((nint)buffer + 8), tag);
			FreeHeap(*(int*)((nint)buffer + 12));
		}
		*(int*)((nint)buffer + 12) = 0;
		*(int*)((nint)buffer + 16) = 0;
		*(int*)((nint)buffer + 20) = 0;
	}

	internal unsafe static void ReleaseItemArray(NativeRef* owner, ItemPointer** items, uint count)
	{
		FreeHeap((void*)items);
	}

	/// <summary>
	/// Passes the range [first, last) and the buffer's field at offset 8 to DestroyRange; no memory
	/// is freed and the buffer's own pointers stay as they are.
	/// </summary>
	internal unsafe static void AppendElementRange(ElementBuffer* buffer, NativeBlock* first, NativeBlock* last)
	{
		ItemRef tag = default(ItemRef);
		DestroyRange(first, last, (NativeValue*)((nint)buffer + 8), tag);
	}

	internal unsafe static void ReleaseElements(NativeValue* owner, NativeBlock* elements, uint count)
	{
		FreeHeap((void*)elements);
	}

	/// <summary>
	/// Writes the same 4-byte value into count consecutive slots and returns the slot just past the
	/// last one. For example, count 3 returns dest + 12, and count 0 writes nothing and returns
	/// dest.
	/// </summary>
	internal unsafe static ItemPointer** CopyItemPointers(ArrayCopier* copier, ItemPointer** dest, uint count, ItemPointer** value)
	{
		ItemPointer** cursor;
		uint remaining = count;
		cursor = dest;
		if (0u < count)
		{
			do
			{
				*(int*)cursor = *(int*)value;
				remaining = remaining - 1u;
				cursor = (ItemPointer**)((nint)cursor + 4);
			}
			while (remaining > 0u);
		}
		return (ItemPointer**)((int)(count * 4u) + (nint)dest);
	}

	internal unsafe static ItemPointer** CopyRangeAndAdvance(ArrayCopier* copier, ItemPointer** first, ItemPointer** last, ItemPointer** dest)
	{
		int byteCount;
		// Slots are 4 bytes, so the item count is the byte distance divided by 4.
		uint itemCount = (uint)(int)((nint)last - (nint)first >> 2);
		byteCount = (int)itemCount * 4;
		nint end = byteCount + (nint)dest;
		if (itemCount > 0u)
		{
			// MoveMemoryBlock receives the byte count as both the destination and the source size,
			// so the destination must hold at least that many bytes.
			MoveMemoryBlock((void*)dest, (uint)byteCount, (void*)first, (uint)byteCount);
		}
		return (ItemPointer**)end;
	}

	/// <summary>
	/// Copies [first, last) so that it ends at destEnd and returns the new begin. For example, 5
	/// slots ending at destEnd start at destEnd - 20.
	/// </summary>
	internal unsafe static ItemPointer** MoveItemRangeBack(ItemPointer** first, ItemPointer** last, ItemPointer** destEnd)
	{
		int byteCount;
		ItemPointer** destBegin;
		int itemCount = (int)((nint)last - (nint)first >> 2);
		byteCount = itemCount * 4;
		destBegin = (ItemPointer**)((nint)destEnd - byteCount);
		if (itemCount > 0)
		{
			MoveMemoryBlock((void*)destBegin, (uint)byteCount, (void*)first, (uint)byteCount);
		}
		return destBegin;
	}

	internal unsafe static NativeBlock* CopyElements(NativeBlock* first, NativeBlock* last, NativeBlock* dest)
	{
		NativeBlock* current;
		NativeBlock* offset;
		// Elements are 24 bytes, so the result is dest advanced by the same number of whole
		// elements as [first, last).
		NativeBlock* end = (NativeBlock*)(((nint)last - (nint)first) / 24 * 24 + (nint)dest);
		current = first;
		if ((nint)first != (nint)last)
		{
			// offset turns each source address into its matching destination address, so one
			// pointer walks both ranges.
			offset = (NativeBlock*)((nint)dest - (nint)first);
			do
			{
				AssignElementBuffer((NativeBlock*)((nint)offset + (nint)current), current);
				current = (NativeBlock*)((nint)current + 24);
			}
			while ((nint)current != (nint)last);
		}
		return end;
	}

	/// <summary>
	/// Assigns elements from the last one down to the first. When the ranges overlap with the
	/// destination to the right, each source element is read before its slot is overwritten.
	/// </summary>
	internal unsafe static NativeBlock* MoveElementsBackward(NativeBlock* first, NativeBlock* last, NativeBlock* destEnd)
	{
		NativeBlock* current;
		NativeBlock* offset;
		NativeBlock* begin = (NativeBlock*)((nint)destEnd - ((nint)last - (nint)first) / 24 * 24);
		current = last;
		if ((nint)first != (nint)last)
		{
			offset = (NativeBlock*)((nint)destEnd - (nint)last);
			do
			{
				current = (NativeBlock*)((nint)current - 24);
				AssignElementBuffer((NativeBlock*)((nint)offset + (nint)current), current);
			}
			while ((nint)current != (nint)first);
		}
		return begin;
	}

	/// <summary>
	/// Copy-constructs one element in place at target. A null target is left untouched, and if the
	/// copy throws the storage is passed to PlacementDelete.
	/// </summary>
	internal unsafe static void ConstructElementRange(NativeValue* owner, NativeBlock* target, NativeBlock* source)
	{
		NativeBlock* allocated;
		void* memory = target;
		allocated = target;
		bool constructed = false;
		try
		{
			if (target != null)
			{
				CopyConstructByteVector(target, source);
			}
			constructed = true;
		}
		finally
		{
			if (!constructed)
			{
				PlacementDelete((void*)allocated, memory);
			}
		}
	}

	/// <summary>
	/// Makes target's bytes equal to source's while reusing target's storage where it can. There
	/// are three cases: the new size fits in the current size, it fits in the capacity, or the
	/// storage must be reallocated. Assigning an element to itself returns at once.
	/// </summary>
	internal unsafe static NativeBlock* AssignElementBuffer(NativeBlock* target, NativeBlock* source)
	{
		if ((nint)target != (nint)source)
		{
			uint first;
			uint newSize;
			byte* middle;
			int sourceFirst;
			int capacity;
			uint last;
			uint sourceBegin;
			uint sourceEnd = (uint)(*(int*)((nint)source + 16));
			sourceBegin = (uint)(*(int*)((nint)source + 12));
			newSize = sourceEnd - sourceBegin;
			if (newSize == 0u)
			{
				ClearByteVector(target);
			}
			else
			{
				last = (uint)(*(int*)((nint)target + 16));
				first = (uint)(*(int*)((nint)target + 12));
				// Case 1: the new contents fit in the current size. The bytes are copied over and
				// end is set to begin + newSize.
				if (newSize <= last - first)
				{
					CopyBytesTo((byte*)sourceBegin, (byte*)sourceEnd, (byte*)first);
					*(int*)((nint)target + 16) = *(int*)((nint)target + 12) - *(int*)((nint)source + 12) + *(int*)((nint)source + 16);
				}
				else
				{
					if (first == 0u)
					{
						capacity = 0;
					}
					else
					{
						// A null begin means no storage yet, so the capacity is 0 rather than a
						// difference taken against null.
						capacity = *(int*)((nint)target + 20) - (int)first;
					}
					if (newSize <= (uint)capacity)
					{
						sourceFirst = *(int*)((nint)source + 12);
						// Case 2: the contents fit in the capacity. The first old-size bytes
						// overwrite the existing ones and the rest are appended after end. For
						// example, with old size 4, capacity 8 and new size 6, four bytes are
						// copied in place and two are appended.
						middle = (byte*)(sourceFirst - (int)first + (int)last);
						CopyBytesTo((byte*)sourceFirst, middle, (byte*)first);
						*(int*)((nint)target + 16) = (int)CopyBlock(target, middle, (byte*)*(int*)((nint)source + 16), (byte*)*(int*)((nint)target + 16));
					}
					else
					{
						// Case 3: the old storage is freed first, then TryAllocate sizes target
						// for the source length before the full copy.
						if (first != 0u)
						{
							FreeHeap(first);
						}
						uint required = (uint)(*(int*)((nint)source + 16) - *(int*)((nint)source + 12));
						if (TryAllocate(target, required))
						{
							*(int*)((nint)target + 16) = (int)CopyBlock(target, (byte*)*(int*)((nint)source + 12), (byte*)*(int*)((nint)source + 16), (byte*)*(int*)((nint)target + 12));
						}
					}
				}
			}
		}
		return target;
	}

	internal unsafe static byte* CopyBytesRange(NativeBlock* owner, byte* first, byte* last, byte* dest)
	{
		// Copies last - first bytes to dest and returns dest advanced by that many bytes; an empty
		// range copies nothing.
		uint count = (uint)(int)((nint)last - (nint)first);
		nint end = (int)count + (nint)dest;
		if (count > 0u)
		{
			MoveMemoryBlock((void*)dest, count, (void*)first, count);
		}
		return (byte*)end;
	}

	internal unsafe static void FreeSegment(HandleBase.SegmentInfo* segment)
	{
		// Frees the stored address only when it is nonzero, then zeroes the slot so that a
		// repeated call does nothing.
		uint value = (uint)(*(int*)segment);
		if (value != 0u)
		{
			FreeHeapAddress(value);
		}
		*(int*)segment = 0;
	}

	/// <summary>
	/// Always returns the same fixed negative code and never reads its arguments.
	/// </summary>
	internal unsafe static int NotImplementedResult(ComFactory* factory, ComFactory.FactoryArgs* args)
	{
		return -2147467263;
	}

	/// <summary>
	/// Always reports success without doing anything.
	/// </summary>
	internal unsafe static int NoOpAdvise(Channel* channel, NativeSession* first, NativeSession* second)
	{
		return 0;
	}

	// The extension-buffer list's address sits at 400 and its count at 396; addresses are
	// pointer-sized throughout the block.
	internal unsafe static void ConfigureStereoFormat(ConfigBlock* config, [MarshalAs(UnmanagedType.U1)] bool extended, int rate)
	{
		*(short*)((nint)config + 336) = 1;
		*(short*)((nint)config + 340) = 1;
		// The rate is cut to 16 bits and written as both values at 346 and 348. For example, 48000
		// is kept as is, but 70000 becomes 4464.
		ConfigBlock* entries;
		ConfigBlock* header;
		ushort value = (ushort)rate;
		*(ushort*)((nint)config + 346) = value;
		*(ushort*)((nint)config + 348) = value;
		int mode;
		if (!extended)
		{
			mode = 1;
		}
		else
		{
			mode = 4;
		}
		*(short*)((nint)config + 314) = (short)mode;
		// The single extension entry is built inside the block at 624, with its size field 64 at
		// 628; the list slot at 688 points back to it.
		header = (ConfigBlock*)((nint)config + 624);
		*(int*)header = 1347372099;
		*(int*)((nint)config + 628) = 64;
		*(short*)((nint)config + 680) = 16;
		entries = (ConfigBlock*)((nint)config + 688);
		*(nint*)entries = (nint)header;
		*(nint*)((nint)config + 400) = (nint)entries;
		*(short*)((nint)config + 396) = 1;
		*(short*)((nint)config + 344) = 3750;
	}

	/// <summary>
	/// Writes a fixed set of fields and sets the field at 344 to 0; no other field changes.
	/// </summary>
	internal unsafe static void SetDefaultFormat(ConfigBlock* config)
	{
		*(short*)((nint)config + 324) = 66;
		*(short*)((nint)config + 326) = 30;
		*(short*)((nint)config + 334) = 1;
		*(short*)((nint)config + 340) = 1;
		*(short*)((nint)config + 346) = 1140;
		*(short*)((nint)config + 352) = 3;
		*(short*)((nint)config + 344) = 0;
	}

	/// <summary>
	/// Stores minimum and maximum truncated to 16 bits at 346 and 348, with 2 at 340.
	/// </summary>
	internal unsafe static void SetCodecParams(ConfigBlock* config, int minimum, int maximum)
	{
		*(short*)((nint)config + 324) = 66;
		*(short*)((nint)config + 326) = 30;
		*(short*)((nint)config + 340) = 2;
		*(short*)((nint)config + 346) = (short)minimum;
		*(short*)((nint)config + 348) = (short)maximum;
		*(short*)((nint)config + 334) = 1;
		*(short*)((nint)config + 344) = 0;
	}

	/// <summary>
	/// SetPlaybackWindow and SetFrameWindow write identical fields and values.
	/// </summary>
	internal unsafe static void SetPlaybackWindow(ConfigBlock* config, int minimum, int maximum)
	{
		*(short*)((nint)config + 324) = 77;
		*(short*)((nint)config + 326) = 31;
		*(short*)((nint)config + 340) = 2;
		*(short*)((nint)config + 346) = (short)minimum;
		*(short*)((nint)config + 348) = (short)maximum;
	}

	internal unsafe static void SetFrameWindow(ConfigBlock* config, int minimum, int maximum)
	{
		*(short*)((nint)config + 324) = 77;
		*(short*)((nint)config + 326) = 31;
		*(short*)((nint)config + 340) = 2;
		*(short*)((nint)config + 346) = (short)minimum;
		*(short*)((nint)config + 348) = (short)maximum;
	}

	internal unsafe static void SetBufferRange(ConfigBlock* config, int minimum, int maximum)
	{
		*(short*)((nint)config + 324) = 100;
		*(short*)((nint)config + 326) = 41;
		*(short*)((nint)config + 340) = 2;
		*(short*)((nint)config + 346) = (short)minimum;
		*(short*)((nint)config + 348) = (short)maximum;
	}

	/// <summary>
	/// One size, cut to 16 bits, fills both 346 and 348, so the range is a single value.
	/// </summary>
	internal unsafe static void SetBufferSize(ConfigBlock* config, int size)
	{
		*(short*)((nint)config + 324) = 77;
		*(short*)((nint)config + 340) = 1;
		ushort value = (ushort)size;
		*(ushort*)((nint)config + 346) = value;
		*(ushort*)((nint)config + 348) = value;
		*(short*)((nint)config + 352) = 3;
	}

	internal unsafe static void SetSampleCount(ConfigBlock* config, int count)
	{
		*(short*)((nint)config + 324) = 77;
		*(short*)((nint)config + 326) = 21;
		*(short*)((nint)config + 340) = 1;
		ushort value = (ushort)count;
		*(ushort*)((nint)config + 346) = value;
		*(ushort*)((nint)config + 348) = value;
		*(short*)((nint)config + 352) = 2;
		*(short*)((nint)config + 344) = 0;
	}

	/// <summary>
	/// The upper bound is twice the size. For example, 100 gives 100 at 346 and 200 at 348, and a
	/// size of 40000 or more overflows the 16-bit field.
	/// </summary>
	internal unsafe static void SetChunkSize(ConfigBlock* config, int size)
	{
		*(short*)((nint)config + 324) = 77;
		*(short*)((nint)config + 326) = 31;
		*(short*)((nint)config + 340) = 2;
		*(short*)((nint)config + 346) = (short)size;
		*(short*)((nint)config + 348) = (short)(size << 1);
		*(short*)((nint)config + 352) = 3;
		*(short*)((nint)config + 344) = 0;
	}

	/// <summary>
	/// Fixed values 384 and 768 fill the range fields at 346 and 348.
	/// </summary>
	internal unsafe static void SetDefaultLayout(ConfigBlock* config)
	{
		*(short*)((nint)config + 324) = 66;
		*(short*)((nint)config + 334) = 1;
		*(short*)((nint)config + 332) = 60;
		*(short*)((nint)config + 352) = 1;
		*(short*)((nint)config + 340) = 2;
		*(short*)((nint)config + 346) = 384;
		*(short*)((nint)config + 348) = 768;
	}

	/// <summary>
	/// Unlike SetWindowRange, this also writes 31 to the field at 326.
	/// </summary>
	internal unsafe static void SetLevelRange(ConfigBlock* config, int minimum, int maximum)
	{
		*(short*)((nint)config + 324) = 77;
		*(short*)((nint)config + 326) = 31;
		*(short*)((nint)config + 332) = 60;
		*(short*)((nint)config + 340) = 2;
		*(short*)((nint)config + 346) = (short)minimum;
		*(short*)((nint)config + 348) = (short)maximum;
	}

	internal unsafe static void SetWindowRange(ConfigBlock* config, int minimum, int maximum)
	{
		*(short*)((nint)config + 324) = 77;
		*(short*)((nint)config + 332) = 60;
		*(short*)((nint)config + 340) = 2;
		*(short*)((nint)config + 346) = (short)minimum;
		*(short*)((nint)config + 348) = (short)maximum;
	}

	/// <summary>
	/// The two fields at 310 and 312 come from the line count and the aspect choice. For example,
	/// ntsc false with fourByThree false gives 576*16 = 9216 and 9*720 = 6480, while ntsc true with
	/// fourByThree true gives 480*4 = 1920 and 3*720 = 2160.
	/// </summary>
	internal unsafe static void ConfigureOutput(OutputConfig* config, [MarshalAs(UnmanagedType.U1)] bool ntsc, [MarshalAs(UnmanagedType.U1)] bool fourByThree, int bitrate)
	{
		int aspectWidth;
		if (!fourByThree)
		{
			aspectWidth = 16;
		}
		else
		{
			aspectWidth = 4;
		}
		ushort rate;
		int lines;
		if (!ntsc)
		{
			lines = 576;
		}
		else
		{
			lines = 480;
		}
		*(short*)((nint)config + 310) = (short)(lines * aspectWidth);
		int aspectHeight;
		if (!fourByThree)
		{
			aspectHeight = 9;
		}
		else
		{
			aspectHeight = 3;
		}
		*(short*)((nint)config + 312) = (short)(aspectHeight * 720);
		*(short*)((nint)config + 324) = 64;
		*(short*)((nint)config + 326) = 8;
		*(short*)((nint)config + 336) = 2;
		*(short*)((nint)config + 338) = 1;
		*(short*)((nint)config + 314) = 4;
		*(short*)((nint)config + 334) = 1;
		*(short*)((nint)config + 332) = 15;
		*(short*)((nint)config + 340) = 1;
		int limited;
		// The bitrate is capped at 6,000,000 and then divided by 1000. For example, 8,000,000
		// stores 6000 and 3,500,000 stores 3500 in both 346 and 348.
		if (6000000 < bitrate)
		{
			limited = 6000000;
		}
		else
		{
			limited = bitrate;
		}
		rate = (ushort)(limited / 1000);
		*(ushort*)((nint)config + 346) = rate;
		*(ushort*)((nint)config + 348) = rate;
	}

	/// <summary>
	/// Builds two extension entries inside the block at 624 and 688 and a two-slot list at 712 that
	/// points to them. The second entry stores the data pointer itself, not a copy, so data must
	/// stay valid as long as the block is used.
	/// </summary>
	internal unsafe static void ConfigureInput(OutputConfig* config, byte* data, int length, [MarshalAs(UnmanagedType.U1)] bool extended)
	{
		*(short*)((nint)config + 324) = 64;
		*(short*)((nint)config + 326) = 4;
		*(short*)((nint)config + 336) = 2;
		*(short*)((nint)config + 338) = 1;
		int mode;
		if (!extended)
		{
			mode = 1;
		}
		else
		{
			mode = 4;
		}
		OutputConfig* entries;
		OutputConfig* secondEntry;
		OutputConfig* firstEntry;
		*(short*)((nint)config + 314) = (short)mode;
		*(short*)((nint)config + 334) = 2;
		*(short*)((nint)config + 332) = 15;
		*(short*)((nint)config + 340) = 2;
		*(short*)((nint)config + 346) = 20000;
		*(short*)((nint)config + 348) = 25000;
		firstEntry = (OutputConfig*)((nint)config + 624);
		*(int*)firstEntry = 1347372099;
		*(int*)((nint)config + 628) = 64;
		*(short*)((nint)config + 646) = 16;
		secondEntry = (OutputConfig*)((nint)config + 688);
		*(int*)secondEntry = 1347637059;
		*(int*)((nint)config + 692) = 24;
		*(nint*)((nint)config + 696) = (nint)data;
		*(short*)((nint)config + 704) = (short)length;
		entries = (OutputConfig*)((nint)config + 712);
		*(nint*)entries = (nint)firstEntry;
		*(nint*)((nint)config + 720) = (nint)secondEntry;
		*(nint*)((nint)config + 400) = (nint)entries;
		*(short*)((nint)config + 396) = 2;
	}

	/// <summary>
	/// Rescales a count in units of 1/10,000,000 to units of 1/90,000; for example, 10,000,000
	/// becomes 90000. The input -10,000,000 maps to all bits set, which FromPtsTicks turns back
	/// into -10,000,000.
	/// </summary>
	internal static ulong ToPtsTicks(long referenceTime)
	{
		double value = referenceTime;
		long result;
		if (-1e+07 == value)
		{
			result = -1L;
		}
		else
		{
			result = (long)(ulong)(value / 1e+07 * 90000.0);
		}
		return (ulong)result;
	}

	/// <summary>
	/// Inverse of ToPtsTicks: 90000 becomes 10,000,000, and the all-ones value becomes -10,000,000.
	/// </summary>
	internal static long FromPtsTicks(ulong pts)
	{
		if (ulong.MaxValue != pts)
		{
			return (long)(pts / 90000.0 * 1e+07);
		}
		return (long)(-10000000);
	}

	internal unsafe static int NotSupportedResult(ComFactory* factory, ComFactory.FactoryArgs* args)
	{
		return -2147467263;
	}

	/// <summary>
	/// Treats the double at offset 0 as a rate and the int at offset 8 as a frame counter,
	/// returning the next frame's start and stop in units of 1/10,000,000. With rate 25, the first
	/// call gives 0 and 400000 and the second gives 400000 and 800000.
	/// </summary>
	internal unsafe static int GetNextTimestamps(TimeSource* source, long* start, long* stop)
	{
		if (start != null && stop != null)
		{
			// A zero rate returns an error before the counter is touched, so no frame is used up.
			if (*(double*)source == 0.0)
			{
				return -2147467259;
			}
			*(int*)((nint)source + 8) = *(int*)((nint)source + 8) + 1;
			int frame = *(int*)((nint)source + 8);
			*start = (long)(((double)(frame - 1) * (1.0 / *(double*)source)) * 1e+07);
			*stop = (long)((1.0 / *(double*)source * 1e+07) + (double)*start);
			return 0;
		}
		return -2147467261;
	}

	internal unsafe static void ReleaseRef(RefHandle* handle)
	{
		ReleaseComReference(*(int*)handle);
	}

	internal unsafe static void ReleaseSegmentRef(SegmentRef* segment)
	{
		ReleaseDataSource((DataSource*)segment);
	}

	internal unsafe static ResultCode SetReferenceClock(Channel* channel, ClockRef* clock)
	{
		// The channel pointer is moved back 156 bytes, to the object that contains it, before the
		// clock is set.
		SetChannelClock((Channel*)((nint)channel - 156), clock);
		return (ResultCode)0;
	}

	/// <summary>
	/// Widths and heights of 0 leave the stored value in place. Only the fields at 36 and 38 are
	/// rounded; 44 and 46 keep the raw values.
	/// </summary>
	internal unsafe static int SetBufferSizes(Channel* channel, BufferSpec* spec, ushort width, ushort height)
	{
		if (spec == null)
		{
			return -2147467261;
		}
		if (height != 0)
		{
			*(ushort*)((nint)spec + 38) = height;
			*(ushort*)((nint)spec + 46) = height;
		}
		if (width != 0)
		{
			*(ushort*)((nint)spec + 36) = width;
			*(ushort*)((nint)spec + 44) = width;
		}
		*(short*)((nint)spec + 36) = (short)(*(ushort*)((nint)spec + 36) + 15 & 65520);
		// When the channel field at 314 is 1, the height is rounded to a multiple of 16; otherwise
		// to a multiple of 32. For example, 1090 becomes 1104 or 1120.
		if (1 == *(ushort*)((nint)channel + 314))
		{
			*(short*)((nint)spec + 38) = (short)(*(ushort*)((nint)spec + 38) + 15 & 65520);
		}
		else
		{
			*(short*)((nint)spec + 38) = (short)(*(ushort*)((nint)spec + 38) + 31 & 65504);
		}
		return 0;
	}

	/// <summary>
	/// Compares 68 bytes at offset 288 with 68 bytes at offset 356 and stores 0 at 448 when they
	/// are identical, otherwise 1. The reported size is 256 when the bytes match and 1024 when they
	/// differ.
	/// </summary>
	internal unsafe static int GetAlignment(Channel* channel, uint* alignment)
	{
		if (alignment == null)
		{
			return -2147467261;
		}
		Channel* cursor;
		byte right;
		byte left;
		uint remaining = 68u;
		cursor = (Channel*)((nint)channel + 356);
		left = *(byte*)((nint)channel + 288);
		right = *(byte*)cursor;
		int differs;
		bool isDifferent = true;
		// The loop runs only while the bytes are equal; any mismatch in either direction leaves
		// isDifferent true.
		if ((uint)left >= (uint)right)
		{
			nint distance = (nint)channel + 288 - ((nint)channel + 356);
			while ((uint)left <= (uint)right)
			{
				// Reaching the last of the 68 bytes with every pair equal is the only way
				// isDifferent becomes false.
				if (remaining == 1u)
				{
					isDifferent = false;
					break;
				}
				remaining = remaining - 1u;
				cursor = (Channel*)((nint)cursor + 1);
				left = *(byte*)(distance + (nint)cursor);
				right = *(byte*)cursor;
				if ((uint)left < (uint)right)
				{
					break;
				}
			}
		}
		differs = isDifferent ? 1 : 0;
		*(int*)((nint)channel + 448) = differs;
		uint* target = alignment;
		int size;
		if (differs == 0)
		{
			size = 256;
		}
		else
		{
			size = 1024;
		}
		*(int*)target = size;
		return 0;
	}

	internal unsafe static int GetBufferPointer(Channel* channel, void** pointer)
	{
		if (pointer == null)
		{
			return -2147467261;
		}
		*(int*)pointer = *(int*)((nint)channel + 440) + 428;
		return 0;
	}

	internal unsafe static void ReleaseDr(DrHandle* handle)
	{
		DestroySegmentStorage((SegmentStorage*)handle);
	}

	/// <summary>
	/// Only index 0 is accepted, and it always reports a value of 0.
	/// </summary>
	internal unsafe static int QueryValue(Query* query, uint index, ValueArg* value)
	{
		if (index != 0u)
		{
			return -2147467259;
		}
		if (value == null)
		{
			return -2147467261;
		}
		*(int*)value = 0;
		return 0;
	}

	/// <summary>
	/// Only the value 0 is accepted; it sets the int at offset 4 to 1.
	/// </summary>
	internal unsafe static int SetValue(Query* query, ValueArg value)
	{
		if ((int)value != 0)
		{
			return -2147467259;
		}
		*(int*)((nint)query + 4) = 1;
		return 0;
	}

	internal unsafe static ZeroTarget* ZeroInit(ZeroTarget* target)
	{
		*(int*)target = 0;
		return target;
	}

	internal unsafe static ItemArray** CastToArray(ArrayWrapper* wrapper)
	{
		return (ItemArray**)wrapper;
	}

	internal unsafe static ArrayPointer* GetPointerValue(ArrayWrapper* wrapper)
	{
		// Reads the first 32-bit word of the wrapper and returns it as a pointer.
		return (ArrayPointer*)*(int*)wrapper;
	}

	/// <summary>
	/// Tries three forms in turn. First a whole number within 0.0001 (25.0 gives 25/1). Then a
	/// multiple of 1000 over 1001 within 10 of rate * 1001 (29.97 gives 30000/1001). Otherwise it
	/// falls back to tenths of a thousandth (12.5 gives 125000/10000).
	/// </summary>
	internal unsafe static ResultCode ApproximateRational(double rate, uint* numerator, uint* denominator)
	{
		if (numerator == null)
		{
			return (ResultCode)(-2);
		}
		if (denominator == null)
		{
			return (ResultCode)(-2);
		}
		uint rounded = (uint)(rate + 0.5);
		if (System.Math.Abs((double)rounded - rate) < 0.0001)
		{
			*(int*)numerator = (int)rounded;
			*(int*)denominator = 1;
			return (ResultCode)0;
		}
		rounded = (uint)(rate * 1.001 + 0.5);
		uint scaled = rounded * 1000u;
		if (System.Math.Abs((double)scaled - rate * 1001.0) < 10.0)
		{
			*(int*)numerator = (int)scaled;
			*(int*)denominator = 1001;
			return (ResultCode)0;
		}
		*numerator = (uint)(rate * 10000.0 + 0.5);
		*(int*)denominator = 10000;
		return (ResultCode)0;
	}

	/// <summary>
	/// Euclid's algorithm. If either input is 0 the other is returned, so (0, 0) gives 0. For
	/// example, 48 and 18 give the remainders 12 and 6 and the result 6.
	/// </summary>
	internal static uint GreatestCommonDivisor(uint first, uint second)
	{
		if (0u == first)
		{
			return second;
		}
		if (0u == second)
		{
			return first;
		}
		uint remainder;
		uint smaller;
		uint larger;
		if (first >= second)
		{
			larger = first;
			smaller = second;
		}
		else
		{
			larger = second;
			smaller = first;
		}
		remainder = larger % smaller;
		if (0u != remainder)
		{
			do
			{
				larger = smaller;
				smaller = remainder;
				remainder = larger % remainder;
			}
			while (0u != remainder);
		}
		return smaller;
	}

	/// <summary>
	/// Any non-null args is rejected with -8. The header block at offset 200 is created only on the
	/// first call that finds that slot empty; later calls return 0 without allocating.
	/// </summary>
	internal unsafe static ResultCode InitializeSession(Session* session, SessionArgs* args)
	{
		if (args != null)
		{
			return (ResultCode)(-8);
		}
		if (*(int*)((nint)session + 200) == 0)
		{
			HeaderBlock* header;
			HeaderBlock* memory = (HeaderBlock*)AllocateHeap(40u);
			bool constructed = false;
			try
			{
				if (memory != null)
				{
					header = (HeaderBlock*)ConstructHeaderBlock(memory);
				}
				else
				{
					header = null;
				}
				constructed = true;
			}
			finally
			{
				// If ConstructHeaderBlock throws, the raw 40 bytes are freed before the exception
				// leaves.
				if (!constructed)
				{
					FreeHeap((void*)memory);
				}
			}
			*(int*)((nint)session + 200) = (int)header;
			// When the allocation fails, the slot at 200 stays 0 so the next call tries again, and
			// the byte at 204 is not set.
			if (header == null)
			{
				return (ResultCode)(-4);
			}
			*(sbyte*)((nint)session + 204) = 1;
		}
		return (ResultCode)0;
	}

	internal unsafe static ResultCode NotSupportedCall(Session* session, void* input, void** output)
	{
		return (ResultCode)(-3);
	}

	/// <summary>
	/// Returns -2 for a null info and -3 when none of bits 8–11 (mask 3840) is set. When one of
	/// them is set, the result is 0 only if bit 64 is also set; this is the same bit that
	/// CreateHeader requires.
	/// </summary>
	internal unsafe static ResultCode CheckSessionBuffer(Session* session, BufferInfo* info)
	{
		ushort flags;
		ResultCode result;
		if (info == null)
		{
			result = (ResultCode)(-2);
		}
		else
		{
			flags = *(ushort*)((nint)info + 84);
			if ((ushort)(flags & 3840) != 0)
			{
				int status;
				if ((ushort)(flags & 64) == 0)
				{
					status = -3;
				}
				else
				{
					status = 0;
				}
				return (ResultCode)status;
			}
			result = (ResultCode)(-3);
		}
		return result;
	}

	/// <summary>
	/// Allocates size + 32 zeroed bytes. The marker goes at offset 0, the size at 4 and the flags
	/// at 8, and the caller's payload starts at offset 32, as GetHeaderData reports.
	/// </summary>
	internal unsafe static ResultCode CreateHeader(HeaderBlock* block, uint size, ushort flags, void** result)
	{
		if (result == null)
		{
			return (ResultCode)(-2);
		}
		if (0 == (ushort)(flags & 64))
		{
			return (ResultCode)(-3);
		}
		byte* data = (byte*)AllocateZeroed(size + 32u, 1u);
		if (data == null)
		{
			return (ResultCode)(-4);
		}
		*(int*)data = 1179014466;
		*(ushort*)(data + 8) = flags;
		*(int*)(data + 4) = (int)size;
		*(int*)result = (int)data;
		return (ResultCode)0;
	}

	internal unsafe static ResultCode GetHeaderData(HeaderBlock* block, void* header, byte** data)
	{
		if (data == null)
		{
			return (ResultCode)(-2);
		}
		if (header == null)
		{
			return (ResultCode)(-6);
		}
		// A block without the marker in its first four bytes returns -6 instead of a payload
		// address.
		if (1179014466 != *(int*)header)
		{
			return (ResultCode)(-6);
		}
		*(int*)data = (int)((nint)header + 32);
		return (ResultCode)0;
	}

	internal unsafe static ResultCode IsValidHeader(HeaderBlock* block, void* header)
	{
		if (header != null && 1179014466 == *(int*)header)
		{
			return (ResultCode)0;
		}
		return (ResultCode)(-6);
	}

	internal unsafe static ResultCode FreeHeader(HeaderBlock* block, void* header)
	{
		// Only blocks that carry the marker are freed; anything else returns -6 and is left as it
		// is.
		if (header != null && 1179014466 == *(int*)header)
		{
			FreeHeapBlock(header);
			return (ResultCode)0;
		}
		return (ResultCode)(-6);
	}
}
