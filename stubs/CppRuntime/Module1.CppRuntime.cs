/*
 * Stand-in for the C++ runtime that the engine's mixed-mode module was built with: its start-up and
 * unload bookkeeping (module state, the exit-procedure table, the unload events, module-load
 * errors, the lock object), its heap (malloc/free) and the few library helpers Module1.cs calls on
 * strings, iterators and buffers. There is no native part here: the state is kept and handed
 * back, exit procedures are run from the table Module1 builds, and memory comes from the process
 * heap (Marshal.AllocHGlobal), the same heap Module1.MemAlloc uses.
 */
using System;
using System.Runtime.InteropServices;
using AudioPlayback;

unsafe partial class Module1 {
	// module state: xg/xa the start-up stage markers, then the domains' and the native part's state
	internal static uint xg;
	internal static uint xa;
	internal static bool defaultDomainInitialized;
	internal static bool currentDomainInitialized;
	internal static bool nativePartStarted;
	internal static int nativeDomainCount;
	internal static int userCount;
	// the exit-procedure table: first entry, end of the used entries, capacity
	internal static delegate*<void>* exitTableFirst;
	internal static delegate*<void>* exitTableEnd;
	internal static uint exitTableCapacity;

	// whether this is the process's default domain
	static bool IsDefaultDomain()
	{
		return AppDomain.CurrentDomain.IsDefaultAppDomain();
	}

	// whether the native part has been started
	static bool IsNativePartStarted()
	{
		return nativePartStarted;
	}

	// initialises the default domain's part
	static void InitializeDefaultDomain()
	{
		defaultDomainInitialized = true;
	}

	// starts the native part
	static void StartNativePart(ModuleLoadState* state)
	{
		nativePartStarted = true;
		nativeDomainCount = nativeDomainCount + 1;
	}

	// the native part's domain cleanup
	static void CleanupNativeDomain()
	{
		nativeDomainCount = 0;
	}

	// the native part's last cleanup
	static void CleanupNativePart()
	{
		nativePartStarted = false;
	}

	// runs the exit procedures registered in the table, last first, and empties it
	static void RunExitProcedures()
	{
		delegate*<void>* entry = exitTableEnd;
		while (exitTableFirst != null && entry > exitTableFirst)
		{
			entry = entry - 1;
			if (*entry != null)
			{
				(*entry)();
				*entry = null;
			}
		}
		exitTableEnd = exitTableFirst;
	}

	// the current domain's part goes away
	static void ExitCurrentDomain()
	{
		currentDomainInitialized = false;
	}

	// registers the handler for the domain's unload and the process's exit
	static void RegisterUnloadHandler(EventHandler handler)
	{
		AppDomain.CurrentDomain.DomainUnload += handler;
		AppDomain.CurrentDomain.ProcessExit += handler;
	}

	// a module-load error with the message of the stage that failed
	static void ThrowModuleLoadError(string message, Exception inner)
	{
		throw new InvalidOperationException(message, inner);
	}

	// a module-load error raised while cleaning up after another
	static void ThrowModuleLoadCleanupError(Exception error, Exception cleanupError)
	{
		throw new AggregateException(error, cleanupError);
	}

	// keeps the module's lock object behind HandlePointer
	static void StoreLockObject(object lockObject)
	{
		HandlePointer = GCHandle.ToIntPtr(GCHandle.Alloc(lockObject)).ToPointer();
	}

	// the module's lock object, or null
	static object GetLockObject()
	{
		ValueType handle = GetQcObject();
		return handle != null ? ((GCHandle)handle).Target : null;
	}

	// lets the module's lock object go
	static void FreeLockObject()
	{
		ValueType handle = GetQcObject();
		if (handle != null)
		{
			((GCHandle)handle).Free();
		}
		HandlePointer = null;
	}

	// pointer encoding of the exit table: addresses are kept as they are
	static void* EncodePointer(void* pointer)
	{
		return pointer;
	}

	// the time left of a QuickTime export, as text
	static void ReportTimeLeft(string timeLeft)
	{
		AudioPlayback.Debug.Print(timeLeft);
	}

	// malloc / free
	internal static void* Malloc(uint size)
	{
		return Marshal.AllocHGlobal((IntPtr)size).ToPointer();
	}

	internal static void Free(void* memory)
	{
		Marshal.FreeHGlobal((IntPtr)memory);
	}

	// releases an iterator or holder from the library's iterator bookkeeping (none kept here)
	static void ReleaseTrackedIterator(void* item)
	{
	}

	// the lock kept in native memory
	static void EnterNativeLock(LockHandle* lockHandle)
	{
		NativeLock.Enter(lockHandle);
	}

	static void LeaveNativeLock(LockHandle* lockHandle)
	{
		NativeLock.Leave(lockHandle);
	}

	// a counted string's characters: inline below 16 of capacity, else behind the address at 4
	static sbyte* GetCountedStringChars(CountedString* text)
	{
		byte* s = (byte*)text;
		return *(uint*)(s + 24) >= 16u ? (sbyte*)*(int*)(s + 4) : (sbyte*)(s + 4);
	}

	// string ordering of two keys
	static bool IsKeyLess(KeyString* first, KeyString* second)
	{
		sbyte* a = GetCountedStringChars((CountedString*)first);
		sbyte* b = GetCountedStringChars((CountedString*)second);
		uint na = *(uint*)((byte*)first + 20);
		uint nb = *(uint*)((byte*)second + 20);
		uint n = na < nb ? na : nb;
		for (uint i = 0; i < n; i++)
		{
			if ((byte)a[i] != (byte)b[i])
			{
				return (byte)a[i] < (byte)b[i];
			}
		}
		return na < nb;
	}

	// an iterator starts with no owner and no node
	static void ClearKeyIterator(KeyTree.KeyIterator* iterator)
	{
		*(long*)iterator = 0L;
	}

	static void ClearCompactKeyIterator(CompactKeyTree.CompactKeyIterator* iterator)
	{
		*(long*)iterator = 0L;
	}

	// iterators of different containers, or of none
	static void ThrowIteratorsIncompatible()
	{
		throw new InvalidOperationException("iterators incompatible");
	}

	// a buffer asked to hold more than fits
	static void ThrowVectorTooLong()
	{
		throw new InvalidOperationException("vector<T> too long");
	}

	// the buffer allocator: room for count floats
	static float* AllocateFloats(NativeValue* allocator, uint count)
	{
		return (float*)Malloc(count * 4u);
	}

	// destroys a node's payload: its key string gives back its characters' block
	static void DestroyEntryPayload(EntryPayload* payload)
	{
		byte* s = (byte*)payload;
		if (*(uint*)(s + 24) >= 16u)
		{
			Free((void*)*(int*)(s + 4));
		}
		*(uint*)(s + 24) = 15u;
		*(uint*)(s + 20) = 0u;
		*(s + 4) = 0;
	}

	// destructors of items that own nothing
	static void DestroyItem(js* item)
	{
	}

	static void DestroyItem(im* item)
	{
	}
}
