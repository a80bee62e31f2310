/*
 * Static helpers that link native DirectShow capture objects to managed code, reading and writing
 * native structs at fixed byte offsets. Module startup counts loaded domains and keeps a failure
 * message in a GC handle, so a load error names the stage that failed. Domain unload runs teardown
 * once and uninitializes the default domain when that count reaches zero. Audio passes through a
 * ring of 4-byte slots: the PushBack methods convert 8-, 16-, 24- or 32-bit input into it and
 * PopFrontCopy drains it, both splitting the copy where the ring wraps. Video format headers fill
 * a pipeline's frame size, stride, frame time and reduced aspect ratio, while TrySetSampleTime and
 * ReleaseSampleTime bracket each render with a mutex and an event.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

internal partial class Module1
{
	/// <summary>
	/// Returns true when primaryState is uint.MaxValue, or when both states are set. If only
	/// primaryState is set, the result is true unless primaryState is 0 or 1. Example: primary 1
	/// with secondary MaxValue gives false; primary 5 with secondary MaxValue gives true.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsHandleUnset()
	{
		int primarySet;
		if (primaryState == uint.MaxValue)
		{
			primarySet = 0;
		}
		else
		{
			primarySet = 1;
		}
		if ((byte)primarySet == 0)
		{
			return true;
		}
		int secondarySet;
		if (secondaryState == uint.MaxValue)
		{
			secondarySet = 0;
		}
		else
		{
			secondarySet = 1;
		}
		if ((byte)secondarySet != 0)
		{
			return true;
		}
		int result;
		if ((byte)((primaryState == 1u) ? 1 : 0) == 0 && (byte)((primaryState == 0u) ? 1 : 0) == 0)
		{
			result = 1;
		}
		else
		{
			result = 0;
		}
		return (byte)result != 0;
	}

	internal unsafe static int KeepAliveStub(void* context)
	{
		GC.KeepAlive(int.MaxValue);
		return 0;
	}

	/// <summary>
	/// True while a required native initialization has not finished. Also true while a required
	/// native termination has not run and the startup phase is still Uninitialized.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsCaptureBusy()
	{
		int result;
		if ((IsNativeInitRequired() && !nativeInitDone) || (IsNativeTermRequired() && !nativeTermDone && nativeStartupPhase == StartupPhase.Uninitialized))
		{
			result = 1;
		}
		else
		{
			result = 0;
		}
		return (byte)result != 0;
	}

	internal static void ResetWorkCounter()
	{
		retryCount = 0;
	}

	internal static void ResetEventCounter()
	{
		pendingCount = 0;
	}

	internal static void ClearPendingFlag()
	{
		isInitialized = false;
	}

	/// <summary>
	/// This method and the next three each zero one handle field and nothing else.
	/// </summary>
	internal static void ResetTimestampA()
	{
		tertiaryHandle = 0;
	}

	internal static void ResetTimestampB()
	{
		secondaryHandle = 0;
	}

	internal static void ResetTimestampC()
	{
		fallbackHandle = 0;
	}

	internal static void ResetTimestampD()
	{
		primaryHandle = 0;
	}

	/// <summary>
	/// The failure message is stored before the initializers run, so if they throw, SafeInitialize
	/// reports the error with this stage's text.
	/// </summary>
	internal unsafe static void InitializeAppDomainDefault(ModuleLoader* loader)
	{
		SetHandleTarget((StringRoot*)loader, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
		RunDefaultDomainInitializers();
	}

	/// <summary>
	/// The message is set before OnDomainUnload is subscribed, so a failure here is reported as an
	/// unload-registration failure.
	/// </summary>
	[System.Diagnostics.DebuggerStepThrough]
	internal unsafe static void RegisterUnloadEvents(ModuleLoader* loader)
	{
		SetHandleTarget((StringRoot*)loader, "The C++ module failed to load during registration for the unload events.\n");
		RegisterDomainUnload(new EventHandler(OnDomainUnload));
	}

	internal static void FlushPending()
	{
		RunUnloadHandlers();
	}

	/// <summary>
	/// Runs the native terminators and clears the init flag. Startup is reset and the phase
	/// returned to Uninitialized only if startup had begun, so IsCaptureBusy sees a fresh state
	/// afterwards. Always returns 0.
	/// </summary>
	internal unsafe static int ReleaseCaptureState(void* context)
	{
		RunNativeTerminators();
		nativeInitDone = false;
		if (nativeStarted)
		{
			ResetNativeStartup();
			nativeStartupPhase = StartupPhase.Uninitialized;
			nativeStarted = false;
		}
		nativeTermDone = false;
		return 0;
	}

	/// <summary>
	/// Does nothing while retryCount is 0. Interlocked.Exchange sets pendingCount to 1 and returns
	/// the old value, so the body runs at most once until ResetEventCounter clears it, even when
	/// unload events race.
	/// </summary>
	[System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
	[System.Runtime.ConstrainedExecution.PrePrepareMethod]
	internal static void OnDomainUnload(object sender, EventArgs e)
	{
		if (retryCount != 0 && 0 == Interlocked.Exchange(ref pendingCount, 1))
		{
			// The count is decremented before the handlers run, so only the domain that brings it
			// to zero uninitializes the default domain.
			bool isLastDomain = Interlocked.Decrement(ref activeDomainCount) == 0;
			RunUnloadHandlers();
			if (isLastDomain)
			{
				UninitializeDefaultDomain();
			}
		}
	}

	/// <summary>
	/// Undoes the domain count taken by SafeInitialize and runs the unload handlers. An exception
	/// thrown during this cleanup is wrapped together with the original ex, or null, so the first
	/// error is not lost.
	/// </summary>
	[System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
	[System.Diagnostics.DebuggerStepThrough]
	internal unsafe static void HandleUnloadFailure(ModuleLoader* loader, Exception ex)
	{
		try
		{
			bool isLastDomain = Interlocked.Decrement(ref activeDomainCount) == 0;
			FlushPending();
			if (isLastDomain)
			{
				UninitializeDefaultDomain();
			}
		}
		catch (Exception nested)
		{
			ThrowNestedModuleException(ex, nested);
		}
		catch
		{
			ThrowNestedModuleException(ex, null);
		}
	}

	[System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
	[System.Diagnostics.DebuggerStepThrough]
	internal unsafe static void SafeInitialize(ModuleLoader* loader)
	{
		bool counted = false;
		System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
		try
		{
			SetHandleTarget((StringRoot*)loader, "The C++ module failed to load.\n");
			// The increment sits in the finally of an empty try inside a constrained region, so a
			// thread abort cannot land between the increment and setting counted. The catch blocks
			// then use counted to decide whether the count must be undone.
			System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
			}
			finally
			{
				Interlocked.Increment(ref activeDomainCount);
				counted = true;
			}
			InitializeModule(loader);
		}
		catch (Exception ex)
		{
			if (counted)
			{
				HandleUnloadFailure(loader, ex);
			}
			// The load exception carries whatever message was last stored in the loader's handle.
			ThrowModuleLoadException(GetHandleTarget((StringRoot*)loader), ex);
		}
		catch
		{
			if (counted)
			{
				HandleUnloadFailure(loader, null);
			}
			ThrowModuleLoadException(GetHandleTarget((StringRoot*)loader), null);
		}
	}

	internal unsafe static ModuleLoader* AllocateHandle(ModuleLoader* loader)
	{
		AllocateGcHandle((StringRoot*)loader);
		return loader;
	}

	internal unsafe static void FreeHandle(ModuleLoader* loader)
	{
		FreeGcHandle((StringRoot*)loader);
	}

	/// <summary>
	/// Allocates a GC handle with no target and writes its value into the first 4 bytes of root.
	/// SetHandleTarget and GetHandleTarget read that slot later, and FreeGcHandle frees it and
	/// zeroes it, so calls must go allocate, use, free.
	/// </summary>
	[System.Diagnostics.DebuggerStepThrough]
	internal unsafe static StringRoot* AllocateGcHandle(StringRoot* root)
	{
		System.IntPtr handle = (System.IntPtr)System.Runtime.InteropServices.GCHandle.Alloc(null);
		*(int*)root = (int)handle.ToPointer();
		return root;
	}

	[System.Diagnostics.DebuggerStepThrough]
	internal unsafe static void FreeGcHandle(StringRoot* root)
	{
		System.IntPtr value = new System.IntPtr(*(int*)root);
		System.Runtime.InteropServices.GCHandle gcHandle = (System.Runtime.InteropServices.GCHandle)value;
		gcHandle.Free();
		*(int*)root = 0;
	}

	[System.Diagnostics.DebuggerStepThrough]
	internal unsafe static StringRoot* SetHandleTarget(StringRoot* root, string value)
	{
		System.IntPtr handle = new System.IntPtr(*(int*)root);
		System.Runtime.InteropServices.GCHandle gcHandle = (System.Runtime.InteropServices.GCHandle)handle;
		gcHandle.Target = value;
		return root;
	}

	internal unsafe static string GetHandleTarget(StringRoot* root)
	{
		System.IntPtr value = new System.IntPtr(*(int*)root);
		System.Runtime.InteropServices.GCHandle gcHandle = (System.Runtime.InteropServices.GCHandle)value;
		return (string)gcHandle.Target;
	}

	/// <summary>
	/// The ANSI string starts 12 bytes into the holder.
	/// </summary>
	internal unsafe static sbyte* GetInnerBuffer(AnsiStringHolder* holder)
	{
		return GetStringBuffer((AnsiString*)((nint)holder + 12));
	}

	/// <summary>
	/// Returns the GC handle held in contextPointer, boxed, or null when the pointer is null. The
	/// handle's target is not read.
	/// </summary>
	[System.Diagnostics.DebuggerStepThrough]
	internal unsafe static System.ValueType GetTargetObject()
	{
		System.ValueType result;
		if (contextPointer != null)
		{
			System.IntPtr intPtr = new System.IntPtr(contextPointer);
			result = System.Runtime.InteropServices.GCHandle.FromIntPtr(intPtr);
		}
		else
		{
			result = null;
		}
		return result;
	}

	[System.Diagnostics.DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsHandleAllocated()
	{
		int result;
		if (GetLockObject() == null)
		{
			result = 0;
		}
		else
		{
			result = 1;
		}
		return (byte)result != 0;
	}

	/// <summary>
	/// Works as a reference count. The first call creates the lock object and restarts statusCode
	/// at 0, and every call adds one, so the first call leaves it at 1. DecrementRefCount releases
	/// the lock object when the count returns to zero, so the two must be paired.
	/// </summary>
	[System.Diagnostics.DebuggerStepThrough]
	internal unsafe static void EnsureHandleAllocated()
	{
		if (!IsHandleAllocated())
		{
			object lockObject = new object();
			contextPointer = null;
			SetLockObject(lockObject);
			statusCode = 0;
		}
		statusCode++;
	}

	/// <summary>
	/// Returns false without locking when no lock object exists. A true result means the monitor is
	/// held and needs a matching TryExitLock.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	[System.Diagnostics.DebuggerStepThrough]
	internal static bool TryEnterLock()
	{
		bool result = false;
		if (IsHandleAllocated())
		{
			Monitor.Enter(GetLockObject());
			result = true;
		}
		return result;
	}

	[System.Diagnostics.DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool TryExitLock()
	{
		bool result = false;
		if (IsHandleAllocated())
		{
			Monitor.Exit(GetLockObject());
			result = true;
		}
		return result;
	}

	[System.Diagnostics.DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool EnsureAndCheckHandle()
	{
		EnsureHandleAllocated();
		return IsHandleAllocated();
	}

	[System.Diagnostics.DebuggerStepThrough]
	internal static void DecrementRefCount()
	{
		statusCode--;
		if (statusCode == 0)
		{
			ReleaseLockObject();
		}
	}

	/// <summary>
	/// Builds the exit-callback table: 128 bytes, room for 32 four-byte entries, stored through
	/// EncodePointer. Start and end begin equal, so the table starts empty. Returns 1 on success, 0
	/// when the lock object is absent.
	/// </summary>
	[System.Diagnostics.DebuggerStepThrough]
	internal unsafe static int InitializeFirstBuffer()
	{
		bool expected = true;
		int result = 0;
		if (EnsureAndCheckHandle() == expected)
		{
			IntPtr memory = Marshal.AllocHGlobal(128);
			exitCallbackPointer = (delegate*<void>*)EncodePointer(memory.ToPointer());
			exitCallbackEnd = exitCallbackPointer;
			exitCallbackCapacity = 32;
			result = 1;
		}
		return result;
	}

	/// <summary>
	/// Same table layout for the shutdown callbacks, except that 1 is returned even when the
	/// allocation branch is skipped.
	/// </summary>
	[System.Diagnostics.DebuggerStepThrough]
	internal unsafe static int InitializeSecondBuffer()
	{
		bool expected = true;
		if (EnsureAndCheckHandle() == expected)
		{
			IntPtr memory = Marshal.AllocHGlobal(128);
			callbackPointer = (delegate*<void>*)EncodePointer(memory.ToPointer());
			shutdownCallbackPointer = callbackPointer;
			flags = 32;
		}
		return 1;
	}

	[System.Diagnostics.DebuggerStepThrough]
	internal static ModuleHandle GetModuleHandle()
	{
		return typeof(ModuleAnchor).Module.ModuleHandle;
	}

	/// <summary>
	/// Treats the incoming pointer value as a metadata method token in this module, resolves it to
	/// a method handle and returns that method's native entry address.
	/// </summary>
	[System.Diagnostics.DebuggerStepThrough]
	internal unsafe static delegate*<void*> ResolveFunctionPointer(delegate*<void*> function)
	{
		System.IntPtr functionPointer;
		System.RuntimeMethodHandle handle;
		System.ModuleHandle moduleHandle = GetModuleHandle();
		handle = moduleHandle.ResolveMethodHandle((int)function);
		functionPointer = handle.GetFunctionPointer();
		return (delegate*<void*>)functionPointer.ToPointer();
	}

	/// <summary>
	/// Deque layout used by every ring method below: base pointer at offset 0 (pointer-sized),
	/// capacity in 4-byte slots at 8, read index at 12, write index at 16, stored count at 20,
	/// running total pushed at 24, and a flag byte at 28 passed to the converters. Zeroing the four
	/// counters empties the ring without touching its storage.
	/// </summary>
	internal unsafe static void ResetDequeIndices(DequeNative* deque)
	{
		*(int*)((nint)deque + 12) = 0;
		*(int*)((nint)deque + 16) = 0;
		*(int*)((nint)deque + 20) = 0;
		*(int*)((nint)deque + 24) = 0;
	}

	/// <summary>
	/// Copies fillCount slots into data, then moves the read index forward modulo capacity and
	/// lowers the stored count. Example: capacity 1024, head 1000 and fillCount 50 leave head at
	/// 26.
	/// </summary>
	internal unsafe static void PopFrontCopy(DequeNative* deque, int* data, int fillCount)
	{
		CopyFrontData(deque, data, fillCount);
		if (fillCount > *(int*)((nint)deque + 20))
		{
			return;
		}
		*(int*)((nint)deque + 12) = (*(int*)((nint)deque + 12) + fillCount) % *(int*)((nint)deque + 8);
		*(int*)((nint)deque + 20) = *(int*)((nint)deque + 20) - fillCount;
	}

	internal unsafe static void CopyFrontData(DequeNative* deque, int* data, int readCount)
	{
		// A request larger than the stored count prints, asserts and copies nothing.
		if (readCount > *(int*)((nint)deque + 20))
		{
			AudioPlayback.Debug.Print("couldnot pop front data.");
			AudioPlayback.Debug.Assert(false);
			return;
		}
		int head = *(int*)((nint)deque + 12);
		int untilEnd = *(int*)((nint)deque + 8) - head;
		int firstCount;
		int secondCount;
		// The read is split where the ring ends. Example: capacity 1024, head 1000, readCount 50
		// give untilEnd 24. So 24 slots come from base plus 4000 bytes, and the other 26 come from
		// the base and land at data plus 96 bytes.
		if (untilEnd >= readCount)
		{
			firstCount = readCount;
			secondCount = 0;
		}
		else
		{
			firstCount = untilEnd;
			secondCount = readCount - untilEnd;
		}
		if (firstCount > 0)
		{
			uint firstBytes = (uint)(firstCount * 4);
			MemoryCopy((void*)data, firstBytes, (void*)(head * 4 + *(nint*)deque), firstBytes);
		}
		if (secondCount > 0)
		{
			uint secondBytes = (uint)(secondCount * 4);
			MemoryCopy((void*)(firstCount * 4 + (nint)data), secondBytes, (void*)(*(nint*)deque), secondBytes);
		}
	}

	/// <summary>
	/// Converts count 16-bit input samples into 4-byte ring slots, or 24-bit samples when format is
	/// 3, and writes them at the write index.
	/// </summary>
	internal unsafe static void PushBackShorts(DequeNative* deque, short* data, int count, int format)
	{
		AudioPlayback.Debug.Assert(true);
		int freeCount = *(int*)((nint)deque + 8) - *(int*)((nint)deque + 20);
		int pushCount = count;
		// Input beyond the free space is dropped, not queued. Example: capacity 1024 holding 1000
		// leaves 24 free, so a push of 50 stores 24.
		if (count > freeCount)
		{
			AudioPlayback.Debug.Print("couldnot push back data. AudioDeque overflow!");
			pushCount = freeCount;
		}
		int tail = *(int*)((nint)deque + 16);
		int untilEnd = *(int*)((nint)deque + 8) - tail;
		int firstCount;
		int secondCount;
		if (untilEnd >= pushCount)
		{
			firstCount = pushCount;
			secondCount = 0;
		}
		else
		{
			firstCount = untilEnd;
			secondCount = pushCount - untilEnd;
		}
		if (firstCount > 0)
		{
			if (format == 3)
			{
				Convert24BitSamples(tail * 4 + *(nint*)deque, (byte*)data, firstCount);
			}
			else
			{
				Convert16BitSamples(tail * 4 + *(nint*)deque, (void*)data, firstCount, *(byte*)((nint)deque + 28) != 0);
			}
		}
		// After both chunks, the write index advances modulo capacity. The stored count and the
		// running total both grow by the clamped count, not the requested one.
		if (secondCount > 0)
		{
			if (format == 3)
			{
				// The second chunk's source offset follows the input width, 3 bytes per sample for
				// format 3 and 2 bytes otherwise. The destination always restarts at the ring
				// base.
				Convert24BitSamples(*(nint*)deque, (byte*)(firstCount * 3 + (nint)data), secondCount);
			}
			else
			{
				Convert16BitSamples(*(nint*)deque, (void*)(firstCount * 2 + (nint)data), secondCount, *(byte*)((nint)deque + 28) != 0);
			}
		}
		*(int*)((nint)deque + 16) = (*(int*)((nint)deque + 16) + pushCount) % *(int*)((nint)deque + 8);
		*(int*)((nint)deque + 20) = *(int*)((nint)deque + 20) + pushCount;
		*(int*)((nint)deque + 24) = *(int*)((nint)deque + 24) + pushCount;
	}

	/// <summary>
	/// Same clamped, wrapped ring write as PushBackShorts, for 8-bit input; outside format 3 the
	/// source steps one byte per sample.
	/// </summary>
	internal unsafe static void PushBackBytes(DequeNative* deque, byte* data, int count, int format)
	{
		AudioPlayback.Debug.Assert(true);
		int freeCount = *(int*)((nint)deque + 8) - *(int*)((nint)deque + 20);
		int pushCount = count;
		if (count > freeCount)
		{
			AudioPlayback.Debug.Print("couldnot push back data. AudioDeque overflow!");
			pushCount = freeCount;
		}
		int tail = *(int*)((nint)deque + 16);
		int untilEnd = *(int*)((nint)deque + 8) - tail;
		int firstCount;
		int secondCount;
		if (untilEnd >= pushCount)
		{
			firstCount = pushCount;
			secondCount = 0;
		}
		else
		{
			firstCount = untilEnd;
			secondCount = pushCount - untilEnd;
		}
		if (firstCount > 0)
		{
			if (format == 3)
			{
				Convert24BitSamples(tail * 4 + *(nint*)deque, data, firstCount);
			}
			else
			{
				Convert8BitSamples(tail * 4 + *(nint*)deque, (void*)data, firstCount, *(byte*)((nint)deque + 28) != 0);
			}
		}
		if (secondCount > 0)
		{
			if (format == 3)
			{
				// Format 3 always steps the source 3 bytes per sample, whatever pointer type was
				// passed in.
				Convert24BitSamples(*(nint*)deque, (byte*)(firstCount * 3 + (nint)data), secondCount);
			}
			else
			{
				Convert8BitSamples(*(nint*)deque, (void*)(firstCount + (nint)data), secondCount, *(byte*)((nint)deque + 28) != 0);
			}
		}
		*(int*)((nint)deque + 16) = (*(int*)((nint)deque + 16) + pushCount) % *(int*)((nint)deque + 8);
		*(int*)((nint)deque + 20) = *(int*)((nint)deque + 20) + pushCount;
		*(int*)((nint)deque + 24) = *(int*)((nint)deque + 24) + pushCount;
	}

	/// <summary>
	/// Same ring write for 32-bit input; outside format 3 the source steps 4 bytes per sample.
	/// </summary>
	internal unsafe static void PushBackInts(DequeNative* deque, int* data, int count, int format)
	{
		AudioPlayback.Debug.Assert(true);
		int freeCount = *(int*)((nint)deque + 8) - *(int*)((nint)deque + 20);
		int pushCount = count;
		if (count > freeCount)
		{
			AudioPlayback.Debug.Print("couldnot push back data. AudioDeque overflow!");
			pushCount = freeCount;
		}
		int tail = *(int*)((nint)deque + 16);
		int untilEnd = *(int*)((nint)deque + 8) - tail;
		int firstCount;
		int secondCount;
		if (untilEnd >= pushCount)
		{
			firstCount = pushCount;
			secondCount = 0;
		}
		else
		{
			firstCount = untilEnd;
			secondCount = pushCount - untilEnd;
		}
		if (firstCount > 0)
		{
			if (format == 3)
			{
				Convert24BitSamples(tail * 4 + *(nint*)deque, (byte*)data, firstCount);
			}
			else
			{
				Convert32BitSamples(tail * 4 + *(nint*)deque, (void*)data, firstCount, *(byte*)((nint)deque + 28) != 0);
			}
		}
		if (secondCount > 0)
		{
			if (format == 3)
			{
				Convert24BitSamples(*(nint*)deque, (byte*)(firstCount * 3 + (nint)data), secondCount);
			}
			else
			{
				Convert32BitSamples(*(nint*)deque, (void*)(firstCount * 4 + (nint)data), secondCount, *(byte*)((nint)deque + 28) != 0);
			}
		}
		*(int*)((nint)deque + 16) = (*(int*)((nint)deque + 16) + pushCount) % *(int*)((nint)deque + 8);
		*(int*)((nint)deque + 20) = *(int*)((nint)deque + 20) + pushCount;
		*(int*)((nint)deque + 24) = *(int*)((nint)deque + 24) + pushCount;
	}

	/// <summary>
	/// Compares exactly 16 bytes. Returns 1 when all of them match and 0 at the first difference.
	/// remaining reaches 1 on the last byte, so the loop never reads past 16.
	/// </summary>
	internal unsafe static int CompareSequences2(NativeFlag* self, NativeFlag* other)
	{
		uint remaining = 16u;
		byte* left = (byte*)self;
		byte* right = (byte*)other;
		while (*left == *right)
		{
			if (remaining == 1u)
			{
				return 1;
			}
			remaining--;
			left++;
			right++;
		}
		return 0;
	}

	internal unsafe static int CompareSequences(NativeFlag* self, NativeFlag* other)
	{
		return CompareSequences2(self, other);
	}

	/// <summary>
	/// Reads the pointer stored at session offset 68.
	/// </summary>
	internal unsafe static byte* GetBufferData(NativeSession* session)
	{
		return (byte*)(*(int*)((nint)session + 68));
	}

	/// <summary>
	/// Returns the address of the 16-byte block at offset 44, in the form CompareSequences takes.
	/// </summary>
	internal unsafe static NativeFlag* GetBufferStart(NativeSession* session)
	{
		return (NativeFlag*)((nint)session + 44);
	}

	/// <summary>
	/// Device offset 96 holds a GC handle to the owning DShowCapture. This method and the other
	/// Notify methods resolve it and forward the event on the calling thread, so the handle must
	/// still be allocated when they run.
	/// </summary>
	internal unsafe static void NotifyRenderedVideoSample(NativeCaptureDevice* device)
	{
		System.IntPtr value = *(System.IntPtr*)((nint)device + 96);
		System.Runtime.InteropServices.GCHandle gcHandle = (System.Runtime.InteropServices.GCHandle)value;
		((MediaEncoders.DShowCapture)gcHandle.Target).OnRenderedSampleVideoData();
	}

	internal unsafe static void NotifyResolutionChanged(NativeCaptureDevice* device, int renderWidth, int renderHeight)
	{
		System.IntPtr value = *(System.IntPtr*)((nint)device + 96);
		System.Runtime.InteropServices.GCHandle gcHandle = (System.Runtime.InteropServices.GCHandle)value;
		((MediaEncoders.DShowCapture)gcHandle.Target).OnResolutionChanged(renderWidth, renderHeight);
	}

	internal unsafe static void NotifyRenderingError(NativeCaptureDevice* device, Exception ex)
	{
		System.IntPtr value = *(System.IntPtr*)((nint)device + 96);
		System.Runtime.InteropServices.GCHandle gcHandle = (System.Runtime.InteropServices.GCHandle)value;
		((MediaEncoders.DShowCapture)gcHandle.Target).OnRenderingError(ex);
	}

	/// <summary>
	/// Reduces width and height by their GCD; a zero divisor leaves them unreduced. If they already
	/// match the requested ratio it returns false and changes nothing. Otherwise it recomputes
	/// width from height, or height from width, and returns true. Example: 1440x1080 with 16:9 and
	/// adjustWidth reduces to 4:3, so width becomes 16/9*1080 = 1920.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool TryFitAspectRatio(int aspectWidth, int aspectHeight, int* width, int* height, [MarshalAs(UnmanagedType.U1)] bool adjustWidth)
	{
		int currentWidth;
		int currentHeight;
		int reducedHeight;
		int reducedWidth;
		int divisor = AudioPlayback.MediaInfo.GetGCD(*width, *height);
		if (divisor == 0)
		{
			currentWidth = *width;
			reducedWidth = currentWidth;
			currentHeight = *height;
			reducedHeight = currentHeight;
		}
		else
		{
			currentWidth = *width;
			reducedWidth = currentWidth / divisor;
			currentHeight = *height;
			reducedHeight = currentHeight / divisor;
		}
		bool result;
		if (reducedWidth == aspectWidth && reducedHeight == aspectHeight)
		{
			result = false;
		}
		else
		{
			if (adjustWidth)
			{
				*width = (int)((double)aspectWidth / (double)aspectHeight * (double)currentHeight);
			}
			else
			{
				*height = (int)((double)aspectHeight / (double)aspectWidth * (double)currentWidth);
			}
			result = true;
		}
		return result;
	}

	/// <summary>
	/// Destroys the device and also frees its memory when bit 0 of options is set. The pointer is
	/// returned either way, so after a freeing call it must not be used.
	/// </summary>
	internal unsafe static void* InitializeWithFlags(NativeCaptureDevice* device, uint options)
	{
		DestroyCaptureDevice(device);
		if ((options & 1u) != 0)
		{
			FreeNativeMemory((void*)device);
		}
		return (void*)device;
	}

	/// <summary>
	/// The stream is embedded 8 bytes into the owner.
	/// </summary>
	internal unsafe static void ReleaseSubobject(StreamOwner* owner)
	{
		ReleaseStream((NativeStream*)((nint)owner + 8));
	}

	internal unsafe static void NotifyAnalyzedGrabInfo(NativeCaptureDevice* device, [MarshalAs(UnmanagedType.U1)] bool shouldReconnect, [MarshalAs(UnmanagedType.U1)] bool shouldRendering)
	{
		System.IntPtr value = *(System.IntPtr*)((nint)device + 96);
		System.Runtime.InteropServices.GCHandle gcHandle = (System.Runtime.InteropServices.GCHandle)value;
		((MediaEncoders.DShowCapture)gcHandle.Target).OnAnalyzedGrabInfo(shouldReconnect, shouldRendering);
	}

	internal unsafe static void DisposeCore(ContextOwner* owner)
	{
		DisposeContext((NativeContext*)owner);
	}

	internal unsafe static int ReturnZeroStub(TextureSink* sink, NativeSession* texInfo)
	{
		return 0;
	}

	[System.Diagnostics.DebuggerStepThrough]
	internal unsafe static void FreeHandleAtEy(ObjectRoot* root)
	{
		System.IntPtr value = new System.IntPtr(*(int*)root);
		System.Runtime.InteropServices.GCHandle gcHandle = (System.Runtime.InteropServices.GCHandle)value;
		gcHandle.Free();
		*(int*)root = 0;
	}

	[System.Diagnostics.DebuggerStepThrough]
	internal unsafe static void FreeAudioPacketHandle(AudioPacketRoot* root)
	{
		System.IntPtr value = new System.IntPtr(*(int*)root);
		System.Runtime.InteropServices.GCHandle gcHandle = (System.Runtime.InteropServices.GCHandle)value;
		gcHandle.Free();
		*(int*)root = 0;
	}

	internal unsafe static AudioPlayback.AudioPacket GetAudioPacket(AudioPacketRoot* root)
	{
		System.IntPtr value = new System.IntPtr(*(int*)root);
		System.Runtime.InteropServices.GCHandle gcHandle = (System.Runtime.InteropServices.GCHandle)value;
		return (AudioPlayback.AudioPacket)gcHandle.Target;
	}

	[System.Diagnostics.DebuggerStepThrough]
	internal unsafe static void FreeTextureHandle(DynamicTextureRoot* root)
	{
		System.IntPtr value = new System.IntPtr(*(int*)root);
		System.Runtime.InteropServices.GCHandle gcHandle = (System.Runtime.InteropServices.GCHandle)value;
		gcHandle.Free();
		*(int*)root = 0;
	}

	internal unsafe static AudioPlayback.DynamicTexture GetDynamicTexture(DynamicTextureRoot* root)
	{
		System.IntPtr value = new System.IntPtr(*(int*)root);
		System.Runtime.InteropServices.GCHandle gcHandle = (System.Runtime.InteropServices.GCHandle)value;
		return (AudioPlayback.DynamicTexture)gcHandle.Target;
	}

	internal unsafe static NativeHolderA* ClearFirstField(NativeHolderA* holder)
	{
		*(int*)holder = 0;
		return holder;
	}

	internal unsafe static NativeHolderB* ClearFirstField(NativeHolderB* holder)
	{
		*(int*)holder = 0;
		return holder;
	}

	internal unsafe static NativeHolderC* ClearFirstField(NativeHolderC* holder)
	{
		*(int*)holder = 0;
		return holder;
	}

	internal unsafe static NativeHolderD* ClearFirstField(NativeHolderD* holder)
	{
		*(int*)holder = 0;
		return holder;
	}

	internal unsafe static NativeHolderE* ClearFirstField(NativeHolderE* holder)
	{
		*(int*)holder = 0;
		return holder;
	}

	internal unsafe static NativeHolderF* ClearFirstField(NativeHolderF* holder)
	{
		*(int*)holder = 0;
		return holder;
	}

	internal unsafe static NativeHolderG* ClearFirstField(NativeHolderG* holder)
	{
		*(int*)holder = 0;
		return holder;
	}

	internal unsafe static NativeHolderH* ClearFirstField(NativeHolderH* holder)
	{
		*(int*)holder = 0;
		return holder;
	}

	internal unsafe static NativeHolderI* ClearFirstField(NativeHolderI* holder)
	{
		*(int*)holder = 0;
		return holder;
	}

	/// <summary>
	/// Enters the lock at stream offset 224 and returns while still holding it.
	/// </summary>
	internal unsafe static void ReleaseCaptureSubsystem(NativeAudioStream* stream)
	{
		EnterLock((LockGuard*)((nint)stream + 224));
	}

	internal unsafe static void OnSinkAttached(NativeAudioStream* stream, NativeResponse* videoInfo)
	{
	}

	/// <summary>
	/// Under the lock at offset 224, clears two flag bytes and empties the audio ring pointed to at
	/// offset 404, if there is one, the same way ResetDequeIndices does. Returns 0.
	/// </summary>
	internal unsafe static int ResetCaptureSubsystem(NativeAudioStream* stream)
	{
		LockGuard* guard = (LockGuard*)((nint)stream + 224);
		EnterLock(guard);
		*(sbyte*)((nint)stream + 343) = 0;
		*(sbyte*)((nint)stream + 344) = 0;
		uint dequeAddress = (uint)(*(int*)((nint)stream + 404));
		if (dequeAddress != 0)
		{
			DequeNative* deque = (DequeNative*)dequeAddress;
			*(int*)((nint)deque + 12) = 0;
			*(int*)((nint)deque + 16) = 0;
			*(int*)((nint)deque + 20) = 0;
			*(int*)((nint)deque + 24) = 0;
		}
		LeaveLock(guard);
		return 0;
	}

	/// <summary>
	/// A null sample returns 0. Otherwise the event handle at offset 84 is signalled and 1 is
	/// returned.
	/// </summary>
	internal unsafe static int TryDeliverSample(NativeAudioStream* stream, NativeResponse* videoInfo)
	{
		if (videoInfo == null)
		{
			return 0;
		}
		SignalEvent(*(int*)((nint)stream + 84));
		return 1;
	}

	/// <summary>
	/// The flag byte at offset 408 is cleared before the context stops, so it reads 0 even if
	/// stopping fails.
	/// </summary>
	internal unsafe static int ShutdownCapture(NativeAudioStream* stream)
	{
		*(sbyte*)((nint)stream + 408) = 0;
		return StopContext((NativeContext*)stream);
	}

	/// <summary>
	/// Stores the lock in the scope's first field and enters it. ReleaseAssigned leaves whatever
	/// lock is recorded there, so each scope must be released exactly once.
	/// </summary>
	internal unsafe static ScopedLock* AssignSubobject(ScopedLock* scope, LockTarget* target)
	{
		*(int*)scope = (int)target;
		EnterLock((LockGuard*)target);
		return scope;
	}

	internal unsafe static void ReleaseAssigned(ScopedLock* scope)
	{
		LeaveLock((LockGuard*)(*(int*)scope));
	}

	internal unsafe static void ConfigureFromInfoV1(NativeVideoPipeline* pipeline, VideoInfoHeader* header)
	{
		int* width;
		int* height;
		int targetLeft = *(int*)((nint)header + 16);
		// Frame size comes from the target rectangle when it is non-empty, then from the source
		// rectangle, then from the bitmap header width and height. Heights go through Math.Abs
		// because a negative bitmap height marks a top-down image.
		if (targetLeft == 0 && *(int*)((nint)header + 20) == 0 && *(int*)((nint)header + 24) == 0 && *(int*)((nint)header + 28) == 0)
		{
			int sourceLeft = *(int*)header;
			if (sourceLeft == 0 && *(int*)((nint)header + 4) == 0 && *(int*)((nint)header + 8) == 0 && *(int*)((nint)header + 12) == 0)
			{
				width = (int*)((nint)pipeline + 356);
				*width = *(int*)((nint)header + 52);
				height = (int*)((nint)pipeline + 360);
				*height = Math.Abs(*(int*)((nint)header + 56));
			}
			else
			{
				width = (int*)((nint)pipeline + 356);
				*width = *(int*)((nint)header + 8) - sourceLeft;
				height = (int*)((nint)pipeline + 360);
				*height = Math.Abs(*(int*)((nint)header + 12) - *(int*)((nint)header + 4));
			}
		}
		else
		{
			width = (int*)((nint)pipeline + 356);
			*width = *(int*)((nint)header + 24) - targetLeft;
			height = (int*)((nint)pipeline + 360);
			*height = Math.Abs(*(int*)((nint)header + 28) - *(int*)((nint)header + 20));
		}
		// A height of 1088 is stored as 1080. The raw header width and height are still kept at
		// offsets 372 and 376.
		if (*height == 1088)
		{
			*height = 1080;
		}
		*(int*)((nint)pipeline + 372) = *(int*)((nint)header + 52);
		*(int*)((nint)pipeline + 376) = *(int*)((nint)header + 56);
		// Bytes per pixel is the bit depth shifted right by 3, and row bytes is the raw width
		// times that. Example: 24 bits gives 3, so width 1920 gives 5760. 12 bits gives 1.
		uint bytesPerPixel = (uint)(*(ushort*)((nint)header + 62)) >> 3;
		*(int*)((nint)pipeline + 368) = (int)bytesPerPixel;
		*(int*)((nint)pipeline + 364) = *(int*)((nint)pipeline + 372) * (int)bytesPerPixel;
		*(long*)((nint)pipeline + 488) = *(long*)((nint)header + 40);
		*(sbyte*)((nint)pipeline + 545) = 0;
		int frameHeight = *height;
		int frameWidth = *width;
		*(int*)((nint)pipeline + 552) = frameWidth;
		*(int*)((nint)pipeline + 556) = frameHeight;
		// The aspect ratio starts as the frame size, except that 1440x1080 is forced to 16:9, and
		// is then reduced by its GCD. Example: 1920x1088 becomes 1920x1080, GCD 120, giving 16:9;
		// 720x480 has GCD 240, giving 3:2.
		if (frameWidth == 1440 && frameHeight == 1080)
		{
			*(int*)((nint)pipeline + 552) = 16;
			*(int*)((nint)pipeline + 556) = 9;
		}
		int divisor = AudioPlayback.MediaInfo.GetGCD(*(int*)((nint)pipeline + 552), *(int*)((nint)pipeline + 556));
		if (divisor != 0)
		{
			*(int*)((nint)pipeline + 552) = *(int*)((nint)pipeline + 552) / divisor;
			*(int*)((nint)pipeline + 556) = *(int*)((nint)pipeline + 556) / divisor;
		}
	}

	/// <summary>
	/// Fills the same pipeline fields as ConfigureFromInfoV1 from the larger header, whose bitmap
	/// header starts 24 bytes later. The aspect ratio is taken from the header's picture aspect
	/// fields when they are valid.
	/// </summary>
	internal unsafe static void ConfigureFromInfoV2(NativeVideoPipeline* pipeline, VideoInfoHeader2* header)
	{
		int* width;
		int* height;
		int targetLeft = *(int*)((nint)header + 16);
		if (targetLeft == 0 && *(int*)((nint)header + 20) == 0 && *(int*)((nint)header + 24) == 0 && *(int*)((nint)header + 28) == 0)
		{
			int sourceLeft = *(int*)header;
			if (sourceLeft == 0 && *(int*)((nint)header + 4) == 0 && *(int*)((nint)header + 8) == 0 && *(int*)((nint)header + 12) == 0)
			{
				width = (int*)((nint)pipeline + 356);
				*width = *(int*)((nint)header + 76);
				height = (int*)((nint)pipeline + 360);
				*height = Math.Abs(*(int*)((nint)header + 80));
			}
			else
			{
				width = (int*)((nint)pipeline + 356);
				*width = *(int*)((nint)header + 8) - sourceLeft;
				height = (int*)((nint)pipeline + 360);
				*height = Math.Abs(*(int*)((nint)header + 12) - *(int*)((nint)header + 4));
			}
		}
		else
		{
			width = (int*)((nint)pipeline + 356);
			*width = *(int*)((nint)header + 24) - targetLeft;
			height = (int*)((nint)pipeline + 360);
			*height = Math.Abs(*(int*)((nint)header + 28) - *(int*)((nint)header + 20));
		}
		*(int*)((nint)pipeline + 372) = *(int*)((nint)header + 76);
		*(int*)((nint)pipeline + 376) = *(int*)((nint)header + 80);
		uint bytesPerPixel = (uint)(*(ushort*)((nint)header + 86)) >> 3;
		*(int*)((nint)pipeline + 368) = (int)bytesPerPixel;
		*(int*)((nint)pipeline + 364) = (int)bytesPerPixel * *(int*)((nint)pipeline + 372);
		*(long*)((nint)pipeline + 488) = *(long*)((nint)header + 40);
		// Bit 0 of the interlace flags at header offset 48 sets the byte at 545;
		// ConfigureFromInfoV1 always clears that byte.
		if ((*(int*)((nint)header + 48) & 1) != 0)
		{
			*(sbyte*)((nint)pipeline + 545) = 1;
		}
		else
		{
			*(sbyte*)((nint)pipeline + 545) = 0;
		}
		*(int*)((nint)pipeline + 552) = *(int*)((nint)header + 56);
		*(int*)((nint)pipeline + 556) = *(int*)((nint)header + 60);
		// A 1088 height becomes 1080 and the header's ratio is reduced. A reduced 30:17, which
		// 1920:1088 gives through GCD 64, is replaced by 16:9.
		if (*height == 1088)
		{
			*height = 1080;
			int divisor = AudioPlayback.MediaInfo.GetGCD(*(int*)((nint)pipeline + 552), *(int*)((nint)pipeline + 556));
			if (divisor != 0)
			{
				*(int*)((nint)pipeline + 552) = *(int*)((nint)pipeline + 552) / divisor;
				*(int*)((nint)pipeline + 556) = *(int*)((nint)pipeline + 556) / divisor;
			}
			if (*(int*)((nint)pipeline + 552) == 30 && *(int*)((nint)pipeline + 556) == 17)
			{
				*(int*)((nint)pipeline + 552) = 16;
				*(int*)((nint)pipeline + 556) = 9;
			}
		}
		// Non-positive aspect fields fall back to the frame-size rule of ConfigureFromInfoV1,
		// including the 1440x1080 to 16:9 case.
		if (*(int*)((nint)pipeline + 552) <= 0 || *(int*)((nint)pipeline + 556) <= 0)
		{
			int frameHeight = *height;
			int frameWidth = *width;
			int* aspectHeight = (int*)((nint)pipeline + 556);
			int* aspectWidth = (int*)((nint)pipeline + 552);
			*aspectWidth = frameWidth;
			*aspectHeight = frameHeight;
			if (frameWidth == 1440 && frameHeight == 1080)
			{
				*aspectWidth = 16;
				*aspectHeight = 9;
			}
			int frameDivisor = AudioPlayback.MediaInfo.GetGCD(*aspectWidth, *aspectHeight);
			if (frameDivisor != 0)
			{
				*aspectWidth = *aspectWidth / frameDivisor;
				*aspectHeight = *aspectHeight / frameDivisor;
			}
		}
		// A final reduction keeps the ratio in lowest terms whichever path set it.
		int finalDivisor = AudioPlayback.MediaInfo.GetGCD(*(int*)((nint)pipeline + 552), *(int*)((nint)pipeline + 556));
		if (finalDivisor != 0)
		{
			*(int*)((nint)pipeline + 552) = *(int*)((nint)pipeline + 552) / finalDivisor;
			*(int*)((nint)pipeline + 556) = *(int*)((nint)pipeline + 556) / finalDivisor;
		}
	}

	internal unsafe static void OnNotifySink(NativeVideoPipeline* pipeline, NativeResponse* videoInfo)
	{
	}

	internal unsafe static int GetZeroStatusA(NativeVideoPipeline* pipeline)
	{
		return 0;
	}

	internal unsafe static int GetZeroStatusB(NativeVideoPipeline* pipeline)
	{
		return 0;
	}

	/// <summary>
	/// True when the reference clock is at most 50000 ahead of the media clock. Example: media
	/// 1000000 accepts a reference up to 1050000.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool IsWithinTolerance(NativeVideoPipeline* pipeline, long refClockNanoSec, long mediaClockNanoSec)
	{
		if (refClockNanoSec <= mediaClockNanoSec + 50000)
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// With resyncClock, the time is stored at offset 520 and the spacing and lock checks are
	/// skipped. Otherwise it returns false unless the time is more than 50000 past the value at
	/// 576. It returns true early, recording nothing, when the int at 112 is nonzero. On success it
	/// records the time at 512, the resync flags, a pending byte and NanoClock.Now.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool TrySetSampleTime(NativeVideoPipeline* pipeline, [MarshalAs(UnmanagedType.U1)] bool resyncClock, long curMediaClockNanoSec)
	{
		if (resyncClock)
		{
			*(long*)((nint)pipeline + 520) = curMediaClockNanoSec;
		}
		else
		{
			if (curMediaClockNanoSec <= *(long*)((nint)pipeline + 576) + 50000)
			{
				return false;
			}
			if (*(int*)((nint)pipeline + 112) != 0)
			{
				return true;
			}
			// Waits on the mutex at 388 with a limit of 10000 and throws DShowTimeoutException
			// when the wait returns 258. Only after that does it set the ownership byte at 392,
			// which ReleaseSampleTime checks before releasing.
			if (258u == WaitForHandle(*(int*)((nint)pipeline + 388), 10000u))
			{
				throw new MediaEncoders.DShowTimeoutException("DirectShow rendering is timeout. in lock");
			}
			*(sbyte*)((nint)pipeline + 392) = 1;
		}
		*(bool*)((nint)pipeline + 529) = resyncClock;
		*(bool*)((nint)pipeline + 530) = resyncClock;
		*(long*)((nint)pipeline + 512) = curMediaClockNanoSec;
		*(sbyte*)((nint)pipeline + 528) = 1;
		*(long*)((nint)pipeline + 536) = AudioPlayback.NanoClock.Now;
		return true;
	}

	internal unsafe static void ReleaseSampleTime(NativeVideoPipeline* pipeline, [MarshalAs(UnmanagedType.U1)] bool nextRendering, long curRefClockNanoSec)
	{
		// If the mutex was taken it is released. When the release returns 0, the handle is closed
		// and replaced with a new mutex. The ownership byte is cleared either way.
		if (*(byte*)((nint)pipeline + 392) != 0)
		{
			if (0 == ReleaseMutexHandle(*(int*)((nint)pipeline + 388)))
			{
				if (0 == CloseNativeHandle(*(int*)((nint)pipeline + 388)))
				{
					AudioPlayback.Debug.Print("close handle failed");
				}
				*(int*)((nint)pipeline + 388) = CreateMutexHandle(0, 0, 0);
			}
			*(sbyte*)((nint)pipeline + 392) = 0;
		}
		// Unless the byte at 544 is set, the event at 352 is polled with a zero wait and signalled
		// when that wait returns nonzero. The byte is then cleared for the next sample.
		if (*(byte*)((nint)pipeline + 544) == 0 && WaitForHandle(*(int*)((nint)pipeline + 352), 0u) != 0u)
		{
			SignalEvent(*(int*)((nint)pipeline + 352));
		}
		*(sbyte*)((nint)pipeline + 544) = 0;
	}

	internal unsafe static int TryCloseHandle(NativeVideoPipeline* pipeline)
	{
		return CloseContext((NativeContext*)pipeline);
	}

	internal unsafe static int TryFlushHandle(NativeVideoPipeline* pipeline)
	{
		return FlushContext((NativeContext*)pipeline);
	}
}
