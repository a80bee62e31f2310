/*
 * Bridges managed code and the native module: it loads and unloads the module and reports load
 * failures, and it builds plugin factories and slide transitions. Load failures are reported
 * through a GCHandle slot inside the native state block. Each load stage writes its own message
 * into that slot before it does any work, so a failure reports the message of the stage that
 * failed. Unloading and failure cleanup share the counter userCount, and only the caller that brings it
 * to zero runs CleanupNativePart. The rest are helpers for export progress, aligned memory, tree nodes read by
 * byte offset, float buffers and a byte decoder.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Threading;
using AudioPlayback;

unsafe partial class Module1 {
	/// <summary>
	/// FixedAddressValueType gives each of these statics one address that stays fixed for the app
	/// domain, so native code can keep pointers to them.
	/// </summary>
	[FixedAddressValueType]
	internal static int ExitGate;
	[FixedAddressValueType]
	internal static p.q ConvertSettings;
	[FixedAddressValueType]
	internal static bool IsRunning;
	[FixedAddressValueType]
	internal static p.q CachedValue;
	[FixedAddressValueType]
	internal static int ActiveCount;
	[FixedAddressValueType]
	internal static p.q PendingValue;
	[FixedAddressValueType]
	internal static p.q StateValue;
	[FixedAddressValueType]
	internal static uint BufferSize;
	[FixedAddressValueType]
	internal static delegate*<void>* ProcPointer;
	[FixedAddressValueType]
	internal static delegate*<void>* ProcPointerCopy;
	[FixedAddressValueType]
	internal static void* HandlePointer;
	[FixedAddressValueType]
	internal static int ReferenceCount;

	static bool HasPendingState()
	{
		// True unless xg is 0 or 1 and xa is uint.MaxValue at the same time.
		return
			xg == uint.MaxValue ||
			xa != uint.MaxValue ||
			(xg != 1u && xg != 0u);
	}

	static int NoOpCallback(void* context)
	{
		GC.KeepAlive(int.MaxValue);
		return 0;
	}

	static bool NeedsReset()
	{
		// && binds tighter than ||, so this reads as (IsDefaultDomain() && !defaultDomainInitialized) || (IsNativePartStarted() && !currentDomainInitialized && nativeDomainCount == 0).
		return IsDefaultDomain() && !defaultDomainInitialized || IsNativePartStarted() && !currentDomainInitialized && nativeDomainCount == 0;
	}

	static void ResetActiveCount()
	{
		ActiveCount = 0;
	}

	static void ClearExitGate()
	{
		ExitGate = 0;
	}

	static void ClearRunning()
	{
		IsRunning = false;
	}

	static void ResetPendingValue()
	{
		PendingValue = 0;
	}

	static void ResetCachedValue()
	{
		CachedValue = 0;
	}

	static void ResetStateValue()
	{
		StateValue = 0;
	}

	static void ResetConvertSettings()
	{
		ConvertSettings = 0;
	}

	static void OnInitFailed(ModuleLoadState* state)
	{
		// The message is stored first, so it is the one reported if InitializeDefaultDomain fails.
		SetGCHandleTarget((GCHandleSlot*)state, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
		InitializeDefaultDomain();
	}

	[DebuggerStepThrough]
	static void RegisterUnloadEvents(ModuleLoadState* state)
	{
		SetGCHandleTarget((GCHandleSlot*)state, "The C++ module failed to load during registration for the unload events.\n");
		RegisterUnloadHandler(new EventHandler(OnUnloadEvent));
	}

	static void ReleaseAll()
	{
		RunExitProcedures();
	}

	/// <summary>
	/// Clears defaultDomainInitialized and currentDomainInitialized in every case, but runs CleanupNativeDomain and resets nativeDomainCount only when nativePartStarted is set; nativePartStarted is cleared
	/// with them so that work is not repeated.
	/// </summary>
	static int OnAppDomainUnload(void* context)
	{
		ExitCurrentDomain();
		defaultDomainInitialized = false;
		if (nativePartStarted)
		{
			CleanupNativeDomain();
			nativeDomainCount = 0;
			nativePartStarted = false;
		}
		currentDomainInitialized = false;
		return 0;
	}

	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[PrePrepareMethod]
	static void OnUnloadEvent(object sender, EventArgs args)
	{
		// The exchange lets only the first unload event through, and only while ActiveCount is
		// nonzero. Later events find ExitGate already 1 and do nothing.
		if (ActiveCount != 0 && Interlocked.Exchange(ref ExitGate, 1) == 0)
		{
			// The counter is decremented before RunExitProcedures runs, but the result is kept so that CleanupNativePart runs
			// afterwards only for the caller that brought the count to zero.
			bool isLast = Interlocked.Decrement(ref userCount) == 0;
			RunExitProcedures();
			if (isLast)
			{
				CleanupNativePart();
			}
		}
	}

	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[DebuggerStepThrough]
	static void OnFinalizeError(ModuleLoadState* state, Exception error)
	{
		// Undoes the increment made in InitializeNativeModule. If the cleanup throws, both the
		// original error and the cleanup error go to ThrowModuleLoadCleanupError, so neither is lost.
		try
		{
			bool isLast = Interlocked.Decrement(ref userCount) == 0;
			ReleaseAll();
			if (isLast)
			{
				CleanupNativePart();
			}
		}
		catch (Exception cleanupError)
		{
			ThrowModuleLoadCleanupError(error, cleanupError);
		}
	}

	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[DebuggerStepThrough]
	static void InitializeNativeModule(ModuleLoadState* state)
	{
		bool incremented = false;
		RuntimeHelpers.PrepareConstrainedRegions();
		try
		{
			SetGCHandleTarget((GCHandleSlot*)state, "The C++ module failed to load.\n");

			// Incrementing inside a finally block means a thread abort cannot land between the
			// increment and setting the flag. The catch then knows exactly whether the count must
			// be undone.
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{}
			finally
			{
				Interlocked.Increment(ref userCount);
				incremented = true;
			}
			StartNativePart(state);
		}
		catch (Exception error)
		{
			if (incremented)
			{
				OnFinalizeError(state, error);
			}
			// The handle still holds the most recent stage message, so the reported text names the
			// stage that failed.
			ThrowModuleLoadError(GetGCHandleTarget((GCHandleSlot*)state), error);
		}
	}

	static ModuleLoadState* PassThroughHandle(ModuleLoadState* state)
	{
		AllocGCHandle((GCHandleSlot*)state);
		return state;
	}

	static void FreeHandle(ModuleLoadState* state)
	{
		FreeGCHandle((GCHandleSlot*)state);
	}

	[DebuggerStepThrough]
	static GCHandleSlot* AllocGCHandle(GCHandleSlot* slot)
	{
		// The handle's value is stored in the first four bytes of the slot. SetGCHandleTarget,
		// GetGCHandleTarget and FreeGCHandle all read it back from there, so this must run before
		// any of them.
		IntPtr handle = (IntPtr)GCHandle.Alloc(null);
		*(int*)slot = (int)handle.ToPointer();
		return slot;
	}

	[DebuggerStepThrough]
	static void FreeGCHandle(GCHandleSlot* slot)
	{
		IntPtr pointer = new IntPtr(*(int*)slot);
		GCHandle handle = (GCHandle)pointer;
		handle.Free();
		*(int*)slot = 0;
	}

	[DebuggerStepThrough]
	static GCHandleSlot* SetGCHandleTarget(GCHandleSlot* slot, string message)
	{
		IntPtr pointer = new IntPtr(*(int*)slot);
		GCHandle handle = (GCHandle)pointer;
		handle.Target = message;
		return slot;
	}

	static string GetGCHandleTarget(GCHandleSlot* slot)
	{
		IntPtr pointer = new IntPtr(*(int*)slot);
		GCHandle handle = (GCHandle)pointer;
		return (string)handle.Target;
	}

	static sbyte* GetStringChars(CountedStringBlock* source)
	{
		// Passes the address 12 bytes past the start of source to GetCountedStringChars.
		return GetCountedStringChars((CountedString*)((byte*)source + 12));
	}

	[DebuggerStepThrough]
	static ValueType GetQcObject()
	{
		// Returns the GCHandle boxed in a ValueType, or null when no handle pointer has been
		// stored.
		if (HandlePointer != null)
		{
			IntPtr pointer = new IntPtr(HandlePointer);
			return GCHandle.FromIntPtr(pointer);
		}
		return null;
	}

	[DebuggerStepThrough]
	static bool HasQcObject()
	{
		return GetLockObject() != null;
	}

	[DebuggerStepThrough]
	static void EnsureQcObject()
	{
		// On first use the handle pointer is cleared, a fresh lock object goes to StoreLockObject and the count
		// restarts at 0. The increment below then makes the first holder count 1.
		if (!HasQcObject())
		{
			object lockObject = new object();
			HandlePointer = null;
			StoreLockObject(lockObject);
			ReferenceCount = 0;
		}
		ReferenceCount = ReferenceCount + 1;
	}

	[DebuggerStepThrough]
	static bool TryEnterQc()
	{
		// Callers should call TryExitQc only when this returned true, so Monitor.Exit is never
		// called without a matching enter.
		bool entered = false;
		if (HasQcObject())
		{
			Monitor.Enter(GetLockObject());
			entered = true;
		}
		return entered;
	}

	[DebuggerStepThrough]
	static bool TryExitQc()
	{
		bool exited = false;
		if (HasQcObject())
		{
			Monitor.Exit(GetLockObject());
			exited = true;
		}
		return exited;
	}

	[DebuggerStepThrough]
	static bool EnsureAndCheck()
	{
		EnsureQcObject();
		return HasQcObject();
	}

	[DebuggerStepThrough]
	static void DecrementReferenceCount()
	{
		ReferenceCount = ReferenceCount - 1;
		// FreeLockObject runs only when the last reference is released.
		if (ReferenceCount == 0)
		{
			FreeLockObject();
		}
	}

	[DebuggerStepThrough]
	static int InitPrimaryBuffer()
	{
		bool expected = true;
		int result = 0;
		if (EnsureAndCheck() == expected)
		{
			// 128 bytes hold 32 four-byte entries, which is the count stored in exitTableCapacity. Both pointers
			// start at the same address.
			IntPtr memory = Marshal.AllocHGlobal(128);
			exitTableFirst = (delegate*<void>*)EncodePointer(memory.ToPointer());
			exitTableEnd = exitTableFirst;
			exitTableCapacity = 32u;
			result = 1;
		}
		// Returns 1 only when the lock object exists. InitSecondaryBuffer always returns 1, even
		// when it allocated nothing.
		return result;
	}

	[DebuggerStepThrough]
	static int InitSecondaryBuffer()
	{
		bool expected = true;
		if (EnsureAndCheck() == expected)
		{
			IntPtr memory = Marshal.AllocHGlobal(128);
			ProcPointer = (delegate*<void>*)EncodePointer(memory.ToPointer());
			ProcPointerCopy = ProcPointer;
			BufferSize = 32u;
		}
		return 1;
	}

	[DebuggerStepThrough]
	static ModuleHandle GetOwnModuleHandle()
	{
		return typeof(ModuleTypeAnchor).Module.ModuleHandle;
	}

	[DebuggerStepThrough]
	static delegate*<void*> ResolveFunctionPointer(delegate*<void*> token)
	{
		// The pointer's value is used as a metadata token and resolved in the module that holds
		// type ModuleTypeAnchor, giving that method's native entry point.
		IntPtr pointer = GetOwnModuleHandle().ResolveMethodHandle((int)(void*)token).GetFunctionPointer();
		return (delegate*<void*>)pointer.ToPointer();
	}

	static void FreeAligned(void* memory)
	{
		if (memory != null)
		{
			// The byte just before an aligned block holds its distance from the start of the real
			// allocation. For example, a stored 8 steps back 8 bytes, and that base address is
			// what goes to Free. Null is ignored.
			Free((void*)((byte*)memory - *((byte*)memory - 1)));
		}
	}

	internal static EffectPluginFactory CreateEffectFactory(Assembly assembly, Type type)
	{
		// When the attributes are missing, priority stays 0 and category stays null.
		double priority = 0;
		EffectElementPriorityAttribute priorityAttribute = Attribute.GetCustomAttribute(type, typeof(EffectElementPriorityAttribute)) as EffectElementPriorityAttribute;
		if (priorityAttribute != null)
		{
			priority = priorityAttribute.Priority;
		}
		EffectElementCategory category = null;
		EffectElementCategoryAttribute categoryAttribute = Attribute.GetCustomAttribute(type, typeof(EffectElementCategoryAttribute)) as EffectElementCategoryAttribute;
		if (categoryAttribute != null)
		{
			category = categoryAttribute.Category;
		}
		return new EffectPluginFactory(assembly, type.FullName, priority, category);
	}

	internal static FileSourcePluginFactory CreateFileSourceFactory(Assembly assembly, Type type)
	{
		return new FileSourcePluginFactory(assembly, type.FullName);
	}

	internal static TextSourcePluginFactory CreateTextSourceFactory(Assembly assembly, Type type)
	{
		return new TextSourcePluginFactory(assembly, type.FullName);
	}

	internal static CaptorPluginFactory CreateCaptorFactory(Assembly assembly, Type type)
	{
		return new CaptorPluginFactory(assembly, type.FullName);
	}

	static void SwapInts(int* first, int* second)
	{
		if (first != second)
		{
			int temp = *first;
			*first = *second;
			*second = temp;
		}
	}

	/// <summary>
	/// Builds a length-prefixed copy: byte 0 holds the length and up to 255 characters follow, with
	/// no terminator. For "abc" the buffer is 4 bytes, holding 3 and then a, b, c.
	/// </summary>
	internal static byte* ToPascalString(sbyte* text)
	{
		sbyte* end = text;
		if (*text != 0)
		{
			do
			{
				end = end + 1;
			}
			while (*end != 0);
		}
		uint size;
		// The buffer size is strlen+1, but never more than 256. An empty string gets a 1-byte
		// buffer holding only a length of 0.
		if (!((ulong)(end - text + 1L) >= 256UL))
		{
			sbyte* secondEnd = text;
			if (*text != 0)
			{
				do
				{
					secondEnd = secondEnd + 1;
				}
				while (*secondEnd != 0);
			}
			size = (uint)(int)(secondEnd - text + 1L);
		} else {
			size = 256u;
		}
		byte* result = (byte*)Malloc(size);
		short length = 0;
		if (*text != 0)
		{
			while (length < 255)
			{
				*(result + length + 1) = (byte)*(text + length);
				length = (short)(length + 1);
				if (*(text + length) == 0)
				{
					break;
				}
			}
		}
		*(sbyte*)result = (sbyte)length;
		return result;
	}

	static long CheckNanoTimeout(long startTime, double progress)
	{
		long remaining = 0L;
		long elapsed = NanoClock.Now - startTime;
		if (progress != 0d)
		{
			double elapsedValue = elapsed;
			// Remaining time is elapsed divided by the fraction done, minus elapsed. For example,
			// 10 s elapsed at 0.5 done gives 20 s − 10 s = 10 s left. A progress of 0 leaves the
			// result at 0, so there is no division by zero.
			remaining = (long)(elapsedValue / progress - elapsedValue);
		}
		AudioPlayback.Debug.Assert(remaining >= 0L);
		return remaining;
	}

	static string FormatElapsed(long nanoseconds)
	{
		// Splits nanoseconds into hours, minutes and seconds. For example, 3,725 s gives hours 1,
		// minutes 62 % 60 = 2 and seconds 3725 % 60 = 5, printed as "01:02:05".
		return string.Format("{0:D2}:{1:D2}:{2:D2}", (object)(int)(nanoseconds / 3600000000000L), (object)((int)(nanoseconds / 60000000000L) % 60), (object)((int)(nanoseconds / 1000000000L) % 60));
	}

	internal static short OnConvertProgress(MovieHandle** movie, short message, short flags, int percent, int refCon)
	{
		int stage;
		short result = 0;
		// percent is scaled so that 65535 maps to 1.0. The value is clamped at 1 so the time
		// estimate never goes negative.
		QTEncoder.gConvertProgress = percent / 65535d;
		if (QTEncoder.gConvertProgress >= 1d)
		{
			QTEncoder.gConvertProgress = 1d;
		}
		stage = message;
		// Message 0 records the start time and message 1 reports the time left. A nonzero result
		// (-128) is returned only when the cancel flag is set.
		if (stage == 0)
		{
			QTEncoder.gConvertStartTimeRecord = NanoClock.Now;
		} else {
			if (stage == 1)
			{
				ReportTimeLeft(FormatElapsed(CheckNanoTimeout(QTEncoder.gConvertStartTimeRecord, QTEncoder.gConvertProgress)));
				if (QTEncoder.gUserCancelled)
				{
					result = -128;
				}
			}
		}
		return result;
	}

	internal static int OnIndexCallback(IndexHandle* index, IndexCallbackStatus status, int error, IndexCallbackState state, byte* data, void* context)
	{
		// The lock stored 8 bytes into the index is held while the two flag bytes are written, so
		// readers see both change together.
		IndexHandle* lockPointer = (IndexHandle*)((byte*)index + 8);
		EnterNativeLock((LockHandle*)lockPointer);
		if (status == 0 || status == (IndexCallbackStatus)13)
		{
			// Status 0 or 13 sets the flag at offset 4. The flag at offset 5 is set to 1 only for
			// status 13 with a non-negative error.
			if (error >= 0 && status != 0)
			{
				*((sbyte*)index + 5) = 1;
			} else {
				*((sbyte*)index + 5) = 0;
			}
			*((sbyte*)index + 4) = 1;
		}
		LeaveNativeLock((LockHandle*)lockPointer);
		return 0;
	}

	internal static uint IncrementIndexCounter(IndexHandle* index)
	{
		*(int*)((byte*)index + 32) = *(int*)((byte*)index + 32) + 1;
		return (uint)*(int*)((byte*)index + 32);
	}

	static int CompareBytes(SixteenByteBlock* first, SixteenByteBlock* second)
	{
		return CompareBytesCore(first, second);
	}

	static int CompareBytesCore(SixteenByteBlock* first, SixteenByteBlock* second)
	{
		byte* left = (byte*)first;
		byte* right = (byte*)second;
		// Returns 1 if all 16 bytes match and 0 otherwise; the result is an equality test, not an
		// ordering.
		for (int index = 0; index < 16; index++)
		{
			if (left[index] != right[index])
			{
				return 0;
			}
		}
		return 1;
	}

	static void NoOpCopy(void* source, void* destination)
	{
	}

	static void* NullCallback(ih* first, ii* second)
	{
		return null;
	}

	static void FreeHGlobalBuffer(HGlobalBufferHolder* buffer)
	{
		IntPtr pointer = new IntPtr(*(int*)buffer);
		Marshal.FreeHGlobal(pointer);
	}

	static void FreeHGlobalBlock(HGlobalBlockHolder* block)
	{
		IntPtr pointer = new IntPtr(*(int*)block);
		Marshal.FreeHGlobal(pointer);
	}

	static void FreeOwnedPointer(jd* owner)
	{
		Free((void*)*(int*)owner);
	}

	static void FreeOwnedPointer(jf* owner)
	{
		Free((void*)*(int*)owner);
	}

	static void FreeOwnedPointer(jh* owner)
	{
		Free((void*)*(int*)owner);
	}

	static void FreeOwnedPointer(jl* owner)
	{
		Free((void*)*(int*)owner);
	}

	static KeyString* GetKeyNodePayload(KeyTreeKind.KeyNode* node)
	{
		return (KeyString*)((byte*)node + 12);
	}

	static KeyTree.KeyHeader* CopyKeyTreeHeader(KeyTree* source, KeyTree.KeyHeader* destination)
	{
		*(int*)((byte*)destination + 4) = *(int*)((byte*)source + 24);
		*(int*)destination = *(int*)source;
		return destination;
	}

	static bool CompareKeyStringPair(KeyComparer* comparer, KeyString* first, KeyString* second)
	{
		return IsKeyLess(first, second);
	}

	static void ReleaseIz(iz* item)
	{
		DestroyItem((js*)item);
	}

	static KeyString* GetCompactKeyNodePayload(CompactKeyTreeKind.CompactKeyNode* node)
	{
		return (KeyString*)((byte*)node + 12);
	}

	static CompactKeyTree.CompactKeyHeader* CopyCompactKeyTreeHeader(CompactKeyTree* source, CompactKeyTree.CompactKeyHeader* destination)
	{
		*(int*)((byte*)destination + 4) = *(int*)((byte*)source + 24);
		*(int*)destination = *(int*)source;
		return destination;
	}

	static void FreeFloatBuffer(FloatBuffer* buffer)
	{
		// The buffer keeps three addresses, at offsets 12, 16 and 20. Only the one at 12 goes to
		// Free, and all three are zeroed afterwards so the buffer reads as empty.
		uint first = (uint)*(int*)((byte*)buffer + 12);
		if (first != 0u)
		{
			Free((void*)first);
		}
		*(int*)((byte*)buffer + 12) = 0;
		*(int*)((byte*)buffer + 16) = 0;
		*(int*)((byte*)buffer + 20) = 0;
	}

	static bool KeyIteratorEquals(KeyTree.KeyIterator* first, KeyTree.KeyIterator* second)
	{
		uint owner = (uint)*(int*)first;
		// Calls ThrowIteratorsIncompatible() when the first iterator has no owner or the two iterators have different
		// owners. Equality then depends only on the node pointer at offset 4.
		if (owner == 0u || (int)owner != *(int*)second)
		{
			ThrowIteratorsIncompatible();
		}
		return *(int*)((byte*)first + 4) == *(int*)((byte*)second + 4);
	}

	static KeyTreeKind.KeyNode* GetKeyIteratorNode(KeyTree.KeyIterator* iterator)
	{
		return (KeyTreeKind.KeyNode*)*(int*)((byte*)iterator + 4);
	}

	static bool CompactKeyIteratorEquals(CompactKeyTree.CompactKeyIterator* first, CompactKeyTree.CompactKeyIterator* second)
	{
		uint owner = (uint)*(int*)first;
		if (owner == 0u || (int)owner != *(int*)second)
		{
			ThrowIteratorsIncompatible();
		}
		return *(int*)((byte*)first + 4) == *(int*)((byte*)second + 4);
	}

	static CompactKeyTreeKind.CompactKeyNode* GetCompactKeyIteratorNode(CompactKeyTree.CompactKeyIterator* iterator)
	{
		return (CompactKeyTreeKind.CompactKeyNode*)*(int*)((byte*)iterator + 4);
	}

	/// <summary>
	/// Nodes of this kind keep left, parent and right links at offsets 0, 4 and 8, their payload at
	/// 12, a color byte at 48 and the nil flag at 49.
	/// </summary>
	static sbyte* EntryNodeIsNil(EntryTreeKind.EntryNode* node)
	{
		return (sbyte*)((byte*)node + 49);
	}

	static EntryTreeKind.EntryNode** EntryNodeLeft(EntryTreeKind.EntryNode* node)
	{
		return (EntryTreeKind.EntryNode**)node;
	}

	static EntryTreeKind.EntryNode** EntryNodeParent(EntryTreeKind.EntryNode* node)
	{
		return (EntryTreeKind.EntryNode**)((byte*)node + 4);
	}

	static EntryTreeKind.EntryNode** EntryNodeRight(EntryTreeKind.EntryNode* node)
	{
		return (EntryTreeKind.EntryNode**)((byte*)node + 8);
	}

	static void DeallocateEntryNode(EntryNodeAllocator* allocator, EntryTreeKind.EntryNode* node, uint count)
	{
		Free((void*)node);
	}

	static sbyte* KeyNodeIsNil(KeyTreeKind.KeyNode* node)
	{
		return (sbyte*)((byte*)node + 49);
	}

	static KeyTreeKind.KeyNode** KeyNodeLeft(KeyTreeKind.KeyNode* node)
	{
		return (KeyTreeKind.KeyNode**)node;
	}

	static KeyTreeKind.KeyNode** KeyNodeParent(KeyTreeKind.KeyNode* node)
	{
		return (KeyTreeKind.KeyNode**)((byte*)node + 4);
	}

	static KeyTreeKind.KeyNode** KeyNodeRight(KeyTreeKind.KeyNode* node)
	{
		return (KeyTreeKind.KeyNode**)((byte*)node + 8);
	}

	static KeyTreeKind.KeyNode** GetKeyTreeRightmost(KeyTree* tree)
	{
		// Offset 24 of the tree points to its head node, and this returns the address of that
		// node's link at offset 8.
		return (KeyTreeKind.KeyNode**)(*(int*)((byte*)tree + 24) + 8);
	}

	static KeyString* KeyTreeValueAsString(KeyTreeValue* value)
	{
		return (KeyString*)value;
	}

	static void DeallocateKeyNode(KeyNodeAllocator* allocator, KeyTreeKind.KeyNode* node, uint count)
	{
		Free((void*)node);
	}

	/// <summary>
	/// CompactKeyNode nodes use the same links, but their color and nil bytes sit at 44 and 45.
	/// </summary>
	static sbyte* CompactKeyNodeIsNil(CompactKeyTreeKind.CompactKeyNode* node)
	{
		return (sbyte*)((byte*)node + 45);
	}

	static CompactKeyTreeKind.CompactKeyNode** CompactKeyNodeLeft(CompactKeyTreeKind.CompactKeyNode* node)
	{
		return (CompactKeyTreeKind.CompactKeyNode**)node;
	}

	static CompactKeyTreeKind.CompactKeyNode** CompactKeyNodeParent(CompactKeyTreeKind.CompactKeyNode* node)
	{
		return (CompactKeyTreeKind.CompactKeyNode**)((byte*)node + 4);
	}

	static CompactKeyTreeKind.CompactKeyNode** CompactKeyNodeRight(CompactKeyTreeKind.CompactKeyNode* node)
	{
		return (CompactKeyTreeKind.CompactKeyNode**)((byte*)node + 8);
	}

	static CompactKeyTreeKind.CompactKeyNode** GetCompactKeyTreeRightmost(CompactKeyTree* tree)
	{
		return (CompactKeyTreeKind.CompactKeyNode**)(*(int*)((byte*)tree + 24) + 8);
	}

	static KeyString* CompactKeyTreeValueAsString(CompactKeyTreeValue* value)
	{
		return (KeyString*)value;
	}

	static void DeallocateCompactKeyNode(CompactKeyNodeAllocator* allocator, CompactKeyTreeKind.CompactKeyNode* node, uint count)
	{
		Free((void*)node);
	}

	static bool AllocateFloatBuffer(FloatBuffer* buffer, uint count)
	{
		*(int*)((byte*)buffer + 12) = 0;
		*(int*)((byte*)buffer + 16) = 0;
		*(int*)((byte*)buffer + 20) = 0;
		if (count == 0u)
		{
			return false;
		}
		// 1073741823 × 4 is the largest byte size that still fits in 32 bits, so larger counts
		// would overflow the end address computed below.
		if (count > 1073741823u)
		{
			ThrowVectorTooLong();
		}
		float* memory = AllocateFloats((NativeValue*)((byte*)buffer + 8), count);
		*(int*)((byte*)buffer + 12) = (int)memory;
		*(int*)((byte*)buffer + 16) = (int)memory;
		*(int*)((byte*)buffer + 20) = (int)((byte*)memory + (int)count * 4);
		return true;
	}

	static float* FillFloats(FloatBuffer* buffer, float* start, uint count, float* value)
	{
		float* current = start;
		for (uint remaining = count; remaining > 0u; remaining--)
		{
			*current = *value;
			current = current + 1;
		}
		// Returns the address just past the last float written.
		return (float*)((byte*)start + (int)(count * 4u));
	}

	static KeyTree.KeyIterator* InitKeyIterator(KeyTree.KeyIterator* iterator)
	{
		ClearKeyIterator(iterator);
		return iterator;
	}

	static KeyTree.KeyIterator* ReleaseKeyIterator(KeyTree.KeyIterator* iterator)
	{
		ReleaseTrackedIterator((void*)iterator);
		return iterator;
	}

	static CompactKeyTree.CompactKeyIterator* InitCompactKeyIterator(CompactKeyTree.CompactKeyIterator* iterator)
	{
		ClearCompactKeyIterator(iterator);
		return iterator;
	}

	static CompactKeyTree.CompactKeyIterator* ReleaseCompactKeyIterator(CompactKeyTree.CompactKeyIterator* iterator)
	{
		ReleaseTrackedIterator((void*)iterator);
		return iterator;
	}

	static sbyte* EntryNodeColor(EntryTreeKind.EntryNode* node)
	{
		return (sbyte*)((byte*)node + 48);
	}

	static EntryTreeKind.EntryNode** GetEntryTreeRoot(EntryTree* tree)
	{
		return (EntryTreeKind.EntryNode**)(*(int*)((byte*)tree + 24) + 4);
	}

	static sbyte* KeyNodeColor(KeyTreeKind.KeyNode* node)
	{
		return (sbyte*)((byte*)node + 48);
	}

	static KeyTreeKind.KeyNode** GetKeyTreeRoot(KeyTree* tree)
	{
		return (KeyTreeKind.KeyNode**)(*(int*)((byte*)tree + 24) + 4);
	}

	static sbyte* CompactKeyNodeColor(CompactKeyTreeKind.CompactKeyNode* node)
	{
		return (sbyte*)((byte*)node + 44);
	}

	static CompactKeyTreeKind.CompactKeyNode** GetCompactKeyTreeRoot(CompactKeyTree* tree)
	{
		return (CompactKeyTreeKind.CompactKeyNode**)(*(int*)((byte*)tree + 24) + 4);
	}

	static void EraseEntryNodeSubtree(EntryTree* tree, EntryTreeKind.EntryNode* node)
	{
		EntryTreeKind.EntryNode* next = node;
		// Recursion handles only the right subtree while the loop walks down left links, so the
		// stack grows only with right-branch depth. Each node's payload at offset 12 goes to DestroyEntryPayload
		// before the node goes to Free, and the walk stops at a node whose nil byte is set.
		if (*((sbyte*)node + 49) == 0)
		{
			do {
				EraseEntryNodeSubtree(tree, (EntryTreeKind.EntryNode*)*(int*)((byte*)next + 8));
				next = (EntryTreeKind.EntryNode*)*(int*)next;
				DestroyEntryPayload((EntryPayload*)((byte*)node + 12));
				Free((void*)node);
				node = next;
			}
			while (*((sbyte*)next + 49) == 0);
		}
	}

	static void DestroyEntryNodeValue(EntryNodeAllocator* allocator, EntryTreeKind.EntryNode* node)
	{
		DestroyEntryPayload((EntryPayload*)((byte*)node + 12));
	}

	static void SwapBytes(sbyte* first, sbyte* second)
	{
		if (first != second)
		{
			sbyte temp = *first;
			*first = *second;
			*second = temp;
		}
	}

	static void* DestroyIm(im* item, uint flags)
	{
		DestroyItem(item);
		// Bit 1 of flags decides whether the item also goes to Free after DestroyItem has run on it.
		if ((flags & 1u) != 0u)
		{
			Free((void*)item);
		}
		return (void*)item;
	}

	static void ReleaseJy(jy* owner)
	{
		// The owned item is at offset 4. A null item is skipped.
		im* item = (im*)*(int*)((byte*)owner + 4);
		if (item != null)
		{
			DestroyItem(item);
			Free((void*)item);
		}
	}

	static void ReleaseTrackedIteratorHolder(TrackedIteratorHolder* owner)
	{
		ReleaseTrackedIterator((void*)*(int*)owner);
	}

	static void XorDecodeBuffer(byte* source, byte* destination, int length)
	{
		if (length > 0)
		{
			// Each output byte is its source byte XORed with the previous source byte, starting
			// from the fixed seed 204. For example, source bytes 0x10, 0x30 give a second output
			// byte of 0x20. Because the chain reads source bytes after each write, destination
			// must not be the same buffer as source.
			byte previous = 204;
			byte* current = source;
			long offset = destination - source;
			int remaining = length;
			do
			{
				*(current + offset) = (byte)(*current ^ previous);
				previous = *current;
				current = current + 1;
				remaining = remaining - 1;
			}
			while ((uint)remaining > 0u);
		}
	}

	/// <summary>
	/// Each transition helper builds a provider from its arguments and returns that provider's
	/// factory delegate, so a new transition can be created on every call.
	/// </summary>
	internal static Func<ITransition> CreateOverlapTransition(int mode, float first, float second)
	{
		return new OverlapTransitionFactory(mode, first, second).CreateFactory();
	}

	internal static Func<ITransition> CreateWhiteTransition()
	{
		return new WhiteTransitionFactory().CreateFactory();
	}

	internal static Func<ITransition> CreateMoveTransition(MoveTransition.MoveDirection direction, bool flag)
	{
		return new MoveTransitionProvider(direction, flag).TransitionFactory();
	}

	internal static Func<ITransition> CreateWipeTransition(WipeTransition.WipeDirection direction)
	{
		return new WipeTransitionProvider(direction).TransitionFactory();
	}

	internal static Func<ITransition> CreateZoomTransition(float value)
	{
		return new ZoomTransitionProvider(value).TransitionFactory();
	}

	internal static Func<ITransition> CreateEmphasizeTransition()
	{
		return new EmphasizeTransitionProvider().TransitionFactory();
	}
}
