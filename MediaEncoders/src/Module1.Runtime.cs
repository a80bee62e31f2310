/*
 * The C and C++ runtime and Win32 calls this part's native side makes, with managed bodies: the
 * module's start-up and unload bookkeeping and its exit-procedure table, the lock object, the
 * heap (Marshal.AllocHGlobal, the same heap the engine part uses, so blocks can change hands),
 * memcpy_s / memmove_s, the wide and narrow string classes (an inline buffer of 16 bytes at 4,
 * or the address of a heap buffer there once the capacity at 24 outgrows it; the length at 20),
 * the library's range and length failures, and events, mutexes and critical sections. A Win32
 * handle is a number into a table of wait handles; a critical section keeps a GC handle to its
 * lock object in its first bytes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

internal unsafe partial class Module1
{
	internal enum StartupPhase { Uninitialized, Initializing, Initialized }

	// start-up state of the module: the two stage markers, the native part's flags and phase
	internal static uint primaryState = uint.MaxValue;
	internal static uint secondaryState = uint.MaxValue;
	internal static bool nativeInitDone;
	internal static bool nativeTermDone;
	internal static bool nativeStarted;
	internal static bool isInitialized;
	internal static StartupPhase nativeStartupPhase;
	// unload bookkeeping: registrations, the once-only guard, the domains using the module
	internal static int retryCount;
	internal static int pendingCount;
	internal static int activeDomainCount;
	internal static int statusCode;
	internal static int primaryHandle, secondaryHandle, tertiaryHandle, fallbackHandle;
	// the GC handle of the module's lock object
	internal static void* contextPointer;
	// the exit and shutdown procedure tables (first entry, end of the used entries, capacity);
	// kept as void*, the entries are function pointers
	internal static void* exitCallbackPointer;
	internal static void* exitCallbackEnd;
	internal static int exitCallbackCapacity;
	internal static void* callbackPointer;
	internal static void* shutdownCallbackPointer;
	internal static int flags;

	// the module has no native initializers or terminators of its own
	static bool IsNativeInitRequired()
	{
		return false;
	}

	static bool IsNativeTermRequired()
	{
		return false;
	}

	static void InitializeModule(ModuleLoader* loader)
	{
		InitializeAppDomainDefault(loader);
		RegisterUnloadEvents(loader);
		retryCount = 1;
		isInitialized = true;
	}

	static void RunDefaultDomainInitializers()
	{
		nativeStartupPhase = StartupPhase.Initialized;
		nativeInitDone = true;
	}

	static void RegisterDomainUnload(EventHandler handler)
	{
		AppDomain.CurrentDomain.DomainUnload += handler;
		AppDomain.CurrentDomain.ProcessExit += handler;
	}

	/// <summary>
	/// Runs the procedures registered with RegisterAtExit, last first, and empties the table.
	/// </summary>
	static void RunUnloadHandlers()
	{
		void** entry = (void**)exitCallbackEnd;
		while (exitCallbackPointer != null && entry > (void**)exitCallbackPointer)
		{
			entry--;
			if (*entry != null)
			{
				void* procedure = *entry;
				*entry = null;
				((delegate*<void>)procedure)();
			}
		}
		exitCallbackEnd = exitCallbackPointer;
	}

	static void RunNativeTerminators()
	{
		nativeTermDone = true;
	}

	static void ResetNativeStartup()
	{
		primaryState = uint.MaxValue;
		secondaryState = uint.MaxValue;
	}

	static void UninitializeDefaultDomain()
	{
		isInitialized = false;
	}

	static void ThrowModuleLoadException(string message, Exception inner)
	{
		throw new InvalidOperationException(message, inner);
	}

	static void ThrowNestedModuleException(Exception error, Exception cleanupError)
	{
		throw new AggregateException(error ?? new InvalidOperationException(), cleanupError ?? new InvalidOperationException());
	}

	/// <summary>
	/// Adds a procedure to the exit table, making the table on first use.
	/// </summary>
	static void RegisterAtExit(delegate*<void> procedure)
	{
		if (exitCallbackPointer == null)
		{
			InitializeFirstBuffer();
		}
		if ((void**)exitCallbackEnd - (void**)exitCallbackPointer >= exitCallbackCapacity)
		{
			return;
		}
		*(void**)exitCallbackEnd = procedure;
		exitCallbackEnd = (void**)exitCallbackEnd + 1;
	}

	/// <summary>
	/// The static object whose destructor RegisterCompletionCallback registers holds nothing
	/// native here, so there is nothing to tear down.
	/// </summary>
	static void OnCompletion()
	{
	}

	// addresses are kept as they are
	static void* EncodePointer(void* pointer)
	{
		return pointer;
	}

	static object GetLockObject()
	{
		ValueType handle = GetTargetObject();
		return handle != null ? ((GCHandle)handle).Target : null;
	}

	static void SetLockObject(object lockObject)
	{
		contextPointer = GCHandle.ToIntPtr(GCHandle.Alloc(lockObject)).ToPointer();
	}

	static void ReleaseLockObject()
	{
		ValueType handle = GetTargetObject();
		if (handle != null)
		{
			((GCHandle)handle).Free();
		}
		contextPointer = null;
	}

	#region heap
	// operator new, malloc
	internal static void* AllocateHeap(uint size)
	{
		return Marshal.AllocHGlobal((IntPtr)size).ToPointer();
	}

	internal static void* AllocateMemory(uint size)
	{
		return AllocateHeap(size);
	}

	internal static void* AllocateNative(uint size)
	{
		return AllocateHeap(size);
	}

	// calloc
	internal static void* AllocateZeroed(uint size, uint count)
	{
		byte* block = (byte*)AllocateHeap(size * count);
		ClearBytes(block, (int)(size * count));
		return block;
	}

	// operator delete, free
	internal static void FreeHeap(void* memory)
	{
		Marshal.FreeHGlobal((IntPtr)memory);
	}

	internal static void FreeHeap(long memory)
	{
		FreeHeap((void*)memory);
	}

	internal static void FreeHeapBlock(void* memory)
	{
		FreeHeap(memory);
	}

	internal static void FreeHeapAddress(long memory)
	{
		FreeHeap((void*)memory);
	}

	internal static void DeleteMemory(void* memory)
	{
		FreeHeap(memory);
	}

	internal static void DeleteArray(void* memory)
	{
		FreeHeap(memory);
	}

	internal static void FreeNative(void* memory)
	{
		FreeHeap(memory);
	}

	internal static void FreeNativeMemory(void* memory)
	{
		FreeHeap(memory);
	}

	internal static void FreeArray(void* memory)
	{
		FreeHeap(memory);
	}

	internal static void FreeObject(void* memory)
	{
		FreeHeap(memory);
	}

	// placement delete: the memory stays with its owner
	internal static void PlacementDelete(void* memory, void* place)
	{
	}

	/// <summary>
	/// memcpy_s: copies count bytes when they fit in the destination; otherwise the destination
	/// is cleared and ERANGE (34) returned.
	/// </summary>
	internal static int MemoryCopy(void* destination, uint destinationSize, void* source, uint count)
	{
		if (count > destinationSize)
		{
			ClearBytes(destination, (int)destinationSize);
			return 34;
		}
		Buffer.MemoryCopy(source, destination, destinationSize, count);
		return 0;
	}

	// memmove_s: the ranges may overlap
	internal static int MoveMemory(void* destination, uint destinationSize, void* source, uint count)
	{
		return MemoryCopy(destination, destinationSize, source, count);
	}

	internal static int MoveMemoryBlock(void* destination, uint destinationSize, void* source, uint count)
	{
		return MoveMemory(destination, destinationSize, source, count);
	}

	static void ClearBytes(void* memory, int count)
	{
		for (int i = 0; i < count; i++)
		{
			((byte*)memory)[i] = 0;
		}
	}

	internal static int InterlockedDecrement(int* value)
	{
		return Interlocked.Decrement(ref *value);
	}
	#endregion

	#region strings
	// _wcsdup, wcslen, free
	static char* DuplicateString(char* text)
	{
		if (text == null)
		{
			return null;
		}
		int length = StringLength(text);
		char* copy = (char*)AllocateHeap((uint)(length + 1) * 2u);
		Buffer.MemoryCopy(text, copy, (length + 1) * 2, (length + 1) * 2);
		return copy;
	}

	static int StringLength(char* text)
	{
		int length = 0;
		while (text[length] != '\0')
		{
			length++;
		}
		return length;
	}

	static void FreeStringBuffer(char* text)
	{
		FreeHeap(text);
	}

	/// <summary>
	/// Copies at most count characters of source, stopping at its end or at any of the delimiter
	/// characters, and answers how many it copied; nothing is terminated here.
	/// </summary>
	static int CopyUntilDelimiter(char* destination, uint count, char* source, sbyte* delimiters)
	{
		int copied = 0;
		while (copied < count && source[copied] != '\0')
		{
			bool stop = false;
			for (sbyte* d = delimiters; d != null && *d != 0; d++)
			{
				stop |= source[copied] == (char)(byte)*d;
			}
			if (stop)
			{
				break;
			}
			destination[copied] = source[copied];
			copied++;
		}
		return copied;
	}

	/// <summary>
	/// The characters of a string object of charSize-byte characters: inline while the capacity
	/// fits the 16-byte buffer, else behind the address kept there.
	/// </summary>
	static byte* StringChars(void* text, int charSize)
	{
		byte* s = (byte*)text;
		return *(uint*)(s + 24) >= 16u / (uint)charSize ? (byte*)*(nint*)(s + 4) : s + 4;
	}

	/// <summary>
	/// Sets a string object to count characters from chars, growing it onto the heap when they
	/// do not fit inline.
	/// </summary>
	static void AssignString(void* text, void* chars, int count, int charSize)
	{
		byte* s = (byte*)text;
		uint inlineCapacity = 16u / (uint)charSize - 1u;
		if ((uint)count > *(uint*)(s + 24))
		{
			byte* grown = (byte*)AllocateHeap((uint)((count + 1) * charSize));
			if (*(uint*)(s + 24) > inlineCapacity)
			{
				FreeHeap((void*)*(nint*)(s + 4));
			}
			*(nint*)(s + 4) = (nint)grown;
			*(uint*)(s + 24) = (uint)count;
		}
		byte* destination = StringChars(text, charSize);
		Buffer.MemoryCopy(chars, destination, count * charSize, count * charSize);
		ClearBytes(destination + count * charSize, charSize);
		*(int*)(s + 20) = count;
	}

	static void InitializeString(void* text, int charSize)
	{
		byte* s = (byte*)text;
		*(uint*)(s + 24) = 16u / (uint)charSize - 1u;
		*(int*)(s + 20) = 0;
		ClearBytes(s + 4, charSize);
	}

	static void DestroyString(void* text, int charSize)
	{
		byte* s = (byte*)text;
		if (*(uint*)(s + 24) >= 16u / (uint)charSize)
		{
			FreeHeap((void*)*(nint*)(s + 4));
		}
		InitializeString(text, charSize);
	}

	// std::string: constructor, assignment from a C string, its characters
	internal static void ConstructAnsiString(AnsiString* text)
	{
		InitializeString(text, 1);
	}

	internal static void AssignAnsiString(AnsiString* text, sbyte* chars)
	{
		int count = 0;
		while (chars[count] != 0)
		{
			count++;
		}
		AssignString(text, chars, count, 1);
	}

	static sbyte* GetStringBuffer(AnsiString* text)
	{
		return (sbyte*)StringChars(text, 1);
	}

	// std::wstring: constructor, assignment, construction from characters and by copy,
	// destructor, comparison with a C string, its characters
	internal static void ConstructWideString(NativeStream* text)
	{
		InitializeString(text, 2);
	}

	internal static void AssignWideString(NativeStream* text, char* chars)
	{
		AssignString(text, chars, StringLength(chars), 2);
	}

	internal static NativeStream* ConstructWideStringFrom(NativeStream* text, char* chars)
	{
		InitializeString(text, 2);
		AssignWideString(text, chars);
		return text;
	}

	internal static void CopyConstructWideString(NativeStream* target, NativeStream* source)
	{
		InitializeString(target, 2);
		AssignString(target, StringChars(source, 2), *(int*)((byte*)source + 20), 2);
	}

	internal static void DestroyWideString(NativeStream* text)
	{
		DestroyString(text, 2);
	}

	static void ReleaseStream(NativeStream* text)
	{
		DestroyString(text, 2);
	}

	static void DestroyStream(NativeStream* text)
	{
		DestroyString(text, 2);
	}

	internal static bool WideStringEquals(NativeStream* text, char* chars)
	{
		return new string((char*)StringChars(text, 2), 0, *(int*)((byte*)text + 20)) == new string(chars);
	}

	static char* GetWideChars(NativeStream* text)
	{
		return (char*)StringChars(text, 2);
	}
	#endregion

	#region library failures
	// vector subscript or iterator out of range
	static void ThrowOutOfRange()
	{
		throw new ArgumentOutOfRangeException("index", "invalid vector<T> subscript");
	}

	static void ThrowLengthError()
	{
		throw new InvalidOperationException("vector<T> too long");
	}

	static void ThrowCapacityError()
	{
		throw new InvalidOperationException("vector<T> too long");
	}

	// the C runtime's invalid-parameter handler
	static void InvalidParameter()
	{
		throw new ArgumentException("invalid parameter");
	}

	static void ThrowComError(int hr)
	{
		throw new COMException(null, hr);
	}
	#endregion

	#region Win32 handles, events, mutexes, critical sections, files
	static readonly Dictionary<int, object> win32Handles = new Dictionary<int, object>();
	static int nextWin32Handle = 1;
	static uint lastWin32Error;

	static int AddHandle(object target)
	{
		lock (win32Handles)
		{
			int handle = nextWin32Handle++;
			win32Handles.Add(handle, target);
			return handle;
		}
	}

	static T GetHandle<T>(long handle) where T : class
	{
		lock (win32Handles)
		{
			object target;
			return win32Handles.TryGetValue((int)handle, out target) ? target as T : null;
		}
	}

	// CreateEvent(security, manual reset, initially signalled)
	static int CreateNativeHandle(int security, int manualReset, int initialState)
	{
		return AddHandle(new EventWaitHandle(initialState != 0, manualReset != 0 ? EventResetMode.ManualReset : EventResetMode.AutoReset));
	}

	// CreateMutex(security, initially owned, name)
	static int CreateMutexHandle(int security, int initialOwner, int name)
	{
		return AddHandle(new Mutex(initialOwner != 0));
	}

	static int SetEventHandle(long handle)
	{
		EventWaitHandle target = GetHandle<EventWaitHandle>(handle);
		return target != null && target.Set() ? 1 : 0;
	}

	static int SignalEvent(long handle)
	{
		return SetEventHandle(handle);
	}

	static int ReleaseMutexHandle(long handle)
	{
		Mutex target = GetHandle<Mutex>(handle);
		if (target == null)
		{
			return 0;
		}
		try
		{
			target.ReleaseMutex();
			return 1;
		}
		catch (ApplicationException)
		{
			return 0;
		}
	}

	/// <summary>
	/// WaitForSingleObject: 0 when signalled, 258 (WAIT_TIMEOUT) when the time ran out,
	/// 0xFFFFFFFF (WAIT_FAILED) for a handle that is not there; uint.MaxValue waits for ever.
	/// </summary>
	static uint WaitForHandle(long handle, uint milliseconds)
	{
		WaitHandle target = GetHandle<WaitHandle>(handle);
		if (target == null)
		{
			return uint.MaxValue;
		}
		try
		{
			return target.WaitOne(milliseconds == uint.MaxValue ? Timeout.Infinite : (int)Math.Min(milliseconds, int.MaxValue)) ? 0u : 258u;
		}
		catch (AbandonedMutexException)
		{
			return 128u;
		}
	}

	static int CloseNativeHandle(long handle)
	{
		object target;
		lock (win32Handles)
		{
			if (!win32Handles.TryGetValue((int)handle, out target))
			{
				return 0;
			}
			win32Handles.Remove((int)handle);
		}
		IDisposable disposable = target as IDisposable;
		if (disposable != null)
		{
			disposable.Dispose();
		}
		return 1;
	}

	static void ReleaseNativeHandle(long handle)
	{
		CloseNativeHandle(handle);
	}

	// 1 for 0, INVALID_HANDLE_VALUE or a closed handle, else 0
	static int IsHandleInvalid(long handle)
	{
		lock (win32Handles)
		{
			return win32Handles.ContainsKey((int)handle) ? 0 : 1;
		}
	}

	/// <summary>
	/// CreateFile for writing (the dispositions the callers use: CREATE_ALWAYS 2 replaces the
	/// file); the name is the address of its wide characters. INVALID_HANDLE_VALUE on failure,
	/// with the error for GetLastErrorNative.
	/// </summary>
	static void* CreateFileNative(uint fileName, uint access, uint share, int security, uint disposition, uint flagsAndAttributes, int template)
	{
		try
		{
			System.IO.FileStream file = new System.IO.FileStream(new string((char*)fileName), disposition == 2u ? System.IO.FileMode.Create : System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, System.IO.FileShare.Read);
			return (void*)AddHandle(file);
		}
		catch (Exception e)
		{
			lastWin32Error = (uint)(Marshal.GetHRForException(e) & 0xFFFF);
			return (void*)-1;
		}
	}

	static uint GetLastErrorNative()
	{
		return lastWin32Error;
	}

	/// <summary>
	/// EnterCriticalSection; the section's lock object is made on first entry.
	/// </summary>
	internal static void EnterLock(LockGuard* guard)
	{
		IntPtr* slot = (IntPtr*)guard;
		if (*slot == IntPtr.Zero)
		{
			GCHandle handle = GCHandle.Alloc(new object());
			if (Interlocked.CompareExchange(ref *slot, GCHandle.ToIntPtr(handle), IntPtr.Zero) != IntPtr.Zero)
			{
				handle.Free();
			}
		}
		Monitor.Enter(GCHandle.FromIntPtr(*slot).Target);
	}

	internal static void LeaveLock(LockGuard* guard)
	{
		Monitor.Exit(GCHandle.FromIntPtr(*(IntPtr*)guard).Target);
	}

	// DeleteCriticalSection
	internal static void ReleaseLock(LockGuard* guard)
	{
		IntPtr* slot = (IntPtr*)guard;
		if (*slot != IntPtr.Zero)
		{
			GCHandle.FromIntPtr(*slot).Free();
			*slot = IntPtr.Zero;
		}
	}
	#endregion
}
