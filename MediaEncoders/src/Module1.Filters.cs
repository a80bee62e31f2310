/*
 * The internals of the part's own DirectShow filters and Intel Media SDK sessions that the
 * export path of this build does not pass through (the encoders' graphs are built from the
 * filter stand-ins instead): base-filter and allocator calls, COM registration, the MPEG-2 TS
 * section caches, the session objects and the header blocks. They are declared as the callers
 * use them: constructors clear their object, destructors and releases of objects that own
 * nothing do nothing, queries answer success, and the caches store nothing.
 */
using System;
using System.Runtime.InteropServices;

internal unsafe partial class Module1
{
	static int ConfigureBase(ListBase* filter, NativeResponse* mediaType)
	{
		return 0;
	}

	static int ReleaseBase(ListBase* filter)
	{
		return 0;
	}

	static void ReleaseChild(ChildNode* child)
	{
	}

	static void ReleaseCore(ReleaseTarget* target)
	{
	}

	static void ReleaseScope()
	{
	}

	static void DisposeRequest(NativeRequest* request)
	{
	}

	static void DisposeStorage(SegmentStorage* storage)
	{
	}

	internal static void DestroySegmentStorage(SegmentStorage* storage)
	{
		DisposeStorage(storage);
	}

	static int ValidateStorage(SegmentStorage* storage)
	{
		return 0;
	}

	static void DestroyBuffer(NativeBuffer* buffer)
	{
	}

	static void DestroyListNode(NodeList.ListNode* node)
	{
	}

	static void InitializeNative(EncoderNative* encoder)
	{
	}

	// IGlobalInterfaceTable / ROT registration cookie
	static void ReleaseCookie(uint cookie)
	{
	}

	static SessionObject* ConstructInstance(SessionObject* memory, NativeName* name, int* hr)
	{
		ClearBytes(memory, 112);
		*hr = 0;
		return memory;
	}

	static SessionState* ConstructInstance(SessionState* memory, NativeName* name, int* hr)
	{
		ClearBytes(memory, 168);
		*hr = 0;
		return memory;
	}

	static int IsSessionReady(SessionObject* session)
	{
		return 1;
	}

	static void ReleaseSessionHandles(SessionObject* session)
	{
	}

	static void ReleaseSessionBuffers(SessionObject* session)
	{
	}

	static void ReleaseSessionStreams(SessionObject* session)
	{
	}

	static void ResetSession(SessionObject* session)
	{
	}

	static void* GetRegistry()
	{
		return null;
	}

	static int RegisterType(void* registry, uint kind, int type)
	{
		return 1;
	}

	static int IsStreamOpen(int stream)
	{
		return 1;
	}

	static int ResetCache(ListCache* cache)
	{
		return 1;
	}

	static int StorePacket(ListCache* cache, byte* buffer, int size)
	{
		return 1;
	}

	static int StorePacket(PairCache* cache, byte* buffer, int size)
	{
		return 1;
	}

	static void NotifyPathChanged(PathHolder* holder)
	{
	}

	static void ClearState(ReleaseHandle* handle)
	{
	}

	static int ReadCounter(int* counter)
	{
		return *counter;
	}

	// an encoder setting, the encoder's reset, a COM release, a source's release
	internal static void SetEncoderValue(int encoder, int* value)
	{
	}

	internal static void ResetEncoderCore(Encoder* encoder)
	{
	}

	internal static void ReleaseComReference(int unknown)
	{
	}

	internal static void ReleaseDataSource(DataSource* source)
	{
	}

	// destroying ranges of elements that own nothing
	internal static void DestroyRange(uint first, int last, NativeValue* allocator, ItemRef tag)
	{
	}

	internal static void DestroyRange(NativeBlock* first, NativeBlock* last, NativeValue* allocator, ItemRef tag)
	{
	}

	// copy-constructs a byte vector (begin, end and capacity at 12, 16 and 20)
	internal static void CopyConstructByteVector(NativeBlock* target, NativeBlock* source)
	{
		*(int*)((nint)target + 12) = 0;
		*(int*)((nint)target + 16) = 0;
		*(int*)((nint)target + 20) = 0;
		AssignElementBuffer(target, source);
	}

	// clear: the end goes back to the beginning
	internal static void ClearByteVector(NativeBlock* block)
	{
		*(int*)((nint)block + 16) = *(int*)((nint)block + 12);
	}

	internal static ResultCode GetChannelStatus(int channel, ChannelArgs* args)
	{
		return ResultCode.Success;
	}

	internal static void SetChannelClock(Channel* channel, ClockRef* clock)
	{
	}

	internal static HeaderBlock* ConstructHeaderBlock(HeaderBlock* memory)
	{
		ClearBytes(memory, 40);
		return memory;
	}
}
