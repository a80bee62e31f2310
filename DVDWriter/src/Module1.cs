internal unsafe partial class Module1
{
    /// <summary>
    /// FixedAddressValueType keeps each of these statics at one fixed address for the life of the
    /// app domain, so native code can hold a pointer to it. OnDomainUnload atomically swaps
    /// unloadGuard to 1 and only continues when the old value was 0, so its teardown runs at most
    /// once until ResetUnloadGuard sets it back to 0.
    /// </summary>
    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static int unloadGuard;

    /// <summary>
    /// The four NativeHandle statics are only written here by their Reset methods, which store 0.
    /// Those methods release nothing the old value referred to.
    /// </summary>
    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static bm.NativeHandle primaryHandle;

    /// <summary>
    /// ClearInitialized is the only writer of isInitialized in this code, and it stores false.
    /// </summary>
    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static bool isInitialized;

    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static bm.NativeHandle secondaryHandle;

    /// <summary>
    /// OnDomainUnload does nothing while registrationCount is 0. ResetRegistrationCount sets it
    /// back to that state.
    /// </summary>
    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static int registrationCount;

    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static bm.NativeHandle tertiaryHandle;

    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static bm.NativeHandle quaternaryHandle;

    /// <summary>
    /// InitializeSecondTable sets bufferSize to 32, the number of 4-byte entries that fit in the
    /// 128-byte block it allocates.
    /// </summary>
    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static uint bufferSize;

    /// <summary>
    /// InitializeSecondTable stores the value EncodePointer returned for its block here, not the
    /// AllocHGlobal address itself. secondaryFuncTable starts out equal to it.
    /// </summary>
    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static void** primaryFuncTable;

    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static void** secondaryFuncTable;

    /// <summary>
    /// GetManagedHandleObject turns a non-null value here back into a GCHandle with FromIntPtr.
    /// SetManagedHandle and EnsureLockObject set it to null before calling StoreLockObject.
    /// </summary>
    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static void* managedObjectHandle;

    /// <summary>
    /// Nesting count for the lock object. EnsureLockObject raises it, and ReleaseLockDepth or
    /// ReleaseLockDepthOnly lowers it, calling FreeLockObject when it reaches 0. It restarts at 0 whenever a
    /// new lock object is created.
    /// </summary>
    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static int lockDepth;

    /// <summary>
    /// MethodImplOptions.Unmanaged with no DllImport means this method is implemented in unmanaged
    /// code, not resolved from a library export. NativeInitialize below is declared the same way.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static extern void* GetNativeImageBase();

    /// <summary>
    /// Imports whose EntryPoint is "#" followed by a number are bound by export ordinal, not by
    /// name. Renaming the C# method does not change which export is called, but changing the number
    /// does.
    /// </summary>
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static void NativeExit(int code) => System.Environment.Exit(code);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static extern void NativeInitialize();

    /// <summary>
    /// SelectDevice calls Sleep with 200 after every failed selection attempt. The argument is in
    /// milliseconds.
    /// </summary>
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static void Sleep(uint milliseconds) => System.Threading.Thread.Sleep((int)milliseconds);

    /// <summary>
    /// InitializeModule passes the stage message it reads from the context's GC handle, together
    /// with the caught exception, or null when the thrown object was not an Exception.
    /// </summary>
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static void ThrowModuleLoadException(string message, System.Exception innerException) => throw new System.Exception(message, innerException);

    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static void ThrowModuleLoadMessage(string message) => throw new System.Exception(message);

    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static void NativeTerminate() => DVDAuthoring.NativeTerminate();

    /// <summary>
    /// CompleteUnloadWithError passes the error that started the unload together with the one
    /// raised while undoing it, or null for a non-Exception throw.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("vbc_dvdwriter", EntryPoint = "#1117", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static extern void RaiseNestedException(System.Exception outerException, System.Exception innerException);

    /// <summary>
    /// RegisterUnloadEvents hands OnDomainUnload to this import.
    /// </summary>
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static void RegisterModuleUninitializer(System.EventHandler handler) { System.AppDomain.CurrentDomain.DomainUnload += handler; System.AppDomain.CurrentDomain.ProcessExit += handler; }

    [System.Runtime.InteropServices.DllImport("vbc_dvdwriter", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static extern void NativeCleanup();

    [System.Runtime.InteropServices.DllImport("vbc_dvdwriter", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static extern void NativeReset();

    /// <summary>
    /// ThisCall imports take the C++ object pointer as their first argument, passed as this. The
    /// buffer, wide-buffer and session imports below all follow that rule.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("vbc_dvdwriter", EntryPoint = "#1452", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.ThisCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static extern dm.NodeHeader* NextNode(dm.NodeHeader* node);

    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static NativeBuffer* AssignBuffer(NativeBuffer* target, NativeBuffer* source) { AssignText(&target->text, &target->length, GetBufferText(source), source->length); return target; }

    /// <summary>
    /// ReleaseOoHandle calls DestroyBuffer on the buffer at byte 12 of an OoHandle, and
    /// CopyOoHandle and InitOoHandle read that same buffer.
    /// </summary>
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static void DestroyBuffer(NativeBuffer* buffer) { NativeFree(buffer->text); buffer->text = null; buffer->length = 0; }

    /// <summary>
    /// GetNameBuffer, GetNameBufferB, GetOoBuffer and InitOoHandle get their text pointers from
    /// this call.
    /// </summary>
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static sbyte* GetBufferText(NativeBuffer* buffer) => buffer->text != null ? buffer->text : EmptyText;

    /// <summary>
    /// PushFreeNode gets its 8-byte list nodes from NativeAlloc. The deleting helpers further down
    /// return memory through NativeFree when bit 0 of their flags argument is set.
    /// </summary>
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static void* NativeAlloc(uint size) => (void*)System.Runtime.InteropServices.Marshal.AllocHGlobal((int)System.Math.Max(size, 1u));

    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static void NativeFree(void* memory) { if (memory != null) System.Runtime.InteropServices.Marshal.FreeHGlobal((System.IntPtr)memory); }

    /// <summary>
    /// InitializeModule calls this with the module context, after the failure message has been
    /// stored and vf incremented.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("vbc_dvdwriter", EntryPoint = "#1303", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static extern void RunNativeInitializer(void* context);

    /// <summary>
    /// DrainFreeList brackets its list walk with NativeLock and NativeUnlock on lock id 0.
    /// </summary>
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static void NativeLock(int lockId) => System.Threading.Monitor.Enter(CrtLock(lockId));

    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static void NativeUnlock(int lockId) => System.Threading.Monitor.Exit(CrtLock(lockId));

    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static DeviceSession* CopySession(DeviceSession* target, DeviceSession* source) { target->what = DuplicateText(source->what); return target; }

    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static void DestroySession(DeviceSession* session) { NativeFree(session->what); session->what = null; }

    /// <summary>
    /// InvokeIfSucceeded calls NativeAbort when RegisterExitCallback reports a nonzero result.
    /// </summary>
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static void NativeAbort() => System.Environment.FailFast("abort() was called");

    /// <summary>
    /// InitializeFirstTable and InitializeSecondTable store what this returns for their freshly
    /// allocated blocks.
    /// </summary>
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static void* EncodePointer(void* pointer) => (void*)((nint)pointer ^ PointerCookie);

    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static void* DecodePointer(void* pointer) => (void*)((nint)pointer ^ PointerCookie);

    [System.Runtime.InteropServices.DllImport("vbc_dvdwriter", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static extern void* GetNativeContext();

    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static int QueryDeviceStatus(DeviceStatus* status) => DVDAuthoring.QueryDeviceStatus(status);

    /// <summary>
    /// The StdCall device and project imports return an int status. SelectDevice, AddHpToQw and the
    /// ThrowIfFailed helpers treat 0 as success and turn any other code into AuthorScriptException.
    /// </summary>
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static int ReleaseDevice(DeviceContext* device) => DVDAuthoring.ReleaseDevice(device);

    /// <summary>
    /// SelectDevice wraps this call and retries it up to five times.
    /// </summary>
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static int SelectNativeDevice(uint index, DeviceContext* device) => DVDAuthoring.SelectNativeDevice(index, device);

    /// <summary>
    /// InitOoHandle stores this length plus one in the handle header.
    /// </summary>
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static uint GetBufferLength(NativeBuffer* buffer) => buffer->length;

    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static NativeBuffer* AssignBufferChars(NativeBuffer* buffer, uint count, sbyte character) { FillText(&buffer->text, &buffer->length, count, character); return buffer; }

    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static NativeBuffer* CopyBuffer(NativeBuffer* target, NativeBuffer* source) { *target = default(NativeBuffer); AssignText(&target->text, &target->length, GetBufferText(source), source->length); return target; }

    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static NativeCopyHelperTwo* CopyHelper(NativeCopyHelperTwo* target, NativeCopyHelperTwo* source) => target;

    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static sbyte* GetSessionName(DeviceSession* session) => session->what != null ? session->what : EmptyText;

    /// <summary>
    /// MarshalAs U1 passes a bool as a single byte. The same rule applies to SetDeviceState,
    /// AddQxTl and SetHpFlag.
    /// </summary>
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static int SetDeviceOption(DeviceContext* device, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool enabled) => DVDAuthoring.SetDeviceOption(device, enabled);

    [System.Runtime.InteropServices.DllImport("vbc_dvdwriter", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static extern int GetDevicePv(DeviceContext* device, pr.PvHandle* value);

    [System.Runtime.InteropServices.DllImport("vbc_dvdwriter", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static extern int ResetDevice(DeviceContext* device);

    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static int GetDeviceStrings(DeviceContext* device, PwHandle* first, PwHandle* second, PwHandle* third) => DVDAuthoring.GetDeviceStrings(device, first, second, third);

    [System.Runtime.InteropServices.DllImport("vbc_dvdwriter", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static extern int GetDeviceTable(DeviceContext* device, DeviceContext.HsTable* table);

    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static int GetDeviceCapacity(DeviceContext* device, ulong* capacity) => DVDAuthoring.GetDeviceCapacity(device, capacity);

    [System.Runtime.InteropServices.DllImport("vbc_dvdwriter", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static extern int GetDevicePu(DeviceContext* device, pr.PuHandle* value);

    [System.Runtime.InteropServices.DllImport("vbc_dvdwriter", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static extern int GetDeviceValue(DeviceContext* device, uint index, DeviceContext.HsValue* value);

    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static int GetDeviceCount(uint* count) => DVDAuthoring.GetDeviceCount(count);

    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static int GetDeviceName(DeviceContext* device, PwHandle* name) => DVDAuthoring.GetDeviceName(device, name);

    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static NativeBuffer* AssignBufferText(NativeBuffer* buffer, sbyte* text) { AssignText(&buffer->text, &buffer->length, text, (uint)StrLen(text)); return buffer; }

    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static int NativeStartup() => DVDAuthoring.NativeStartup();

    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static int SetNativeOption(uint option) => DVDAuthoring.SetNativeOption(option);

    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static int CompareText(sbyte* first, sbyte* second) { while (*first != 0 && *first == *second) { first++; second++; } return (byte)*first - (byte)*second; }

    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static int GetNativeText(uint length, sbyte* text) => DVDAuthoring.GetNativeText(length, text);

    [System.Runtime.InteropServices.DllImport("vbc_dvdwriter", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static extern int GetNativeVersion(uint* version);

    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static int FreeNativeString(PwHandle* text) => DVDAuthoring.FreeNativeString(text);

    [System.Runtime.InteropServices.DllImport("vbc_dvdwriter", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static extern int SetProjectPath(HpHandle* project, PwHandle* path);

    [System.Runtime.InteropServices.DllImport("vbc_dvdwriter", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static extern int SetDevicePath(DeviceContext* device, PwHandle* path);

    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static int ValidatePath(PwHandle* path) => DVDAuthoring.ValidatePath(path);

    [System.Runtime.InteropServices.DllImport("vbc_dvdwriter", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static extern void NativeRaise(void* pointer, int code);

    [System.Runtime.InteropServices.DllImport("vbc_dvdwriter", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static extern int NativeGetState();

    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static int RegisterExitCallback(void* callback) { nint f = (nint)callback; System.AppDomain.CurrentDomain.ProcessExit += (s, e) => ((delegate*<void>)f)(); return 0; }

    [System.Runtime.InteropServices.DllImport("vbc_dvdwriter", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static extern int NativeCompare(void* first, void* second);

    [System.Runtime.InteropServices.DllImport("vbc_dvdwriter", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static extern int NativeInvoke(void* target, void* argument, int flags, void* result);

    /// <summary>
    /// InitRl reads the wide buffer at byte 12 of an RlHandle through GetWideBufferLength and
    /// GetWideBufferText, and ReleaseRlHandle destroys it.
    /// </summary>
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static void DestroyWideBuffer(OvHandle* buffer) { NativeFree(buffer->text); buffer->text = null; buffer->length = 0; }

    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static uint GetWideBufferLength(OvHandle* buffer) => buffer->length;

    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static OvHandle* AssignWideText(OvHandle* buffer, char* text) { int n = 0; while (text[n] != 0) n++; AssignText(&buffer->text, &buffer->length, text, (uint)n); return buffer; }

    /// <summary>
    /// MarshalAs U2 passes the character as one 16-bit unit.
    /// </summary>
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static OvHandle* AssignWideChars(OvHandle* buffer, uint count, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U2)] char character) { FillText(&buffer->text, &buffer->length, count, character); return buffer; }

    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static char* GetWideBufferText(OvHandle* buffer) => buffer->text != null ? buffer->text : (char*)EmptyText;

    [System.Runtime.InteropServices.DllImport("vbc_dvdwriter", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static extern int NativeGetFlags();

    [System.Runtime.InteropServices.DllImport("vbc_dvdwriter", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static extern int QueryQx(QxHandle* handle, QxHandle.QxInner.QxInnerDeep kind, QxHandle.QxInner* value);

    [System.Runtime.InteropServices.DllImport("vbc_dvdwriter", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static extern int GetQxTi(QxHandle* handle, TiHandle* value);

    [System.Runtime.InteropServices.DllImport("vbc_dvdwriter", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static extern int AddQxTl(QxHandle* handle, TlHandle* value, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool first, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool second);

    [System.Runtime.InteropServices.DllImport("vbc_dvdwriter", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static extern int AddToTl(ToHandle* handle, TlHandle* value);

    [System.Runtime.InteropServices.DllImport("vbc_dvdwriter", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static extern int SetQxTi(QxHandle* handle, TiHandle* value);

    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static int RunHpOnDevice(HpHandle* project, DeviceContext* device, PwHandle* path) => DVDAuthoring.RunHpOnDevice(project, device, path);

    [System.Runtime.InteropServices.DllImport("vbc_dvdwriter", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static extern int SetDeviceState(DeviceContext* device, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool state);

    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static int GetHpRf(HpHandle* project, RfHandle* value) => DVDAuthoring.GetHpRf(project, value);

    [System.Runtime.InteropServices.DllImport("vbc_dvdwriter", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static extern int SetTrRf(TrHandle* handle, RfHandle* value);

    [System.Runtime.InteropServices.DllImport("vbc_dvdwriter", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static extern int GetTrRf(TrHandle* handle, RfHandle* value);

    [System.Runtime.InteropServices.DllImport("vbc_dvdwriter", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static extern int GetHpTr(HpHandle* project, TrHandle* value);

    [System.Runtime.InteropServices.DllImport("vbc_dvdwriter", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static extern int CopyRf(RfHandle* target, RfHandle* source);

    [System.Runtime.InteropServices.DllImport("vbc_dvdwriter", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static extern int SetRiRf(RiHandle* handle, RfHandle* value);

    [System.Runtime.InteropServices.DllImport("vbc_dvdwriter", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static extern int CreateHpQx(HpHandle* project, QxHandle.RbValue first, QxHandle.RcValue second);

    [System.Runtime.InteropServices.DllImport("vbc_dvdwriter", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static extern int ReleaseRr(RrItem* item);

    [System.Runtime.InteropServices.DllImport("vbc_dvdwriter", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static extern int GetToTs(ToHandle* handle, TsHandle* value);

    [System.Runtime.InteropServices.DllImport("vbc_dvdwriter", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static extern int LinkTi(TiHandle* handle, TlHandle* first, TlHandle* second, TsHandle* value);

    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static int AddTiTl(TiHandle* handle, TlHandle* value) => DVDAuthoring.AddTiTl(handle, value);

    [System.Runtime.InteropServices.DllImport("vbc_dvdwriter", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static extern int GetTiTj(TiHandle* handle, TiHandle.TiTj* value);

    /// <summary>
    /// The bool* argument points at a one-byte managed bool. Pointer arguments get no marshalling,
    /// so the value is written in place.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("vbc_dvdwriter", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static extern int GetTiFlag(TiHandle* handle, bool* flag);

    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static int GetTtItem(TtHandle* handle, uint index, TiHandle* item) => DVDAuthoring.GetTtItem(handle, index, item);

    [System.Runtime.InteropServices.DllImport("vbc_dvdwriter", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static extern int GetTtCount(TtHandle* handle, uint* count);

    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static int CreateRfTo(RfHandle* handle, ToHandle.ToTp kind, ToHandle* value) => DVDAuthoring.CreateRfTo(handle, kind, value);

    [System.Runtime.InteropServices.DllImport("vbc_dvdwriter", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static extern int CreateRfToAt(RfHandle* handle, ToHandle.ToTp kind, uint index, ToHandle* value);

    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static int AddHpRr(HpHandle* project, RrItem* item) => DVDAuthoring.AddHpRr(project, item);

    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static int GetHpTt(HpHandle* project, PwHandle* path, TtHandle* value) => DVDAuthoring.GetHpTt(project, path, value);

    [System.Runtime.InteropServices.DllImport("vbc_dvdwriter", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static extern int SetRiByte(RiHandle* handle, byte value);

    [System.Runtime.InteropServices.DllImport("vbc_dvdwriter", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static extern int GetQxRi(QxHandle* handle, TuHandle* key, RiHandle* value);

    [System.Runtime.InteropServices.DllImport("vbc_dvdwriter", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static extern int GetRfTv(RfHandle* handle, uint index, TvHandle* value);

    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static int ReleaseQx(QxHandle* handle) => DVDAuthoring.ReleaseQx(handle);

    [System.Runtime.InteropServices.DllImport("vbc_dvdwriter", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static extern int AddHpQx(HpHandle* project, QxHandle* handle);

    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static int SetHpFlag(HpHandle* project, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool flag) => DVDAuthoring.SetHpFlag(project, flag);

    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static int CreateHp(PwHandle* path, HpHandle.VideoStandard first, HpHandle.Callbacks second, HpHandle* project) => DVDAuthoring.CreateHp(path, first, second, project);

    /// <summary>
    /// The bounds and iterator checks further down report violations through this call.
    /// </summary>
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static void InvalidParameter() => throw new System.ArgumentException("Invalid parameter passed to a C runtime function.");

    [System.Runtime.InteropServices.DllImport("vbc_dvdwriter", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static extern void NativeFrCall(void* pointer, FrHandle* value);

    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static DeviceSession* CreateSession(DeviceSession* session) { session->what = null; return session; }

    [System.Security.SuppressUnmanagedCodeSecurity()]
    public static DeviceSession* CreateSessionFromText(DeviceSession* session, sbyte** text) { session->what = DuplicateText(*text); return session; }

    /// <summary>
    /// Returns false only when ace has all 32 bits set. Every other value, 0 and 1 included, yields
    /// true.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool HasAceValue()
    {
        return ace != 0xFFFFFFFF;
    }

    /// <summary>
    /// IsAceOne and IsAceZero test the two ace values that IsIdleState lets through as not idle.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsAceOne()
    {
        return ace == 1;
    }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsAceZero()
    {
        return ace == 0;
    }

    /// <summary>
    /// Applies the same all-bits-set test as HasAceValue, but to aby.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool HasAbyValue()
    {
        return aby != 0xFFFFFFFF;
    }

    /// <summary>
    /// Returns false only when aby has all bits set and ace is exactly 0 or 1. For example, ace=1
    /// with aby=0xFFFFFFFF gives false. ace=1 with aby=5 gives true, and ace=2 gives true whatever
    /// aby holds.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsIdleState()
    {
        return ace == 0xFFFFFFFF || aby != 0xFFFFFFFF || (ace != 1 && ace != 0);
    }

    /// <summary>
    /// Ignores pointer and always returns 0.
    /// </summary>
    internal static int KeepObjectAlive(void* pointer)
    {
        System.GC.KeepAlive(int.MaxValue);
        return 0;
    }

    /// <summary>
    /// True in two cases: IsDefaultDomain() holds while vc is false, or IsNonDefaultDomain() holds while ve is false and acb
    /// is 0. CleanupRuntime clears vc and ve, and clears acb only when vn was set, so afterwards
    /// the result rests on IsDefaultDomain, IsNonDefaultDomain and possibly a leftover acb.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool NeedsReinit()
    {
        return (IsDefaultDomain() && !vc) || (IsNonDefaultDomain() && !ve && 0 == acb);
    }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsVdSet()
    {
        return vd;
    }

    /// <summary>
    /// Each Reset or Clear method below writes one static from the block above and nothing else.
    /// None of them touches native state.
    /// </summary>
    internal static void ResetRegistrationCount()
    {
        registrationCount = 0;
    }

    internal static void ResetUnloadGuard()
    {
        unloadGuard = 0;
    }

    internal static void ClearInitialized()
    {
        isInitialized = false;
    }

    internal static void ResetTertiaryHandle()
    {
        tertiaryHandle = 0;
    }

    internal static void ResetSecondaryHandle()
    {
        secondaryHandle = 0;
    }

    internal static void ResetQuaternaryHandle()
    {
        quaternaryHandle = 0;
    }

    internal static void ResetPrimaryHandle()
    {
        primaryHandle = 0;
    }

    /// <summary>
    /// Stores the app-domain stage message in the context's GC handle before calling InitializeDefaultDomain. Any
    /// handler that later reads that slot, as InitializeModule's does, then reports this stage.
    /// </summary>
    internal static void FailInitAppDomain(ModuleContext* context)
    {
        SetGcHandleTarget((GcHandleSlot*)context, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        InitializeDefaultDomain();
    }

    /// <summary>
    /// Same pattern as FailInitAppDomain: it records the registration-stage message first, then
    /// hands OnDomainUnload to RegisterModuleUninitializer.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough()]
    internal static void RegisterUnloadEvents(ModuleContext* context)
    {
        SetGcHandleTarget((GcHandleSlot*)context, "The C++ module failed to load during registration for the unload events.\n");
        RegisterModuleUninitializer(new System.EventHandler(OnDomainUnload));
    }

    /// <summary>
    /// Thin wrapper over aea. CompleteUnloadWithError calls it where OnDomainUnload calls aea
    /// directly.
    /// </summary>
    internal static void ReleaseLoaderState()
    {
        aea();
    }

    /// <summary>
    /// Runs adx, then clears vc. NativeCleanup runs, and acb and vn are cleared, only when vn was
    /// set, so repeated calls invoke NativeCleanup at most once until vn is set again. ve is
    /// cleared either way, the context is ignored, and 0 is always returned.
    /// </summary>
    internal static int CleanupRuntime(void* context)
    {
        adx();
        vc = false;
        if (vn)
        {
            Module1.NativeCleanup();
            acb = 0;
            vn = false;
        }
        ve = false;
        return 0;
    }

    /// <summary>
    /// Proceeds only when registrationCount is nonzero and unloadGuard was 0. Interlocked.Exchange
    /// makes that test and the claim one atomic step, so concurrent unload notifications cannot
    /// both run the body. It then decrements vf atomically and calls aea. Only the call that brings
    /// vf to exactly 0 goes on to DrainFreeListOnLastUnload.
    /// </summary>
    [System.Runtime.ConstrainedExecution.PrePrepareMethod, System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
    internal static void OnDomainUnload(object sender, System.EventArgs e)
    {
        bool flag;
        if ((registrationCount != 0) && (0 == System.Threading.Interlocked.Exchange(ref unloadGuard, 1)))
        {
            flag = System.Threading.Interlocked.Decrement(ref vf) == 0;
            Module1.aea();
            if (flag)
            {
                Module1.DrainFreeListOnLastUnload();
            }
        }
    }

    /// <summary>
    /// Error-path counterpart of OnDomainUnload, without the registration and guard checks.
    /// InitializeModule uses it to undo its own vf increment after a failure. If the undo throws,
    /// the original error and the new one reach RaiseNestedException together; the second catch
    /// covers throws of non-Exception objects, for which null is passed.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough, System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
    internal static void CompleteUnloadWithError(ModuleContext* context, System.Exception error)
    {
        bool flag;
        try
        {
            flag = System.Threading.Interlocked.Decrement(ref vf) == 0;
            Module1.ReleaseLoaderState();
            if (flag)
            {
                Module1.DrainFreeListOnLastUnload();
            }
        }
        catch (System.Exception ex)
        {
            Module1.RaiseNestedException(error, ex);
        }
        catch
        {
            Module1.RaiseNestedException(error, null);
        }
    }

    /// <summary>
    /// Stores the generic load-failure message, increments vf, then runs RunNativeInitializer on
    /// the context. On failure it reads back whatever message the context's GC handle holds at that
    /// moment and throws it through ThrowModuleLoadException. A stage that overwrote the message,
    /// such as FailInitAppDomain or RegisterUnloadEvents, therefore decides the reported text.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough, System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
    internal static void InitializeModule(ModuleContext* context)
    {
        bool flag = false;
        System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            Module1.SetGcHandleTarget((GcHandleSlot*)context, "The C++ module failed to load.\n");
            // The increment sits in the finally of an empty try after PrepareConstrainedRegions,
            // so a thread abort cannot fall between the increment and setting flag. flag therefore
            // says exactly whether the increment happened.
            System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
            try { }
            finally
            {
                System.Threading.Interlocked.Increment(ref vf);
                flag = true;
            }
            Module1.RunNativeInitializer(context);
        }
        catch (System.Exception ex)
        {
            // If SetGcHandleTarget failed before the increment, skipping CompleteUnloadWithError
            // keeps vf from being decremented without a matching increment.
            if (flag)
            {
                Module1.CompleteUnloadWithError(context, ex);
            }
            Module1.ThrowModuleLoadException(Module1.GetGcHandleTarget((GcHandleSlot*)context), ex);
        }
        catch
        {
            if (flag)
            {
                Module1.CompleteUnloadWithError(context, null);
            }
            Module1.ThrowModuleLoadException(Module1.GetGcHandleTarget((GcHandleSlot*)context), null);
        }
    }

    /// <summary>
    /// Allocates a GC handle into the context's first 4 bytes and returns the same pointer, so the
    /// call can stand in for a constructor. It must be paired with DestroyModuleHandle, and it must
    /// run before any SetGcHandleTarget stores a stage message in that slot.
    /// </summary>
    internal static ModuleContext* CreateModuleHandle(ModuleContext* context)
    {
        Module1.AllocGcHandle((GcHandleSlot*)context);
        return context;
    }

    internal static void DestroyModuleHandle(ModuleContext* context)
    {
        Module1.FreeGcHandle((GcHandleSlot*)context);
    }

    /// <summary>
    /// Allocates a normal-strength GCHandle with no target and stores its value as a 4-byte int in
    /// the slot. Pointers and handles throughout this code are kept in 4-byte fields, which is why
    /// every layout here steps by 4 bytes.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough()]
    internal static GcHandleSlot* AllocGcHandle(GcHandleSlot* slot)
    {
        System.IntPtr ptr = (System.IntPtr)System.Runtime.InteropServices.GCHandle.Alloc(null);
        *(int*)slot = (int)ptr.ToPointer();
        return slot;
    }

    /// <summary>
    /// Frees the GCHandle and writes 0 back, so the slot no longer holds the freed handle value. On
    /// a slot that already holds 0, GCHandle.Free throws InvalidOperationException.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough()]
    internal static void FreeGcHandle(GcHandleSlot* slot)
    {
        System.IntPtr value = new System.IntPtr(*(int*)slot);
        System.Runtime.InteropServices.GCHandle gCHandle = (System.Runtime.InteropServices.GCHandle)value;
        gCHandle.Free();
        *(int*)slot = 0;
    }

    /// <summary>
    /// Replaces the handle's target with message and returns the slot. The string stays reachable
    /// through the handle until the next SetGcHandleTarget or FreeGcHandle.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough()]
    internal static GcHandleSlot* SetGcHandleTarget(GcHandleSlot* slot, string message)
    {
        System.IntPtr value = new System.IntPtr(*(int*)slot);
        System.Runtime.InteropServices.GCHandle gCHandle = (System.Runtime.InteropServices.GCHandle)value;
        gCHandle.Target = message;
        return slot;
    }

    /// <summary>
    /// Reads the target back as a string. It returns null while no message has been stored yet.
    /// </summary>
    internal static string GetGcHandleTarget(GcHandleSlot* slot)
    {
        System.IntPtr value = new System.IntPtr(*(int*)slot);
        System.Runtime.InteropServices.GCHandle gCHandle = (System.Runtime.InteropServices.GCHandle)value;
        return (string)gCHandle.Target;
    }

    /// <summary>
    /// Copies nothing from source and just returns target. AssignFkHandle, AssignRw, AssignSa and
    /// AssignSi further down behave the same way.
    /// </summary>
    [System.Runtime.CompilerServices.SpecialName]
    internal static NativeRef* AssignNativeRef(NativeRef* target, NativeRef* source)
    {
        return target;
    }

    /// <summary>
    /// Returns the text pointer of the NativeBuffer at byte offset 12 of source. NameSourceB in
    /// GetNameBufferB uses the same offset.
    /// </summary>
    internal static sbyte* GetNameBuffer(NameSource* source)
    {
        return Module1.GetBufferText((NativeBuffer*)((nint)source + 12));
    }

    internal static sbyte* GetNameBufferB(NameSourceB* source)
    {
        return Module1.GetBufferText((NativeBuffer*)((nint)source + 12));
    }

    /// <summary>
    /// Registers function through RegisterExitCallback. A nonzero result counts as failure and ends
    /// in NativeAbort. The method never calls function itself.
    /// </summary>
    internal static void InvokeIfSucceeded(delegate*<void> function)
    {
        if (0 != Module1.RegisterExitCallback((void*)function))
        {
            Module1.NativeAbort();
        }
    }

    /// <summary>
    /// Writes next at offset 0 and header at offset 4 of an 8-byte node. PushFreeNode builds the
    /// same layout inline, and DrainFreeList walks it.
    /// </summary>
    internal static FreeNode* InitLinkNode(FreeNode* node, FreeNode* next, dm.NodeHeader* header)
    {
        *(int*)node = (int)next;
        *(int*)((nint)node + 4) = (int)header;
        return node;
    }

    /// <summary>
    /// Pops and frees every node on the xj list while holding native lock 0. The lock is taken in
    /// the finally of an empty try, so the lock call and the flag assignment cannot be split by a
    /// thread abort. The outer finally unlocks only if the lock was actually taken.
    /// </summary>
    internal static void DrainFreeList()
    {
        bool flag = false;
        int lockId = 0;
        System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
            try { }
            finally
            {
                Module1.NativeLock(lockId);
                flag = true;
            }
            // Each node's next pointer at offset 0 is read before FreeNode returns that node's
            // memory through NativeFree.
            while (xj != null)
            {
                FreeNode* node = (FreeNode*)xj;
                xj = (FreeNode*)*(int*)node;
                Module1.FreeNode(node, 1u);
            }
        }
        finally
        {
            if (flag)
            {
                Module1.NativeUnlock(lockId);
            }
        }
    }

    /// <summary>
    /// Runs DestroyFreeNode on the node, then frees its memory only when bit 0 of flags is set; other bits are
    /// ignored. The returned address is the same pointer, so after a free it must not be
    /// dereferenced.
    /// </summary>
    internal static void* FreeNode(FreeNode* node, uint flags)
    {
        Module1.DestroyFreeNode(node);
        if ((flags & 1u) != 0)
        {
            Module1.NativeFree((void*)node);
        }
        return (void*)node;
    }

    /// <summary>
    /// Prepends a node that records header to the xj list. Whenever the list is found empty, it
    /// first registers DrainFreeList for exit through InvokeIfSucceeded, so the drain is scheduled
    /// before the first node exists.
    /// </summary>
    internal static void PushFreeNode(dm.NodeHeader* header)
    {
        if (xj == null)
        {
            Module1.InvokeIfSucceeded((delegate*<void>)(&DrainFreeList));
        }
        // The node holds the previous head at offset 0 and header at offset 4.
        FreeNode* node = (FreeNode*)Module1.NativeAlloc(8u);
        bool flag = false;
        FreeNode* created;
        try
        {
            if (node != null)
            {
                *(int*)node = (int)xj;
                *(int*)((nint)node + 4) = (int)header;
                created = node;
                flag = true;
            }
            else
            {
                created = null;
                flag = true;
            }
        }
        finally
        {
            // flag is set on both branches of the try, so the finally frees the node only when an
            // exception leaves the try before either assignment.
            if (!flag)
            {
                Module1.NativeFree((void*)node);
            }
        }
        xj = created;
    }

    [System.Runtime.CompilerServices.SpecialName]
    internal static NativeCopyHelperOne* AssignFkHandle(NativeCopyHelperOne* target, NativeCopyHelperOne* source)
    {
        return target;
    }

    /// <summary>
    /// Turns the stored pointer back into its GCHandle with FromIntPtr and returns it boxed, since
    /// GCHandle is a struct. A null pointer gives null.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough()]
    internal static System.ValueType GetManagedHandleObject()
    {
        if (null != managedObjectHandle)
        {
            System.IntPtr value = new System.IntPtr(managedObjectHandle);
            return (System.ValueType)System.Runtime.InteropServices.GCHandle.FromIntPtr(value);
        }
        return null;
    }

    /// <summary>
    /// Sets managedObjectHandle to null first and then passes value to StoreLockObject.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough()]
    internal static void SetManagedHandle(object value)
    {
        managedObjectHandle = null;
        Module1.StoreLockObject(value);
    }

    /// <summary>
    /// The lock object is whatever GetLockObject returns; null means no lock object exists yet.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough()]
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool HasLockObject()
    {
        return null != Module1.GetLockObject();
    }

    /// <summary>
    /// Creates the lock object on first use and starts the nesting count at 0, then counts this
    /// caller. Every call must be matched by ReleaseLockDepth or ReleaseLockDepthOnly, and FreeLockObject runs
    /// when the count returns to 0. For example, two nested calls leave lockDepth at 2; the first
    /// release brings it to 1, and only the second runs FreeLockObject.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough()]
    internal static void EnsureLockObject()
    {
        if (!Module1.HasLockObject())
        {
            object lockObject = new object();
            managedObjectHandle = null;
            Module1.StoreLockObject(lockObject);
            lockDepth = 0;
        }
        lockDepth++;
    }

    /// <summary>
    /// Decrements the nesting count and runs FreeLockObject once it reaches 0. An extra release with no
    /// matching EnsureLockObject drives the count below 0, and FreeLockObject then does not run at the next 0
    /// crossing until the count climbs back.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough()]
    internal static void ReleaseLockDepth()
    {
        lockDepth--;
        if (0 == lockDepth)
        {
            Module1.FreeLockObject();
        }
    }

    /// <summary>
    /// Enter and Exit assume the lock object exists. Monitor.Enter and Monitor.Exit throw
    /// ArgumentNullException when GetLockObject returns null, so use TryEnterLock when that is not certain.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough()]
    internal static void EnterLock()
    {
        System.Threading.Monitor.Enter(Module1.GetLockObject());
    }

    [System.Diagnostics.DebuggerStepThrough()]
    internal static void ExitLock()
    {
        System.Threading.Monitor.Exit(Module1.GetLockObject());
    }

    /// <summary>
    /// Enters the monitor only when a lock object exists, and reports whether it did so the caller
    /// knows whether an exit is owed.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough()]
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool TryEnterLock()
    {
        bool result = false;
        if (Module1.HasLockObject())
        {
            System.Threading.Monitor.Enter(Module1.GetLockObject());
            result = true;
        }
        return result;
    }

    /// <summary>
    /// Checks only that a lock object exists, not that this thread holds it. Monitor.Exit throws
    /// SynchronizationLockException when the thread does not hold it.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough()]
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool TryExitLock()
    {
        bool result = false;
        if (Module1.HasLockObject())
        {
            System.Threading.Monitor.Exit(Module1.GetLockObject());
            result = true;
        }
        return result;
    }

    /// <summary>
    /// Raises the nesting count, creating the lock if needed, then reports whether a lock object
    /// now exists. The table initializers allocate only when this returns true.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough()]
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool EnsureAndCheckLock()
    {
        Module1.EnsureLockObject();
        return Module1.HasLockObject();
    }

    /// <summary>
    /// Performs the same decrement-and-FreeLockObject step as ReleaseLockDepth.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough()]
    internal static void ReleaseLockDepthOnly()
    {
        lockDepth--;
        if (0 == lockDepth)
        {
            Module1.FreeLockObject();
        }
    }

    /// <summary>
    /// Allocates a 128-byte unmanaged block, which holds 32 four-byte entries. It stores the
    /// EncodePointer form of the block in yz and za and the entry count in yx. It returns 1 only
    /// when the lock check passes; otherwise nothing is allocated and 0 comes back. The nesting
    /// count raised by EnsureAndCheckLock stays raised after the call.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough()]
    internal static int InitializeFirstTable()
    {
        bool expected = true;
        int result = 0;
        if (Module1.EnsureAndCheckLock() == expected)
        {
            System.IntPtr ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(128);
            yz = (void**)Module1.EncodePointer(ptr.ToPointer());
            za = yz;
            yx = 32u;
            result = 1;
        }
        return result;
    }

    /// <summary>
    /// Performs the same allocation as InitializeFirstTable, but into primaryFuncTable,
    /// secondaryFuncTable and bufferSize. It returns 1 even when no lock object exists and nothing
    /// was allocated, so the result says nothing about whether the tables are set.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough()]
    internal static int InitializeSecondTable()
    {
        bool expected = true;
        if (Module1.EnsureAndCheckLock() == expected)
        {
            System.IntPtr ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(128);
            primaryFuncTable = (void**)Module1.EncodePointer(ptr.ToPointer());
            secondaryFuncTable = primaryFuncTable;
            bufferSize = 32u;
        }
        return 1;
    }

    /// <summary>
    /// Module handle of the module that defines HoType. ResolveFunctionPointer resolves its tokens
    /// against it.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough()]
    internal static System.ModuleHandle GetModuleHandle()
    {
        return typeof(HoType).Module.ModuleHandle;
    }

    /// <summary>
    /// Treats the numeric value of function as a metadata method token in that module, resolves it
    /// to a RuntimeMethodHandle, and returns the native entry point the runtime reports for it. A
    /// value that is not a valid method token there makes ResolveMethodHandle throw.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough()]
    internal static delegate*<void*> ResolveFunctionPointer(delegate*<void*> function)
    {
        System.IntPtr value = Module1.GetModuleHandle().ResolveMethodHandle((int)(void*)function).GetFunctionPointer();
        return (delegate*<void*>)value.ToPointer();
    }

    /// <summary>
    /// Tries SelectNativeDevice up to five times, stopping at the first zero result. Each failure
    /// prints the zero-based attempt number and sleeps 200 ms, the fifth included, so a device that
    /// never answers costs about one second of sleeping before AuthorScriptException is thrown with
    /// the last code. For example, failures on attempts 0 and 1 and success on attempt 2 print "#0"
    /// and "#1" and return after 400 ms.
    /// </summary>
    internal static DeviceHandle* SelectDevice(DeviceHandle* device, uint index)
    {
        int result = default(int);
        // result always holds the latest return code, so the check after the loop sees success
        // only if some attempt returned 0.
        for (int i = 0; i < 5; i++)
        {
            result = Module1.SelectNativeDevice(index, (DeviceContext*)device);
            if (0 == result)
            {
                break;
            }
            int attempt = i;
            global::melvimex.Debug.Print("AS_SelectDevice failed #" + attempt.ToString());
            Module1.Sleep(200u);
        }
        if (0 != result)
        {
            throw new global::melvimex.DVDWriter.AuthorScriptException(result);
        }
        return device;
    }

    /// <summary>
    /// A DeviceHandle whose handle field is 0 holds no device, so ReleaseDevice is skipped and
    /// disposal does nothing.
    /// </summary>
    internal static void DisposeDevice(DeviceHandle* device)
    {
        if (0 != *(nint*)device)
        {
            Module1.ReleaseDevice((DeviceContext*)device);
        }
    }

    /// <summary>
    /// The handle is passed to native calls as the context itself, with no offset applied.
    /// CopyDevice and DisposeDevice rely on the same identity.
    /// </summary>
    internal static DeviceContext* GetDeviceContext(DeviceHandle* device)
    {
        DeviceContext* result = (DeviceContext*)device;
        return result;
    }

    /// <summary>
    /// Copies through CopyDeviceContext with both sides viewed as DeviceContext.
    /// </summary>
    internal static void CopyDevice(DeviceHandle* target, DeviceHandle* source)
    {
        Module1.CopyDeviceContext((DeviceContext*)target, (DeviceContext*)source);
    }

    /// <summary>
    /// An OoHandle keeps its NativeBuffer at byte 12, after the three 4-byte header fields that
    /// InitOoHandle fills. Only that buffer is destroyed here.
    /// </summary>
    internal static void ReleaseOoHandle(OoHandle* handle)
    {
        Module1.DestroyBuffer((NativeBuffer*)((nint)handle + 12));
    }

    /// <summary>
    /// Disposes the device, then frees its memory when bit 0 of flags is set. ReleasePbHandle
    /// passes 1, so both steps happen.
    /// </summary>
    internal static void* FreeDeviceMemory(DeviceHandle* device, uint flags)
    {
        Module1.DisposeDevice(device);
        if ((flags & 1u) != 0)
        {
            Module1.NativeFree((void*)device);
        }
        void* pointer = (void*)device;
        return pointer;
    }

    /// <summary>
    /// Copies the source buffer into the target's buffer, then reruns InitOoHandle on the target.
    /// Without that step the target's header would still hold its old cached length and text
    /// pointer, not values describing its new buffer contents.
    /// </summary>
    internal static OoHandle* CopyOoHandle(OoHandle* target, OoHandle* source)
    {
        Module1.CopyBuffer((NativeBuffer*)((nint)target + 12), (NativeBuffer*)((nint)source + 12));
        Module1.InitOoHandle(target);
        OoHandle* pointer = target;
        return pointer;
    }

    /// <summary>
    /// Returns the live text pointer of the buffer at byte 12, not the cached copy at offset 8.
    /// </summary>
    internal static sbyte* GetOoBuffer(OoHandle* handle)
    {
        return Module1.GetBufferText((NativeBuffer*)((nint)handle + 12));
    }

    /// <summary>
    /// A PbHandle is one 4-byte slot that owns a DeviceHandle pointer. Storing a new pointer
    /// overwrites the old one without releasing it.
    /// </summary>
    internal static PbHandle* SetPbDevice(PbHandle* holder, DeviceHandle* device)
    {
        *(int*)holder = (int)device;
        return holder;
    }

    /// <summary>
    /// Frees the held device, including its memory, when the slot is non-null. The slot itself is
    /// not cleared.
    /// </summary>
    internal static void ReleasePbHandle(PbHandle* holder)
    {
        DeviceHandle* device = (DeviceHandle*)*(int*)holder;
        if (device != null)
        {
            Module1.FreeDeviceMemory(device, 1u);
        }
    }

    /// <summary>
    /// Unlike TakePbDevice, GetPbDevice and PeekPbDevice leave ownership with the holder, so
    /// ReleasePbHandle still frees the device later.
    /// </summary>
    internal static DeviceHandle* GetPbDevice(PbHandle* holder)
    {
        DeviceHandle* result = Module1.PeekPbDevice(holder);
        return result;
    }

    /// <summary>
    /// Hands ownership to the caller. Because the slot is zeroed, a later ReleasePbHandle finds
    /// null and frees nothing.
    /// </summary>
    internal static DeviceHandle* TakePbDevice(PbHandle* holder)
    {
        DeviceHandle* result;
        DeviceHandle* device = (DeviceHandle*)*(int*)holder;
        *(int*)holder = 0;
        result = device;
        return result;
    }

    /// <summary>
    /// Fills the three header fields from the buffer at byte 12: 1 at offset 0, the buffer length
    /// plus one at offset 4, and the text pointer at offset 8. Offsets 4 and 8 are snapshots and
    /// must be refreshed whenever the buffer changes. For example, a buffer of length 5 stores 6 at
    /// offset 4.
    /// </summary>
    internal static void InitOoHandle(OoHandle* handle)
    {
        *(int*)handle = 1;
        *(int*)((nint)handle + 4) = (int)Module1.GetBufferLength((NativeBuffer*)((nint)handle + 12)) + 1;
        *(int*)((nint)handle + 8) = (int)Module1.GetBufferText((NativeBuffer*)((nint)handle + 12));
    }

    internal static DeviceHandle* PeekPbDevice(PbHandle* holder)
    {
        DeviceHandle* result = (DeviceHandle*)*(int*)holder;
        return result;
    }

    /// <summary>
    /// Copies text into unmanaged memory as ANSI with StringToHGlobalAnsi and stores the pointer in
    /// the handle's first 4 bytes. A null text stores 0. Release it exactly once with
    /// FreeAnsiString.
    /// </summary>
    internal static AnsiHandle* AllocAnsiString(AnsiHandle* handle, string text)
    {
        System.IntPtr ptr = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text);
        *(int*)handle = (int)ptr.ToPointer();
        return handle;
    }

    /// <summary>
    /// Frees the stored block. The handle is not cleared afterwards, so the pointer it still holds
    /// must not be used again.
    /// </summary>
    internal static void FreeAnsiString(AnsiHandle* handle)
    {
        System.IntPtr value = new System.IntPtr(*(int*)handle);
        System.Runtime.InteropServices.Marshal.FreeHGlobal(value);
    }

    /// <summary>
    /// Returns the stored pointer without copying; it is usable until FreeAnsiString runs.
    /// </summary>
    internal static sbyte* GetAnsiString(AnsiHandle* handle)
    {
        sbyte* result = (sbyte*)*(int*)handle;
        return result;
    }

    /// <summary>
    /// Looks for PX.dll in three places in order and stops at the first hit: the "PX Storage
    /// Engine" folder under Common Program Files, the app domain's base directory, then the system
    /// folder. Only file existence is tested, so a DLL that is present but cannot load still
    /// counts. The paths are rebuilt on every call.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsPxEngineInstalled()
    {
        string path = null;
        string path2 = null;
        path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonProgramFiles);
        bool result;
        if (System.IO.File.Exists(System.IO.Path.Combine(path, "PX Storage Engine\\PX.dll")))
        {
            result = true;
        }
        else if (System.IO.File.Exists(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "PX.dll")))
        {
            result = true;
        }
        else
        {
            path2 = System.Environment.GetFolderPath(System.Environment.SpecialFolder.System);
            result = System.IO.File.Exists(System.IO.Path.Combine(path2, "PX.dll"));
        }
        return result;
    }

    /// <summary>
    /// Zero means success; any other code becomes AuthorScriptException carrying that code. The two
    /// variants below also pass the device or project the failing call was made on.
    /// </summary>
    internal static void ThrowIfFailed(int code)
    {
        if (0 != code)
        {
            throw new global::melvimex.DVDWriter.AuthorScriptException(code);
        }
    }

    internal static void ThrowIfFailedWithDevice(int code, DeviceContext* device)
    {
        if (0 != code)
        {
            throw new global::melvimex.DVDWriter.AuthorScriptException(code, device);
        }
    }

    internal static void ThrowIfFailedWithHp(int code, HpHandle* project)
    {
        if (0 != code)
        {
            throw new global::melvimex.DVDWriter.AuthorScriptException(code, project);
        }
    }

    /// <summary>
    /// Maps a menu-template overlay onto the writer's overlay by copying the image file and every
    /// color set, index for index, with its three colors in the same order. A null source gives
    /// null, while a non-null source whose Colors is null throws at the Length read. For example, a
    /// source with two color sets yields a Colors array of length 2.
    /// </summary>
    internal static global::melvimex.DVDWriter.Writer.Overlay ConvertOverlay(global::melvimex.DiscCreator.MenuTemplate.Overlay source)
    {
        global::melvimex.DVDWriter.Writer.Overlay result;

        if (null == source)
        {
            result = null;
        }
        else
        {
            global::melvimex.DVDWriter.Writer.Overlay overlay = new global::melvimex.DVDWriter.Writer.Overlay();
            overlay.ImageFile = source.File;
            overlay.Colors = new global::melvimex.DVDWriter.Writer.Overlay.ColorSet[source.Colors.Length];
            int num = 0;
            // The bound comes from the new array, which was sized from the source, so both arrays
            // are indexed alike.
            int num2 = overlay.Colors.Length;
            while (num < num2)
            {
                // ColorSet is a struct here; each entry starts from its default value, so fields
                // other than Color1 to Color3 stay at their defaults.
                global::melvimex.DVDWriter.Writer.Overlay.ColorSet colorSet = default(global::melvimex.DVDWriter.Writer.Overlay.ColorSet);
                colorSet.Color1 = source.Colors[num].color1;
                colorSet.Color2 = source.Colors[num].color2;
                colorSet.Color3 = source.Colors[num].color3;
                overlay.Colors[num] = colorSet;
                num++;
            }
            result = overlay;
        }
        return result;
    }

    /// <summary>
    /// Copies only Bounds and OverlayColorIndex. Every other Writer.Button field keeps its default
    /// value.
    /// </summary>
    internal static global::melvimex.DVDWriter.Writer.Button ConvertButton(global::melvimex.DiscCreator.MenuTemplate.Button source)
    {
        global::melvimex.DVDWriter.Writer.Button result = default(global::melvimex.DVDWriter.Writer.Button);
        global::melvimex.DVDWriter.Writer.Button button = default(global::melvimex.DVDWriter.Writer.Button);
        System.Drawing.Rectangle rectangle = source.Bounds;
        button.Bounds = rectangle;
        button.OverlayColorIndex = source.OverlayColorIndex;
        result = button;
        return result;
    }

    /// <summary>
    /// Reuses ConvertButton and attaches movieIndex unchanged. No range check is made against the
    /// available movies.
    /// </summary>
    internal static global::melvimex.DVDWriter.Writer.ChapterButton ConvertChapterButton(global::melvimex.DiscCreator.MenuTemplate.Button source, int movieIndex)
    {
        global::melvimex.DVDWriter.Writer.ChapterButton result = default(global::melvimex.DVDWriter.Writer.ChapterButton);
        global::melvimex.DVDWriter.Writer.ChapterButton chapterButton = default(global::melvimex.DVDWriter.Writer.ChapterButton);
        global::melvimex.DVDWriter.Writer.Button button = Module1.ConvertButton(source);
        chapterButton.button = button;
        chapterButton.movieIndex = movieIndex;
        result = chapterButton;
        return result;
    }

    /// <summary>
    /// UTF-16 counterpart of AllocAnsiString, built on StringToHGlobalUni. The same ownership rule
    /// applies: free it once with FreeUnicodeString, and a null text stores 0.
    /// </summary>
    internal static UnicodeHandle* AllocUnicodeString(UnicodeHandle* handle, string text)
    {
        System.IntPtr ptr = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(text);
        *(nint*)handle = (nint)ptr;
        return handle;
    }

    internal static void FreeUnicodeString(UnicodeHandle* handle)
    {
        System.IntPtr value = new System.IntPtr(*(nint*)handle);
        System.Runtime.InteropServices.Marshal.FreeHGlobal(value);
    }

    /// <summary>
    /// Returns the stored pointer without copying; it is usable until FreeUnicodeString runs.
    /// </summary>
    internal static char* GetUnicodeString(UnicodeHandle* handle)
    {
        char* result = (char*)*(nint*)handle;
        return result;
    }

    /// <summary>
    /// Ignores size and returns pointer unchanged. AssignSgPointer uses it and then tests the
    /// result for null.
    /// </summary>
    internal static void* SelectVoidPointer(uint size, void* pointer)
    {
        void* result = pointer;
        return result;
    }

    internal static void NoOpCopyPointers(void* target, void* source)
    {
    }

    /// <summary>
    /// A CuHandle holds one 4-byte pointer to a NativeRef. SetCuPointer and GetCuPointer write and
    /// read it without taking ownership.
    /// </summary>
    internal static CuHandle* SetCuPointer(CuHandle* handle, NativeRef* value)
    {
        *(int*)handle = (int)value;
        return handle;
    }

    internal static NativeRef* GetCuPointer(CuHandle* handle)
    {
        NativeRef* result = (NativeRef*)*(int*)handle;
        return result;
    }

    internal static NativeRef* IdentityNativeRef(NativeRef* value)
    {
        return value;
    }

    internal static void NoOpNativeRef(NativeRef* value)
    {
    }

    /// <summary>
    /// An FzHandle is one 4-byte value that serves as the owner field of the iterator-style handles
    /// below; 0 means unbound. Every iterator operation first checks FzIsNonZero.
    /// </summary>
    internal static FzHandle* ClearFzHandle(FzHandle* handle)
    {
        *(int*)handle = 0;
        return handle;
    }

    /// <summary>
    /// Stores the first 4 bytes found at value, not the address of value itself. InitQh and
    /// SetQjValue pass the tree or vector here, so the iterator's owner field holds that object's
    /// first word.
    /// </summary>
    internal static void SetFzValue(FzHandle* handle, NativeRef* value)
    {
        *(int*)handle = *(int*)value;
    }

    /// <summary>
    /// Compares the two stored 4-byte values. The iterator comparisons use it to require that both
    /// sides come from the same owner.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool FzEquals(FzHandle* first, FzHandle* second)
    {
        bool result = *(int*)first == *(int*)second;
        return result;
    }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool FzIsNonZero(FzHandle* handle)
    {
        bool result = 0 != *(int*)handle;
        return result;
    }

    /// <summary>
    /// Always returns null; handle and tag are unused.
    /// </summary>
    internal static void* GetNrNull(NrHandle* handle, NsHandle* tag)
    {
        void* result = null;
        return result;
    }

    /// <summary>
    /// Reads the pointer kept at byte 4 of the NrHandle. InitTfHandle uses it to find the QwHandle
    /// it releases.
    /// </summary>
    internal static void* GetNrPointer(NrHandle* handle)
    {
        void* result = (void*)*(int*)((nint)handle + 4);
        return result;
    }

    internal static void NoOpVoidPointers(void* first, void* second)
    {
    }

    /// <summary>
    /// Writes 1 at offset 0 and the double at offset 8. Bytes 4 to 7 are not written.
    /// </summary>
    internal static PyHandle* SetPyDouble(PyHandle* handle, double value)
    {
        *(int*)handle = 1;
        *(double*)((nint)handle + 8) = value;
        return handle;
    }

    /// <summary>
    /// Calls SetHpFlag with true on the same address viewed as a project. The returned status is
    /// discarded.
    /// </summary>
    internal static void SetQvTrue(QvHandle* handle)
    {
        Module1.SetHpFlag((HpHandle*)handle, true);
    }

    internal static HpHandle* CastQvToHp(QvHandle* handle)
    {
        HpHandle* result = (HpHandle*)handle;
        return result;
    }

    /// <summary>
    /// Adds the QxHandle that this QwHandle is to project, and throws AuthorScriptException with
    /// the project on a nonzero status. On success it returns the same handle.
    /// </summary>
    internal static QwHandle* AddHpToQw(QwHandle* handle, HpHandle* project)
    {
        Module1.ThrowIfFailedWithHp(Module1.AddHpQx(project, (QxHandle*)handle), project);
        return handle;
    }

    /// <summary>
    /// ReleaseQx runs on the handle viewed as a QxHandle; its status is discarded.
    /// </summary>
    internal static void ReleaseQwHandle(QwHandle* handle)
    {
        Module1.ReleaseQx((QxHandle*)handle);
    }

    internal static QxHandle* CastQwToQx(QwHandle* handle)
    {
        QxHandle* result = (QxHandle*)handle;
        return result;
    }

    /// <summary>
    /// Starting state for ComputeSmoothedValue: step 0 at offset 0, restart counter 0 at offset 4,
    /// and last progress 1.0 at offset 8.
    /// </summary>
    internal static RdState* ResetRdState(RdState* state)
    {
        *(int*)state = 0;
        *(int*)((nint)state + 4) = 0;
        *(double*)((nint)state + 8) = 1.0;
        return state;
    }

    /// <summary>
    /// Maps per-step progress onto an overall fraction for stepCount steps numbered from 1, each
    /// owning a 1/stepCount slice. With restart counter k and w = (2/3)^k, (1-w)/stepCount of the
    /// slice is treated as already filled and progress covers the next w/(3·stepCount). On the
    /// first pass progress covers only the first third of the slice. Each restart raises the base
    /// by exactly what a finished pass would have added, so with progress in 0..1 the output does
    /// not fall on a restart and stays inside the slice.
    /// </summary>
    internal static double ComputeSmoothedValue(RdState* state, double progress, uint step, uint stepCount)
    {
        double weight;
        double remainder;
        double partial;
        double result;
        // A new step number resets the counter, while a lower progress on the same step counts as
        // a restart. After ResetRdState the stored step is 0, so the first call with any step from
        // 1 resets the counter.
        if (*(int*)state != (int)step)
        {
            *(int*)state = (int)step;
            *(int*)((nint)state + 4) = 0;
        }
        else if (progress < *(double*)((nint)state + 8))
        {
            *(int*)((nint)state + 4) = *(int*)((nint)state + 4) + 1;
        }
        *(double*)((nint)state + 8) = progress;
        // Worked example with stepCount 4 and step 2: progress 0.9 at k=0 gives 0.25 + 0 + 0.9/12
        // = 0.325. If the next call reports 0.1, k becomes 1 and w = 2/3, giving 0.25 + (1/3)/4 +
        // 0.1·(2/3)/12 ≈ 0.3389. A stepCount of 0 makes these double divisions produce infinity or
        // NaN rather than throw.
        double completed = (step - 1.0) / stepCount;
        weight = global::System.Math.Pow(0.6666666666666666, (uint)(*(int*)((nint)state + 4)));
        remainder = (1.0 - weight) / stepCount;
        partial = progress * weight / 3.0 / stepCount;
        result = completed + remainder + partial;
        return result;
    }

    /// <summary>
    /// Lays out a ReHandle: the source pointer at 0, a 0 at 8, and an RhHandle at 16 that InitRhHandle sets
    /// up. DisposeReHandle releases that RhHandle again.
    /// </summary>
    internal static ReHandle* InitReHandle(ReHandle* handle, RfHandle* source)
    {
        *(nint*)handle = (nint)source;
        *(int*)((nint)handle + 8) = 0;
        Module1.InitRhHandle((RhHandle*)((nint)handle + 16));
        return handle;
    }

    /// <summary>
    /// Packs red, green and blue as 0xRRGGBB and drops alpha. For example, R=255, G=128, B=0 gives
    /// 0xFF8000, which is 16744448.
    /// </summary>
    internal static int ColorToRgb(global::System.Drawing.Color color)
    {
        int result = (color.R << 16) | (color.G << 8) | color.B;
        return result;
    }

    /// <summary>
    /// Releases through DestroyQf, treating the handle's memory as a QfTree.
    /// </summary>
    internal static void ReleaseRhHandle(RhHandle* handle)
    {
        Module1.DestroyQf((QfTree*)handle);
    }

    /// <summary>
    /// Follows the same delete pattern as FreeNode: DestroyWriter runs on the block, then NativeFree runs
    /// only when bit 0 of flags is set.
    /// </summary>
    internal static void* FreeQeBlock(QeHandle* handle, uint flags)
    {
        Module1.DestroyWriter(handle);
        if ((flags & 1u) != 0)
        {
            Module1.NativeFree((void*)handle);
        }
        void* pointer = (void*)handle;
        return pointer;
    }

    /// <summary>
    /// An RlHandle keeps a wide buffer at byte 12, after the header InitRl fills. Only that buffer
    /// is destroyed here.
    /// </summary>
    internal static void ReleaseRlHandle(RlHandle* handle)
    {
        Module1.DestroyWideBuffer((OvHandle*)((nint)handle + 12));
    }

    /// <summary>
    /// The Rm, Rn and Ro groups repeat the GcHandleSlot pattern for a string callback, a double
    /// callback and a bool predicate. Alloc creates an empty handle, Set stores the delegate, Get
    /// casts it back, and Free releases the handle and zeroes the slot. The delegate stays alive
    /// while it is the handle's target, until Free runs.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough()]
    internal static RmHandle* AllocRmHandle(RmHandle* handle)
    {
        System.IntPtr ptr = (System.IntPtr)System.Runtime.InteropServices.GCHandle.Alloc(null);
        *(nint*)handle = (nint)ptr;
        return handle;
    }

    [System.Diagnostics.DebuggerStepThrough()]
    internal static void FreeRmHandle(RmHandle* handle)
    {
        System.IntPtr value = new System.IntPtr(*(nint*)handle);
        System.Runtime.InteropServices.GCHandle gCHandle = (System.Runtime.InteropServices.GCHandle)value;
        gCHandle.Free();
        *(nint*)handle = 0;
    }

    [System.Diagnostics.DebuggerStepThrough()]
    internal static RmHandle* SetRmCallback(RmHandle* handle, System.Action<string> callback)
    {
        RmHandle* result;
        System.IntPtr value = new System.IntPtr(*(nint*)handle);
        System.Runtime.InteropServices.GCHandle gCHandle = (System.Runtime.InteropServices.GCHandle)value;
        gCHandle.Target = callback;
        result = handle;
        return result;
    }

    /// <summary>
    /// A handle with no target returns null. A target of another type makes the cast throw
    /// InvalidCastException.
    /// </summary>
    internal static System.Action<string> GetRmCallback(RmHandle* handle)
    {
        System.Action<string> result;
        System.IntPtr value = new System.IntPtr(*(nint*)handle);
        System.Runtime.InteropServices.GCHandle gCHandle = (System.Runtime.InteropServices.GCHandle)value;
        result = (System.Action<string>)gCHandle.Target;
        return result;
    }

    [System.Diagnostics.DebuggerStepThrough()]
    internal static RnHandle* AllocRnHandle(RnHandle* handle)
    {
        System.IntPtr ptr = (System.IntPtr)System.Runtime.InteropServices.GCHandle.Alloc(null);
        *(nint*)handle = (nint)ptr;
        return handle;
    }

    [System.Diagnostics.DebuggerStepThrough()]
    internal static void FreeRnHandle(RnHandle* handle)
    {
        System.IntPtr value = new System.IntPtr(*(nint*)handle);
        System.Runtime.InteropServices.GCHandle gCHandle = (System.Runtime.InteropServices.GCHandle)value;
        gCHandle.Free();
        *(nint*)handle = 0;
    }

    [System.Diagnostics.DebuggerStepThrough()]
    internal static RnHandle* SetRnCallback(RnHandle* handle, System.Action<double> callback)
    {
        RnHandle* result;
        System.IntPtr value = new System.IntPtr(*(nint*)handle);
        System.Runtime.InteropServices.GCHandle gCHandle = (System.Runtime.InteropServices.GCHandle)value;
        gCHandle.Target = callback;
        result = handle;
        return result;
    }

    /// <summary>
    /// Same retrieval as GetRmCallback, cast to Action&lt;double&gt;; it returns null while no
    /// callback has been set.
    /// </summary>
    internal static System.Action<double> GetRnCallback(RnHandle* handle)
    {
        System.Action<double> result;
        System.IntPtr value = new System.IntPtr(*(nint*)handle);
        System.Runtime.InteropServices.GCHandle gCHandle = (System.Runtime.InteropServices.GCHandle)value;
        result = (System.Action<double>)gCHandle.Target;
        return result;
    }

    [System.Diagnostics.DebuggerStepThrough()]
    internal static RoHandle* AllocRoHandle(RoHandle* handle)
    {
        System.IntPtr ptr = (System.IntPtr)System.Runtime.InteropServices.GCHandle.Alloc(null);
        *(nint*)handle = (nint)ptr;
        return handle;
    }

    [System.Diagnostics.DebuggerStepThrough()]
    internal static void FreeRoHandle(RoHandle* handle)
    {
        System.IntPtr value = new System.IntPtr(*(nint*)handle);
        System.Runtime.InteropServices.GCHandle gCHandle = (System.Runtime.InteropServices.GCHandle)value;
        gCHandle.Free();
        *(nint*)handle = 0;
    }

    [System.Diagnostics.DebuggerStepThrough()]
    internal static RoHandle* SetRoPredicate(RoHandle* handle, System.Func<bool> predicate)
    {
        RoHandle* result;
        System.IntPtr value = new System.IntPtr(*(nint*)handle);
        System.Runtime.InteropServices.GCHandle gCHandle = (System.Runtime.InteropServices.GCHandle)value;
        gCHandle.Target = predicate;
        result = handle;
        return result;
    }

    /// <summary>
    /// Same retrieval as GetRmCallback, cast to Func&lt;bool&gt;; it returns null while no
    /// predicate has been set.
    /// </summary>
    internal static System.Func<bool> GetRoPredicate(RoHandle* handle)
    {
        System.Func<bool> result;
        System.IntPtr value = new System.IntPtr(*(nint*)handle);
        System.Runtime.InteropServices.GCHandle gCHandle = (System.Runtime.InteropServices.GCHandle)value;
        result = (System.Func<bool>)gCHandle.Target;
        return result;
    }

    /// <summary>
    /// Inserts nothing. It binds iter to tree and places it on the sentinel stored at byte 24, the
    /// position FindQfNode returns when no key qualifies and the one StepQhBack reaches after the
    /// largest node.
    /// </summary>
    internal static QfTree.QfIter* InsertQfIterator(QfTree* tree, QfTree.QfIter* iter)
    {
        Module1.InsertQiSg(iter, (SfTree.SfNode*)*(int*)((nint)tree + 24), tree);
        return iter;
    }

    internal static RpHandle* GetRpFromQh(QfTree.QfHandle* handle)
    {
        RpHandle* result = Module1.GetQhRp(handle);
        return result;
    }

    /// <summary>
    /// True exactly when the two handles point at different nodes. QhEquals first enforces that
    /// both share an owner.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsQhNotLessThan(QfTree.QfHandle* first, QfTree.QfHandle* second)
    {
        bool result = !Module1.QhEquals(first, second);
        return result;
    }

    /// <summary>
    /// An RqVector keeps its allocator helper at byte 16, then three item pointers: first at 24,
    /// last used at 32, and end of storage at 40. Items are 36 bytes, so the count is the used byte
    /// distance divided by 36. For example, first 0x1000 and last 0x1048 give 72/36 = 2 items.
    /// </summary>
    internal static uint GetRqCount(RqVector* vector)
    {
        uint result = (uint)((*(nint*)((nint)vector + 32) - *(nint*)((nint)vector + 24)) / 36);
        return result;
    }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsRqEmpty(RqVector* vector)
    {
        bool result = 0 == Module1.GetRqCount(vector);
        return result;
    }

    /// <summary>
    /// The index must be below GetRqCount, or InvalidParameter is called before the address is
    /// computed. The item address is first plus 36·index, so index 3 lies 108 bytes in.
    /// </summary>
    internal static RrItem* GetRrAt(RqVector* vector, uint index)
    {
        if (index >= Module1.GetRqCount(vector))
        {
            Module1.InvalidParameter();
        }
        RrItem* result = (RrItem*)(*(nint*)((nint)vector + 24) + (nint)(index * 36u));
        return result;
    }

    /// <summary>
    /// Zeroes both fields before ClearSs runs, so ClearSs finds no previous owner to pass to ReleaseNrUse.
    /// Use it only on fresh memory, since an owner held before is overwritten rather than passed to
    /// ReleaseNrUse.
    /// </summary>
    internal static RsItem* ClearRsItem(RsItem* item)
    {
        Module1.ResetSs((SsHandle*)item);
        Module1.ClearSs((SsHandle*)item);
        return item;
    }

    /// <summary>
    /// Passes the item's owner, if there is one, to ReleaseNrUse. Both fields keep their values.
    /// </summary>
    internal static void DisposeRsItem(RsItem* item)
    {
        Module1.ReleaseSs((SsHandle*)item);
    }

    /// <summary>
    /// Assigns through SetSsOwner, which applies AddNrUse to the incoming owner before ReleaseNrUse to the
    /// current one.
    /// </summary>
    internal static RsItem* AssignRsItem(RsItem* target, RsItem* source)
    {
        Module1.AssignSsFromSs((SsHandle*)target, (SsHandle*)source);
        RsItem* result = target;
        return result;
    }

    internal static QwHandle* GetRsQw(RsItem* item)
    {
        QwHandle* result = Module1.GetSsQw((SsHandle*)item);
        return result;
    }

    /// <summary>
    /// An RuVector has the same layout as an RqVector but holds 8-byte items, so the shift by 3
    /// divides the byte distance by 8. For example, 40 bytes gives 5 items.
    /// </summary>
    internal static uint GetRuCount(RuVector* vector)
    {
        uint result = (uint)(*(int*)((nint)vector + 16) - *(int*)((nint)vector + 12) >> 3);
        return result;
    }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsRuEmpty(RuVector* vector)
    {
        bool result = 0 == Module1.GetRuCount(vector);
        return result;
    }

    /// <summary>
    /// The index must be below GetRuCount. The item address is first plus 8·index.
    /// </summary>
    internal static RsItem* GetRsAt(RuVector* vector, uint index)
    {
        if (index >= Module1.GetRuCount(vector))
        {
            Module1.InvalidParameter();
        }
        RsItem* result = (RsItem*)(*(int*)((nint)vector + 12) + (int)(index * 8u));
        return result;
    }

    /// <summary>
    /// The chain Rv to Se to Sf to Sh ends in DestroyItem on the handle viewed as sp; every step only
    /// recasts the pointer.
    /// </summary>
    internal static void DisposeRvHandle(RvHandle* handle)
    {
        Module1.DisposeSeHandle((SeHandle*)handle);
    }

    internal static void DisposeRzHandle(RzHandle* handle)
    {
        Module1.DestroyItem((sr*)handle);
    }

    internal static void DisposeSdHandle(SdHandle* handle)
    {
        Module1.DestroyItem((su*)handle);
    }

    internal static void DisposeSeHandle(SeHandle* handle)
    {
        Module1.DisposeSfTree((SfTree*)handle);
    }

    internal static void DisposeSfTree(SfTree* tree)
    {
        Module1.DisposeShHandle((ShHandle*)tree);
    }

    internal static void DisposeShHandle(ShHandle* handle)
    {
        Module1.DestroyItem((sp*)handle);
    }

    /// <summary>
    /// Reads a node's key, the first int of the pair stored at byte 24.
    /// </summary>
    internal static int* GetSgValue(SfTree.SfNode* node)
    {
        int* result = Module1.GetRpPointer(Module1.GetSgRp(node));
        return result;
    }

    /// <summary>
    /// Places iter on FindQfNode's result for key: the first node whose key is not less than key,
    /// or the sentinel when there is none. Nothing is inserted.
    /// </summary>
    internal static QfTree.QfIter* InsertQfWithKey(QfTree* tree, QfTree.QfIter* iter, int* key)
    {
        Module1.InsertQiSg(iter, Module1.FindQfNode(tree, key), tree);
        return iter;
    }

    internal static NativeCopyHelperFive* IdentitySi(NativeCopyHelperFive* helper)
    {
        return helper;
    }

    /// <summary>
    /// Plain int comparison; the comparer argument is unused.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsKeyLess(QoComparer* comparer, int* left, int* right)
    {
        bool result = *left < *right;
        return result;
    }

    /// <summary>
    /// The handle must have an owner and must not sit on the sentinel, which is the byte-24 field
    /// of the object GetFzContainer returns for it. Both violations go to InvalidParameter. Otherwise it
    /// returns the key/value pair at byte 24 of the node.
    /// </summary>
    internal static RpHandle* GetQhRp(QfTree.QfHandle* handle)
    {
        if (!Module1.FzIsNonZero((FzHandle*)handle))
        {
            Module1.InvalidParameter();
        }
        if (*(int*)((nint)handle + 4) == *(int*)((nint)Module1.GetFzContainer((FzHandle*)handle) + 24))
        {
            Module1.InvalidParameter();
        }
        RpHandle* result = Module1.GetSgRp((SfTree.SfNode*)*(int*)((nint)handle + 4));
        return result;
    }

    /// <summary>
    /// The first handle must have an owner and the second must share it. The result then compares
    /// node pointers only.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool QhEquals(QfTree.QfHandle* first, QfTree.QfHandle* second)
    {
        if (!Module1.FzIsNonZero((FzHandle*)first) || !Module1.FzEquals((FzHandle*)first, (FzHandle*)second))
        {
            Module1.InvalidParameter();
        }
        bool result = *(int*)((nint)first + 4) == *(int*)((nint)second + 4);
        return result;
    }

    /// <summary>
    /// Returns the node pointer at byte 4 without any checks.
    /// </summary>
    internal static SfTree.SfNode* GetQhNode(QfTree.QfHandle* handle)
    {
        SfTree.SfNode* result = (SfTree.SfNode*)*(int*)((nint)handle + 4);
        return result;
    }

    internal static QfTree.QfIter* InsertQiSg(QfTree.QfIter* iter, SfTree.SfNode* node, QfTree* tree)
    {
        Module1.InitQh((QfTree.QfHandle*)iter, node, tree);
        return iter;
    }

    internal static RpHandle* GetQiRp(QfTree.QfIter* iter)
    {
        RpHandle* result = Module1.GetQhRp((QfTree.QfHandle*)iter);
        return result;
    }

    /// <summary>
    /// Copies both ints by value: the key goes to offset 0 and the second value to offset 4.
    /// </summary>
    internal static RpHandle* SetRpPair(RpHandle* pair, int* first, int* second)
    {
        *(int*)pair = *first;
        *(int*)((nint)pair + 4) = *second;
        return pair;
    }

    /// <summary>
    /// Returns the number of items the storage can hold, end of storage minus first divided by 36,
    /// and 0 when no storage exists. GetRqCount gives the items in use. For example, first 0x1000
    /// and end 0x10B4 give 180/36 = 5.
    /// </summary>
    internal static uint GetRqSize(RqVector* vector)
    {
        int num;
        if (0 == *(nint*)((nint)vector + 24))
        {
            num = 0;
        }
        else
        {
            num = (int)((*(nint*)((nint)vector + 40) - *(nint*)((nint)vector + 24)) / 36);
        }
        uint result = (uint)num;
        return result;
    }

    /// <summary>
    /// Builds an iterator at first with the vector as owner. SetQjValue checks that the position
    /// lies between first and last inclusive.
    /// </summary>
    internal static QjHandle* InitQjFromRq(RqVector* vector, QjHandle* iter)
    {
        Module1.SetQjValue(iter, (RrItem*)*(int*)((nint)vector + 12), (NativeRef*)vector);
        QjHandle* result = iter;
        return result;
    }

    /// <summary>
    /// Uses the last-used pointer at offset 16, while InitSqEnd uses first at offset 12. They
    /// mirror InitQjEnd and InitQjFromRq respectively.
    /// </summary>
    internal static SqHandle* InitSqFromRq(RqVector* vector, SqHandle* iter)
    {
        Module1.SetSqValue(iter, (RrItem*)*(int*)((nint)vector + 16), (NativeRef*)vector);
        SqHandle* result = iter;
        return result;
    }

    internal static QjHandle* InitQjEnd(RqVector* vector, QjHandle* iter)
    {
        Module1.SetQjValue(iter, (RrItem*)*(int*)((nint)vector + 16), (NativeRef*)vector);
        QjHandle* result = iter;
        return result;
    }

    /// <summary>
    /// Allocates fresh storage for count items. The three pointers are zeroed first without freeing
    /// anything, so the vector must hold no storage, as after ClearRq. A zero count allocates
    /// nothing and returns false. When count exceeds GetRqCapacity, ThrowRqTooLong is called and no storage is
    /// set up. Otherwise first and last point at the new block and end lies 36·count bytes past it,
    /// so count 4 puts end 144 bytes past first.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool ResizeRq(RqVector* vector, uint count)
    {
        *(nint*)((nint)vector + 24) = 0;
        *(nint*)((nint)vector + 32) = 0;
        *(nint*)((nint)vector + 40) = 0;
        bool result;
        if (count == 0)
        {
            result = false;
        }
        else
        {
            if (Module1.GetRqCapacity(vector) < count)
            {
                Module1.ThrowRqTooLong();
            }
            else
            {
                *(nint*)((nint)vector + 24) = (nint)Module1.AllocRrBlock((NativeCopyHelperThree*)((nint)vector + 16), count);
                *(nint*)((nint)vector + 32) = *(nint*)((nint)vector + 24);
                *(nint*)((nint)vector + 40) = *(nint*)((nint)vector + 24) + (nint)count * 36;
            }
            result = true;
        }
        return result;
    }

    /// <summary>
    /// Passes the used range to InitRrRange and returns the whole block to ReleaseRwBlock, sizing
    /// it from the end-of-storage pointer. It then zeroes all three pointers so a later ResizeRq
    /// starts clean. A vector without storage only has its pointers zeroed again.
    /// </summary>
    internal static void ClearRq(RqVector* vector)
    {
        if (*(nint*)((nint)vector + 24) != 0)
        {
            Module1.InitRrRange(vector, (RrItem*)*(nint*)((nint)vector + 24), (RrItem*)*(nint*)((nint)vector + 32));
            Module1.ReleaseRwBlock((NativeCopyHelperThree*)((nint)vector + 16), (RrItem*)*(nint*)((nint)vector + 24), (uint)((*(nint*)((nint)vector + 40) - *(nint*)((nint)vector + 24)) / 36));
        }
        *(nint*)((nint)vector + 24) = 0;
        *(nint*)((nint)vector + 32) = 0;
        *(nint*)((nint)vector + 40) = 0;
    }

    /// <summary>
    /// Hands count items starting at first, along with value and the allocator helper, to FillRrItems. It
    /// returns the position just past them, first plus 36·count.
    /// </summary>
    internal static RrItem* MoveRr(RqVector* vector, RrItem* first, uint count, RrItem* value)
    {
        Module1.FillRrItems(first, count, value, (NativeCopyHelperThree*)((nint)vector + 16));
        RrItem* result = (RrItem*)((nint)first + (int)(count * 36u));
        return result;
    }

    /// <summary>
    /// The Identity helpers return their first argument unchanged; IdentitySa, IdentitySi,
    /// IdentitySw and IdentitySy further down do the same.
    /// </summary>
    internal static NativeCopyHelperThree* IdentityRw(NativeCopyHelperThree* helper)
    {
        return helper;
    }

    [System.Runtime.CompilerServices.SpecialName]
    internal static NativeCopyHelperThree* AssignRw(NativeCopyHelperThree* target, NativeCopyHelperThree* source)
    {
        return target;
    }

    /// <summary>
    /// Zeroes the Qw pointer at offset 0 and the owner at offset 4 without passing the owner to
    /// ReleaseNrUse.
    /// </summary>
    internal static SsHandle* ResetSs(SsHandle* handle)
    {
        *(int*)handle = 0;
        *(int*)((nint)handle + 4) = 0;
        return handle;
    }

    internal static QwHandle* GetSsQw(SsHandle* handle)
    {
        QwHandle* result = (QwHandle*)*(int*)handle;
        return result;
    }

    /// <summary>
    /// Both fields keep their values after ReleaseNrUse runs on the owner.
    /// </summary>
    internal static void ReleaseSs(SsHandle* handle)
    {
        if (*(int*)((nint)handle + 4) != 0)
        {
            Module1.ReleaseNrUse((NrHandle*)*(int*)((nint)handle + 4));
        }
    }

    /// <summary>
    /// Routing through SetSsOwner with null arguments passes the current owner, if any, to ReleaseNrUse and
    /// leaves both fields null.
    /// </summary>
    internal static void ClearSs(SsHandle* handle)
    {
        Module1.SetSsOwner(handle, null, null);
    }

    /// <summary>
    /// Returns the capacity in 8-byte items, end of storage minus first shifted right by 3, or 0
    /// when no storage exists.
    /// </summary>
    internal static uint GetRuSize(RuVector* vector)
    {
        int num;
        if (0 == *(int*)((nint)vector + 12))
        {
            num = 0;
        }
        else
        {
            num = (*(int*)((nint)vector + 20) - *(int*)((nint)vector + 12) >> 3);
        }
        uint result = (uint)num;
        return result;
    }

    /// <summary>
    /// Builds an iterator at first with the vector as owner. SetQkValue checks that the position
    /// lies in range.
    /// </summary>
    internal static StHandle* InitStFromRu(RuVector* vector, StHandle* iter)
    {
        Module1.SetStValue(iter, (RsItem*)*(int*)((nint)vector + 12), (NativeRef*)vector);
        StHandle* result = iter;
        return result;
    }

    internal static StHandle* InitStEnd(RuVector* vector, StHandle* iter)
    {
        Module1.SetStValue(iter, (RsItem*)*(int*)((nint)vector + 16), (NativeRef*)vector);
        StHandle* result = iter;
        return result;
    }

    /// <summary>
    /// Same steps as ResizeRq, but for 8-byte items, with GetRuCapacity as the cap and ThrowRuTooLong on
    /// overflow. For example, count 4 puts end 32 bytes past first.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool ResizeRu(RuVector* vector, uint count)
    {
        *(int*)((nint)vector + 12) = 0;
        *(int*)((nint)vector + 16) = 0;
        *(int*)((nint)vector + 20) = 0;
        bool result;
        if (count == 0)
        {
            result = false;
        }
        else
        {
            if (Module1.GetRuCapacity(vector) < count)
            {
                Module1.ThrowRuTooLong();
            }
            else
            {
                *(int*)((nint)vector + 12) = (int)Module1.AllocRsBlock((NativeCopyHelperFour*)((nint)vector + 8), count);
                *(int*)((nint)vector + 16) = *(int*)((nint)vector + 12);
                *(int*)((nint)vector + 20) = *(int*)((nint)vector + 12) + (int)count * 8;
            }
            result = true;
        }
        return result;
    }

    /// <summary>
    /// Same steps as ClearRq, but for 8-byte items: the used range goes to InitRsRange, the whole
    /// block is freed, and the pointers are zeroed.
    /// </summary>
    internal static void ClearRu(RuVector* vector)
    {
        if (*(int*)((nint)vector + 12) != 0)
        {
            Module1.InitRsRange(vector, (RsItem*)*(int*)((nint)vector + 12), (RsItem*)*(int*)((nint)vector + 16));
            Module1.ReleaseSaBlock((NativeCopyHelperFour*)((nint)vector + 8), (RsItem*)*(int*)((nint)vector + 12), (uint)(*(int*)((nint)vector + 20) - *(int*)((nint)vector + 12) >> 3));
        }
        *(int*)((nint)vector + 12) = 0;
        *(int*)((nint)vector + 16) = 0;
        *(int*)((nint)vector + 20) = 0;
    }

    /// <summary>
    /// Returns the position just past the filled items. For example, count 3 returns first plus 24
    /// bytes.
    /// </summary>
    internal static RsItem* MoveRs(RuVector* vector, RsItem* first, uint count, RsItem* value)
    {
        Module1.FillRsItems(first, count, value, (NativeCopyHelperFour*)((nint)vector + 8));
        RsItem* result = (RsItem*)((nint)first + (int)(count * 8u));
        return result;
    }

    internal static NativeCopyHelperFour* IdentitySa(NativeCopyHelperFour* helper)
    {
        return helper;
    }

    [System.Runtime.CompilerServices.SpecialName]
    internal static NativeCopyHelperFour* AssignSa(NativeCopyHelperFour* target, NativeCopyHelperFour* source)
    {
        return target;
    }

    /// <summary>
    /// Wide counterpart of InitOoHandle: it writes 3 at offset 0, the wide length plus one at 4,
    /// and the wide text pointer at 8, all read from the buffer at byte 12. Refresh it after any
    /// change to that buffer.
    /// </summary>
    internal static void InitRl(RlHandle* handle)
    {
        *(int*)handle = 3;
        *(int*)((nint)handle + 4) = (int)Module1.GetWideBufferLength((OvHandle*)((nint)handle + 12)) + 1;
        *(int*)((nint)handle + 8) = (int)Module1.GetWideBufferText((OvHandle*)((nint)handle + 12));
    }

    /// <summary>
    /// The iterator must have an owner, and its position must lie below the offset-16 field of the
    /// object GetFzContainer returns for it. A position equal to that field, the end position, is rejected.
    /// </summary>
    internal static RrItem* GetQjCurrent(QjHandle* iter)
    {
        if (!Module1.FzIsNonZero((FzHandle*)iter))
        {
            Module1.InvalidParameter();
        }
        if ((uint)(*(int*)((nint)iter + 4)) >= (uint)(*(int*)((nint)Module1.GetFzContainer((FzHandle*)iter) + 16)))
        {
            Module1.InvalidParameter();
        }
        RrItem* result = (RrItem*)*(int*)((nint)iter + 4);
        return result;
    }

    /// <summary>
    /// Forwards to GetQkCurrent with the same checks.
    /// </summary>
    internal static RsItem* GetStCurrent(StHandle* iter)
    {
        RsItem* result = Module1.GetQkCurrent((QkHandle*)iter);
        return result;
    }

    /// <summary>
    /// Byte 33 of a node flags the sentinel: InitQf sets it to 1, and every walk below stops where
    /// it is nonzero. A node holds its left child at 0, parent at 8, right child at 16, the
    /// key/value pair at 24, a byte at 32, and this flag at 33.
    /// </summary>
    internal static sbyte* GetSgBytes(SfTree.SfNode* node)
    {
        sbyte* result = (sbyte*)((nint)node + 33);
        return result;
    }

    /// <summary>
    /// GetSgLeft, GetSgParent and GetSgRight return the addresses of the link slots, so callers can
    /// rewrite links in place.
    /// </summary>
    internal static SfTree.SfNode** GetSgLeft(SfTree.SfNode* node)
    {
        SfTree.SfNode** result = (SfTree.SfNode**)node;
        return result;
    }

    internal static SfTree.SfNode** GetSgParent(SfTree.SfNode* node)
    {
        SfTree.SfNode** result = (SfTree.SfNode**)((nint)node + 8);
        return result;
    }

    internal static SfTree.SfNode** GetSgRight(SfTree.SfNode* node)
    {
        SfTree.SfNode** result = (SfTree.SfNode**)((nint)node + 16);
        return result;
    }

    internal static RpHandle* GetSgRp(SfTree.SfNode* node)
    {
        RpHandle* result = (RpHandle*)((nint)node + 24);
        return result;
    }

    /// <summary>
    /// Places iter on the node held in the sentinel's left slot, the one GetQfTail returns; on an
    /// empty tree that is the sentinel itself. Nothing is inserted.
    /// </summary>
    internal static QfTree.QfIter* InsertQfNode(QfTree* tree, QfTree.QfIter* iter)
    {
        Module1.InsertQiSg(iter, (SfTree.SfNode*)*(int*)Module1.GetQfTail(tree), tree);
        return iter;
    }

    /// <summary>
    /// The count sits at byte 32. InitQf and ClearQf set it to 0, and no other code shown here
    /// changes it.
    /// </summary>
    internal static uint GetQfSize(QfTree* tree)
    {
        uint result = (uint)(*(int*)((nint)tree + 32));
        return result;
    }

    /// <summary>
    /// Builds an empty tree around a sentinel obtained from CreateQfSentinel. The sentinel is flagged, and the
    /// root (its parent slot), tail (left slot) and head (right slot) all point back at it. An
    /// empty tree is therefore one whose root is the sentinel.
    /// </summary>
    internal static void InitQf(QfTree* tree)
    {
        *(nint*)((nint)tree + 24) = (nint)Module1.CreateQfSentinel(tree);
        *Module1.GetSgBytes((SfTree.SfNode*)*(nint*)((nint)tree + 24)) = 1;
        *(nint*)Module1.GetQfRoot(tree) = *(nint*)((nint)tree + 24);
        *(nint*)Module1.GetQfTail(tree) = *(nint*)((nint)tree + 24);
        *(nint*)Module1.GetQfHead(tree) = *(nint*)((nint)tree + 24);
        *(int*)((nint)tree + 32) = 0;
    }

    /// <summary>
    /// Performs a lower-bound search from the root. A node whose key is less than key sends the
    /// search right; any other node becomes the candidate and the search goes left. The last
    /// candidate is the first node whose key is not less than key, or the sentinel if every key is
    /// smaller. For example, with keys 10, 20 and 30, key 15 returns the node holding 20 and key 35
    /// returns the sentinel.
    /// </summary>
    internal static SfTree.SfNode* FindQfNode(QfTree* tree, int* key)
    {
        SfTree.SfNode* pointer = (SfTree.SfNode*)*(nint*)Module1.GetQfRoot(tree);
        SfTree.SfNode* pointer2 = (SfTree.SfNode*)*(nint*)((nint)tree + 24);
        while (0 == *Module1.GetSgBytes(pointer))
        {
            if (Module1.IsKeyLess((QoComparer*)((nint)tree + 8), Module1.GetSgValue(pointer), key))
            {
                pointer = (SfTree.SfNode*)*(nint*)Module1.GetSgRight(pointer);
            }
            else
            {
                pointer2 = pointer;
                pointer = (SfTree.SfNode*)*(nint*)Module1.GetSgLeft(pointer);
            }
        }
        SfTree.SfNode* result = pointer2;
        return result;
    }

    /// <summary>
    /// Returns the sentinel's right slot, the one StepQhForward jumps to when it starts from the
    /// sentinel.
    /// </summary>
    internal static SfTree.SfNode** GetQfHead(QfTree* tree)
    {
        SfTree.SfNode** result = Module1.GetSgRight((SfTree.SfNode*)*(nint*)((nint)tree + 24));
        return result;
    }

    internal static int* GetRpPointer(RpHandle* pair)
    {
        int* result = (int*)pair;
        return result;
    }

    [System.Runtime.CompilerServices.SpecialName]
    internal static NativeCopyHelperFive* AssignSi(NativeCopyHelperFive* target, NativeCopyHelperFive* source)
    {
        return target;
    }

    /// <summary>
    /// The block releasers here ignore their helper and count arguments and free the whole block
    /// with NativeFree.
    /// </summary>
    internal static void ReleaseSwBlock(SwHandle* helper, CuHandle* block, uint count)
    {
        Module1.NativeFree((void*)block);
    }

    internal static void ReleaseSxBlock(SxHandle* helper, SfTree.SfNode* node, uint count)
    {
        Module1.NativeFree((void*)node);
    }

    /// <summary>
    /// FreeSgPointer has an empty body, so this changes nothing.
    /// </summary>
    internal static void FreeSy(SyHandle* helper, SfTree.SfNode** node)
    {
        Module1.FreeSgPointer(node);
    }

    /// <summary>
    /// Clears the owner, then the node pointer, leaving an unbound handle that fails the
    /// FzIsNonZero checks.
    /// </summary>
    internal static QfTree.QfHandle* ClearQh(QfTree.QfHandle* handle)
    {
        Module1.DisposeSzHandle((SzHandle*)handle);
        *(int*)((nint)handle + 4) = 0;
        return handle;
    }

    /// <summary>
    /// Stores node, requires a non-null tree, then records the tree's first 4 bytes as the owner
    /// through SetFzValue.
    /// </summary>
    internal static QfTree.QfHandle* InitQh(QfTree.QfHandle* handle, SfTree.SfNode* node, QfTree* tree)
    {
        Module1.DisposeSzHandle((SzHandle*)handle);
        *(int*)((nint)handle + 4) = (int)node;
        if (tree == null)
        {
            Module1.InvalidParameter();
        }
        Module1.SetFzValue((FzHandle*)handle, (NativeRef*)tree);
        return handle;
    }

    /// <summary>
    /// StepQhBack moves to the next larger key, so this moves to the in-order successor.
    /// MoveQhForward below moves to the next smaller key.
    /// </summary>
    internal static QfTree.QfHandle* MoveQhBack(QfTree.QfHandle* handle)
    {
        Module1.StepQhBack(handle);
        QfTree.QfHandle* result = handle;
        return result;
    }

    internal static QfTree.QfHandle* MoveQhForward(QfTree.QfHandle* handle)
    {
        Module1.StepQhForward(handle);
        QfTree.QfHandle* result = handle;
        return result;
    }

    /// <summary>
    /// Uses first at offset 12 as the position.
    /// </summary>
    internal static SqHandle* InitSqEnd(RqVector* vector, SqHandle* iter)
    {
        Module1.SetSqValue(iter, (RrItem*)*(int*)((nint)vector + 12), (NativeRef*)vector);
        SqHandle* result = iter;
        return result;
    }

    /// <summary>
    /// Returns the fixed cap from GetRwMaxSize; ResizeRq sends larger counts to ThrowRqTooLong.
    /// </summary>
    internal static uint GetRqCapacity(RqVector* vector)
    {
        uint result = Module1.GetRwMaxSize((NativeCopyHelperThree*)((nint)vector + 16));
        return result;
    }

    internal static void InitRrRange(RqVector* vector, RrItem* first, RrItem* last)
    {
        Module1.DestroyRrRange(first, last, (NativeCopyHelperThree*)((nint)vector + 16));
    }

    internal static void ReleaseRwBlock(NativeCopyHelperThree* helper, RrItem* block, uint count)
    {
        Module1.NativeFree((void*)block);
    }

    /// <summary>
    /// The block comes from AllocateItems with count; the helper argument is unused.
    /// </summary>
    internal static RrItem* AllocRrBlock(NativeCopyHelperThree* helper, uint count)
    {
        RrItem* result = Module1.AllocateItems(count, (RrItem*)null);
        return result;
    }

    /// <summary>
    /// Applies AddNrUse to the incoming owner first, then ReleaseNrUse to the current one, and only then stores
    /// both fields. Because AddNrUse comes first, assigning an item's own owner back to it reaches that
    /// object with AddNrUse before ReleaseNrUse. A null incoming owner skips AddNrUse, and a zero current owner skips
    /// ReleaseNrUse.
    /// </summary>
    internal static void SetSsOwner(SsHandle* handle, QwHandle* value, NrHandle* owner)
    {
        if (owner != null)
        {
            Module1.AddNrUse(owner);
        }
        if (*(int*)((nint)handle + 4) != 0)
        {
            Module1.ReleaseNrUse((NrHandle*)*(int*)((nint)handle + 4));
        }
        *(int*)((nint)handle + 4) = (int)owner;
        *(int*)handle = (int)value;
    }

    internal static uint GetRuCapacity(RuVector* vector)
    {
        uint result = Module1.GetSaMaxSize((NativeCopyHelperFour*)((nint)vector + 8));
        return result;
    }

    internal static void InitRsRange(RuVector* vector, RsItem* first, RsItem* last)
    {
        Module1.DestroyRsRange(first, last, (NativeCopyHelperFour*)((nint)vector + 8));
    }

    internal static void ReleaseSaBlock(NativeCopyHelperFour* helper, RsItem* block, uint count)
    {
        Module1.NativeFree((void*)block);
    }

    internal static RsItem* AllocRsBlock(NativeCopyHelperFour* helper, uint count)
    {
        RsItem* result = Module1.AllocateItems(count, (RsItem*)null);
        return result;
    }

    /// <summary>
    /// Binds an iterator to owner at position item. The position must lie between the owner's first
    /// pointer (offset 12) and last-used pointer (offset 16), the last one included so end
    /// iterators are allowed, and a null owner is rejected as well. The iterator is cleared before
    /// the check, and violations go to InvalidParameter.
    /// </summary>
    internal static QjHandle* SetQjValue(QjHandle* iter, RrItem* item, NativeRef* owner)
    {
        Module1.DisposeTaHandle((TaHandle*)iter);
        if (owner == null || (uint)(*(int*)((nint)owner + 12)) > (nuint)(nint)item || !((nuint)(nint)item <= (uint)(*(int*)((nint)owner + 16))))
        {
            Module1.InvalidParameter();
        }
        Module1.SetFzValue((FzHandle*)iter, owner);
        *(int*)((nint)iter + 4) = (int)item;
        return iter;
    }

    /// <summary>
    /// Negates offset and reuses the bounds check in AdvanceQj.
    /// </summary>
    internal static QjHandle* SubtractFromQj(QjHandle* iter, int offset)
    {
        QjHandle* result = Module1.AdvanceQj(iter, -offset);
        return result;
    }

    /// <summary>
    /// Both iterators must share an owner. The result is first minus second in 36-byte items, so
    /// positions 108 bytes apart give 3.
    /// </summary>
    internal static int QjDistance(QjHandle* first, QjHandle* second)
    {
        if (!Module1.FzIsNonZero((FzHandle*)first) || !Module1.FzEquals((FzHandle*)first, (FzHandle*)second))
        {
            Module1.InvalidParameter();
        }
        int result = (*(int*)((nint)first + 4) - *(int*)((nint)second + 4)) / 36;
        return result;
    }

    internal static SqHandle* SetSqValue(SqHandle* iter, RrItem* item, NativeRef* owner)
    {
        Module1.SetQjValue((QjHandle*)iter, item, owner);
        return iter;
    }

    internal static StHandle* SetStValue(StHandle* iter, RsItem* item, NativeRef* owner)
    {
        Module1.SetQkValue((QkHandle*)iter, item, owner);
        return iter;
    }

    /// <summary>
    /// Same dereference check as GetQjCurrent, applied to 8-byte items.
    /// </summary>
    internal static RsItem* GetQkCurrent(QkHandle* iter)
    {
        if (!Module1.FzIsNonZero((FzHandle*)iter))
        {
            Module1.InvalidParameter();
        }
        if ((uint)(*(int*)((nint)iter + 4)) >= (uint)(*(int*)((nint)Module1.GetFzContainer((FzHandle*)iter) + 16)))
        {
            Module1.InvalidParameter();
        }
        RsItem* result = (RsItem*)*(int*)((nint)iter + 4);
        return result;
    }

    /// <summary>
    /// Byte difference shifted right by 3, so positions 24 bytes apart give 3.
    /// </summary>
    internal static int QkDistance(QkHandle* first, QkHandle* second)
    {
        if (!Module1.FzIsNonZero((FzHandle*)first) || !Module1.FzEquals((FzHandle*)first, (FzHandle*)second))
        {
            Module1.InvalidParameter();
        }
        int result = (*(int*)((nint)first + 4) - *(int*)((nint)second + 4)) >> 3;
        return result;
    }

    /// <summary>
    /// The dispose chains Sz to Tb, Ta to Tc and Td to Te only clear the owner field.
    /// </summary>
    internal static SzHandle* DisposeSzHandle(SzHandle* handle)
    {
        Module1.DisposeTbHandle((TbHandle*)handle);
        return handle;
    }

    internal static TaHandle* DisposeTaHandle(TaHandle* handle)
    {
        Module1.DisposeTcHandle((TcHandle*)handle);
        return handle;
    }

    internal static TbHandle* DisposeTbHandle(TbHandle* handle)
    {
        Module1.ClearFzHandle((FzHandle*)handle);
        return handle;
    }

    internal static TcHandle* DisposeTcHandle(TcHandle* handle)
    {
        Module1.ClearFzHandle((FzHandle*)handle);
        return handle;
    }

    /// <summary>
    /// Returns the address of the byte at offset 32 of a node, the byte just before the sentinel
    /// flag.
    /// </summary>
    internal static sbyte* GetSgValueBytes(SfTree.SfNode* node)
    {
        sbyte* result = (sbyte*)((nint)node + 32);
        return result;
    }

    /// <summary>
    /// Returns a fixed cap, computed the same way as in GetSaMaxSize.
    /// </summary>
    internal static uint GetQfCapacity(QfTree* tree)
    {
        uint result = Module1.GetSiMaxSize((NativeCopyHelperFive*)((nint)tree + 20));
        return result;
    }

    /// <summary>
    /// Frees every node reachable from the root through EraseQfSubtree, then points root, tail and
    /// head back at the sentinel and zeroes the count. The sentinel survives, so the tree can be
    /// reused without InitQf.
    /// </summary>
    internal static void ClearQf(QfTree* tree)
    {
        Module1.EraseQfSubtree(tree, (SfTree.SfNode*)*(nint*)Module1.GetQfRoot(tree));
        *(nint*)Module1.GetQfRoot(tree) = *(nint*)((nint)tree + 24);
        *(int*)((nint)tree + 32) = 0;
        *(nint*)Module1.GetQfTail(tree) = *(nint*)((nint)tree + 24);
        *(nint*)Module1.GetQfHead(tree) = *(nint*)((nint)tree + 24);
    }

    internal static SfTree.SfNode** GetQfTail(QfTree* tree)
    {
        SfTree.SfNode** result = Module1.GetSgLeft((SfTree.SfNode*)*(nint*)((nint)tree + 24));
        return result;
    }

    /// <summary>
    /// Performs a left rotation around node: its right child takes node's place under the parent,
    /// or becomes the root, and node becomes that child's left child. The child's former left
    /// subtree becomes node's right subtree. Nothing is unlinked or freed. The flag test stops the
    /// sentinel's parent slot, which holds the root, from being overwritten.
    /// </summary>
    internal static void RemoveQfNode(QfTree* tree, SfTree.SfNode* node)
    {
        SfTree.SfNode* pointer = (SfTree.SfNode*)*(nint*)Module1.GetSgRight(node);
        *(nint*)Module1.GetSgRight(node) = *(nint*)Module1.GetSgLeft(pointer);
        if (0 == *Module1.GetSgBytes((SfTree.SfNode*)*(nint*)Module1.GetSgLeft(pointer)))
        {
            *(nint*)Module1.GetSgParent((SfTree.SfNode*)*(nint*)Module1.GetSgLeft(pointer)) = (nint)node;
        }
        *(nint*)Module1.GetSgParent(pointer) = *(nint*)Module1.GetSgParent(node);
        // Rewires the parent link: the root slot when node was the root, otherwise whichever child
        // slot of the parent held node.
        if ((nint)node == (*(nint*)Module1.GetQfRoot(tree)))
        {
            *(nint*)Module1.GetQfRoot(tree) = (nint)pointer;
        }
        else if ((nint)node == (*(nint*)Module1.GetSgLeft((SfTree.SfNode*)*(nint*)Module1.GetSgParent(node))))
        {
            *(nint*)Module1.GetSgLeft((SfTree.SfNode*)*(nint*)Module1.GetSgParent(node)) = (nint)pointer;
        }
        else
        {
            *(nint*)Module1.GetSgRight((SfTree.SfNode*)*(nint*)Module1.GetSgParent(node)) = (nint)pointer;
        }
        *(nint*)Module1.GetSgLeft(pointer) = (nint)node;
        *(nint*)Module1.GetSgParent(node) = (nint)pointer;
    }

    internal static SfTree.SfNode** GetQfRoot(QfTree* tree)
    {
        SfTree.SfNode** result = Module1.GetSgParent((SfTree.SfNode*)*(nint*)((nint)tree + 24));
        return result;
    }

    /// <summary>
    /// Mirror image of RemoveQfNode, performing a right rotation: the left child moves up and node
    /// becomes its right child.
    /// </summary>
    internal static void RemoveQfNodeAlt(QfTree* tree, SfTree.SfNode* node)
    {
        SfTree.SfNode* pointer = (SfTree.SfNode*)*(nint*)Module1.GetSgLeft(node);
        *(nint*)Module1.GetSgLeft(node) = *(nint*)Module1.GetSgRight(pointer);
        if (0 == *Module1.GetSgBytes((SfTree.SfNode*)*(nint*)Module1.GetSgRight(pointer)))
        {
            *(nint*)Module1.GetSgParent((SfTree.SfNode*)*(nint*)Module1.GetSgRight(pointer)) = (nint)node;
        }
        *(nint*)Module1.GetSgParent(pointer) = *(nint*)Module1.GetSgParent(node);
        if ((nint)node == (*(nint*)Module1.GetQfRoot(tree)))
        {
            *(nint*)Module1.GetQfRoot(tree) = (nint)pointer;
        }
        else if ((nint)node == (*(nint*)Module1.GetSgRight((SfTree.SfNode*)*(nint*)Module1.GetSgParent(node))))
        {
            *(nint*)Module1.GetSgRight((SfTree.SfNode*)*(nint*)Module1.GetSgParent(node)) = (nint)pointer;
        }
        else
        {
            *(nint*)Module1.GetSgLeft((SfTree.SfNode*)*(nint*)Module1.GetSgParent(node)) = (nint)pointer;
        }
        *(nint*)Module1.GetSgRight(pointer) = (nint)node;
        *(nint*)Module1.GetSgParent(node) = (nint)pointer;
    }

    /// <summary>
    /// The block comes from AllocateItems with count; the helper argument is unused.
    /// </summary>
    internal static CuHandle* AllocCuBlock(SwHandle* helper, uint count)
    {
        CuHandle* result = Module1.AllocateItems(count, (CuHandle*)null);
        return result;
    }

    /// <summary>
    /// Moves to the in-order predecessor, the next smaller key. From the sentinel it jumps to the
    /// node in the sentinel's right slot, and an empty tree, where that slot is the sentinel, goes
    /// to InvalidParameter. With a left subtree it goes to that subtree's rightmost node; otherwise
    /// it climbs while it is a left child and stops at the parent. For example, in a tree of 10, 20
    /// and 30 rooted at 20, 30 steps to 20 and 20 steps to 10.
    /// </summary>
    internal static void StepQhForward(QfTree.QfHandle* handle)
    {
        if (!Module1.FzIsNonZero((FzHandle*)handle))
        {
            Module1.InvalidParameter();
        }
        if (0 != *Module1.GetSgBytes((SfTree.SfNode*)*(int*)((nint)handle + 4)))
        {
            *(int*)((nint)handle + 4) = *(int*)Module1.GetSgRight((SfTree.SfNode*)*(int*)((nint)handle + 4));
            if (0 != *Module1.GetSgBytes((SfTree.SfNode*)*(int*)((nint)handle + 4)))
            {
                Module1.InvalidParameter();
            }
        }
        else if (0 == *Module1.GetSgBytes((SfTree.SfNode*)*(int*)Module1.GetSgLeft((SfTree.SfNode*)*(int*)((nint)handle + 4))))
        {
            *(int*)((nint)handle + 4) = (int)Module1.GetSgRightmost((SfTree.SfNode*)*(int*)Module1.GetSgLeft((SfTree.SfNode*)*(int*)((nint)handle + 4)));
        }
        else
        {
            SfTree.SfNode* pointer;
            while (true)
            {
                pointer = (SfTree.SfNode*)*(int*)Module1.GetSgParent((SfTree.SfNode*)*(int*)((nint)handle + 4));
                if (0 != *Module1.GetSgBytes(pointer) || *(int*)((nint)handle + 4) != *(int*)Module1.GetSgLeft(pointer))
                {
                    break;
                }
                *(int*)((nint)handle + 4) = (int)pointer;
            }
            if (0 != *Module1.GetSgBytes((SfTree.SfNode*)*(int*)((nint)handle + 4)))
            {
                Module1.InvalidParameter();
            }
            else
            {
                *(int*)((nint)handle + 4) = (int)pointer;
            }
        }
    }

    /// <summary>
    /// Moves to the in-order successor, the next larger key. Starting on the sentinel is invalid.
    /// With a right subtree it goes to that subtree's leftmost node; otherwise it climbs while it
    /// is a right child and stops at the parent. That parent is the sentinel after the largest
    /// node, so 10 goes to 20, then 30, then the sentinel.
    /// </summary>
    internal static void StepQhBack(QfTree.QfHandle* handle)
    {
        if (!Module1.FzIsNonZero((FzHandle*)handle))
        {
            Module1.InvalidParameter();
        }
        if (0 != *Module1.GetSgBytes((SfTree.SfNode*)*(int*)((nint)handle + 4)))
        {
            Module1.InvalidParameter();
        }
        else if (0 == *Module1.GetSgBytes((SfTree.SfNode*)*(int*)Module1.GetSgRight((SfTree.SfNode*)*(int*)((nint)handle + 4))))
        {
            *(int*)((nint)handle + 4) = (int)Module1.GetSgLeftmost((SfTree.SfNode*)*(int*)Module1.GetSgRight((SfTree.SfNode*)*(int*)((nint)handle + 4)));
        }
        else
        {
            SfTree.SfNode* pointer;
            while (true)
            {
                pointer = (SfTree.SfNode*)*(int*)Module1.GetSgParent((SfTree.SfNode*)*(int*)((nint)handle + 4));
                if (0 != *Module1.GetSgBytes(pointer) || *(int*)((nint)handle + 4) != *(int*)Module1.GetSgRight(pointer))
                {
                    break;
                }
                *(int*)((nint)handle + 4) = (int)pointer;
            }
            *(int*)((nint)handle + 4) = (int)pointer;
        }
    }

    /// <summary>
    /// AdvanceQi goes through MoveQhForward, so it steps to the next smaller key.
    /// </summary>
    internal static QfTree.QfIter* AdvanceQi(QfTree.QfIter* iter)
    {
        Module1.MoveQhForward((QfTree.QfHandle*)iter);
        QfTree.QfIter* result = iter;
        return result;
    }

    /// <summary>
    /// 119304647 items of 36 bytes span 4,294,967,292 bytes, the largest such total below 2^32.
    /// Math.Max with 1 never changes the value.
    /// </summary>
    internal static uint GetRwMaxSize(NativeCopyHelperThree* helper)
    {
        uint result = (uint)(global::System.Math.Max(119304647, 1));
        return result;
    }

    /// <summary>
    /// Zeroes the target first so that SetSsOwner does not pass leftover bytes in fresh memory to
    /// ReleaseNrUse as an old owner.
    /// </summary>
    [System.Runtime.CompilerServices.SpecialName]
    internal static RsItem* CopyConstructRsItem(RsItem* target, RsItem* source)
    {
        Module1.ResetSs((SsHandle*)target);
        Module1.AssignSsFromSs((SsHandle*)target, (SsHandle*)source);
        return target;
    }

    /// <summary>
    /// 0x1fffffff items of 8 bytes span 0xFFFFFFF8 bytes. GetSiMaxSize returns the same cap.
    /// </summary>
    internal static uint GetSaMaxSize(NativeCopyHelperFour* helper)
    {
        uint result = (uint)(global::System.Math.Max(0x1fffffff, 1));
        return result;
    }

    /// <summary>
    /// Moves by offset items of 36 bytes in either direction. The new position must stay between
    /// the offset-12 and offset-16 fields of the object GetFzContainer returns, both ends included. For
    /// example, offset -2 moves 72 bytes back.
    /// </summary>
    internal static QjHandle* AdvanceQj(QjHandle* iter, int offset)
    {
        if (!Module1.FzIsNonZero((FzHandle*)iter))
        {
            Module1.InvalidParameter();
        }
        if ((uint)(*(int*)((nint)iter + 4) + offset * 36) > (uint)(*(int*)((nint)Module1.GetFzContainer((FzHandle*)iter) + 16)) || (uint)(*(int*)((nint)iter + 4) + offset * 36) < (uint)(*(int*)((nint)Module1.GetFzContainer((FzHandle*)iter) + 12)))
        {
            Module1.InvalidParameter();
        }
        *(int*)((nint)iter + 4) = *(int*)((nint)iter + 4) + offset * 36;
        QjHandle* result = iter;
        return result;
    }

    internal static SqHandle* AdvanceSq(SqHandle* iter, int offset)
    {
        Module1.AdvanceQj((QjHandle*)iter, offset);
        SqHandle* result = iter;
        return result;
    }

    internal static StHandle* AdvanceSt(StHandle* iter, int offset)
    {
        Module1.AdvanceQk((QkHandle*)iter, offset);
        StHandle* result = iter;
        return result;
    }

    /// <summary>
    /// Same binding and range check as SetQjValue, applied to 8-byte items.
    /// </summary>
    internal static QkHandle* SetQkValue(QkHandle* iter, RsItem* item, NativeRef* owner)
    {
        Module1.DisposeTdHandle((TdHandle*)iter);
        if (owner == null || (uint)(*(int*)((nint)owner + 12)) > (nuint)(nint)item || !((nuint)(nint)item <= (uint)(*(int*)((nint)owner + 16))))
        {
            Module1.InvalidParameter();
        }
        Module1.SetFzValue((FzHandle*)iter, owner);
        *(int*)((nint)iter + 4) = (int)item;
        return iter;
    }

    internal static TdHandle* DisposeTdHandle(TdHandle* handle)
    {
        Module1.DisposeTeHandle((TeHandle*)handle);
        return handle;
    }

    internal static TeHandle* DisposeTeHandle(TeHandle* handle)
    {
        Module1.ClearFzHandle((FzHandle*)handle);
        return handle;
    }

    /// <summary>
    /// Frees a whole subtree. Recursion handles each right subtree and the loop walks down the left
    /// children, so recursion depth follows right links only. Each node's left link is read before
    /// its memory is freed. FreeSgNode does nothing, so ReleaseSxBlock is the call that frees the
    /// node. The count is left for ClearQf to reset.
    /// </summary>
    internal static void EraseQfSubtree(QfTree* tree, SfTree.SfNode* node)
    {
        SfTree.SfNode* pointer = node;
        while (0 == *Module1.GetSgBytes(pointer))
        {
            Module1.EraseQfSubtree(tree, (SfTree.SfNode*)*(nint*)Module1.GetSgRight(pointer));
            pointer = (SfTree.SfNode*)*(nint*)Module1.GetSgLeft(pointer);
            Module1.FreeSgNode((SxHandle*)((nint)tree + 12), node);
            Module1.ReleaseSxBlock((SxHandle*)((nint)tree + 12), node, 1u);
            node = pointer;
        }
    }

    /// <summary>
    /// Follows right links until the next one is the sentinel. GetSgLeftmost does the same with
    /// left links.
    /// </summary>
    internal static SfTree.SfNode* GetSgRightmost(SfTree.SfNode* node)
    {
        while (0 == *Module1.GetSgBytes((SfTree.SfNode*)*(nint*)Module1.GetSgRight(node)))
        {
            node = (SfTree.SfNode*)*(nint*)Module1.GetSgRight(node);
        }
        SfTree.SfNode* result = node;
        return result;
    }

    internal static SfTree.SfNode* GetSgLeftmost(SfTree.SfNode* node)
    {
        while (0 == *Module1.GetSgBytes((SfTree.SfNode*)*(nint*)Module1.GetSgLeft(node)))
        {
            node = (SfTree.SfNode*)*(nint*)Module1.GetSgLeft(node);
        }
        SfTree.SfNode* result = node;
        return result;
    }

    internal static uint GetSiMaxSize(NativeCopyHelperFive* helper)
    {
        uint result = (uint)(global::System.Math.Max(0x1fffffff, 1));
        return result;
    }

    /// <summary>
    /// The node block comes from AllocateItems with count; the helper argument is unused.
    /// </summary>
    internal static SfTree.SfNode* AllocSgBlock(SxHandle* helper, uint count)
    {
        SfTree.SfNode* result = Module1.AllocateItems(count, (SfTree.SfNode*)null);
        return result;
    }

    /// <summary>
    /// FreeSgNodeOnly has an empty body, so this does nothing.
    /// </summary>
    internal static void FreeSgNode(SxHandle* helper, SfTree.SfNode* node)
    {
        Module1.FreeSgNodeOnly(node);
    }

    /// <summary>
    /// Despite its name, it copies the pointer in source into target through AssignSgPointer.
    /// </summary>
    internal static void FreeSgRange(SyHandle* helper, SfTree.SfNode** target, SfTree.SfNode** source)
    {
        Module1.AssignSgPointer(target, source);
    }

    /// <summary>
    /// The 8-byte counterpart of AdvanceQk, with the same inclusive bounds. For example, offset 3
    /// moves 24 bytes.
    /// </summary>
    internal static QkHandle* AdvanceQk(QkHandle* iter, int offset)
    {
        if (!Module1.FzIsNonZero((FzHandle*)iter))
        {
            Module1.InvalidParameter();
        }
        if ((uint)(*(int*)((nint)iter + 4) + offset * 8) > (uint)(*(int*)((nint)Module1.GetFzContainer((FzHandle*)iter) + 16)) || (uint)(*(int*)((nint)iter + 4) + offset * 8) < (uint)(*(int*)((nint)Module1.GetFzContainer((FzHandle*)iter) + 12)))
        {
            Module1.InvalidParameter();
        }
        *(int*)((nint)iter + 4) = *(int*)((nint)iter + 4) + offset * 8;
        QkHandle* result = iter;
        return result;
    }

    /// <summary>
    /// On equal values MaxIntPtr returns first, and MinIntPtr also returns first.
    /// </summary>
    internal static int* MaxIntPtr(int* first, int* second)
    {
        int* result;
        if (*first < *second)
        {
            result = second;
        }
        else
        {
            result = first;
        }
        return result;
    }

    internal static int* MinIntPtr(int* first, int* second)
    {
        int* result;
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

    /// <summary>
    /// Copies the source's Qw pointer and owner into target through SetSsOwner, so the AddNrUse-then-ReleaseNrUse
    /// order applies.
    /// </summary>
    internal static void AssignSsFromSs(SsHandle* target, SsHandle* source)
    {
        Module1.SetSsOwner(target, (QwHandle*)*(int*)source, (NrHandle*)*(int*)((nint)source + 4));
    }

    internal static void FreeSgPointer(SfTree.SfNode** node)
    {
    }

    /// <summary>
    /// Moves the range through CopyRrLoop with the vector's allocator helper at byte 16, and returns what
    /// CopyRrLoop returns.
    /// </summary>
    internal static RrItem* MoveRrRange(RqVector* vector, RrItem* first, RrItem* last, RrItem* destination)
    {
        RrItem* result = Module1.CopyRrLoop(first, last, destination, (NativeCopyHelperThree*)((nint)vector + 16));
        return result;
    }

    internal static SwHandle* IdentitySwRw(SwHandle* helper, NativeCopyHelperThree* source)
    {
        return helper;
    }

    /// <summary>
    /// Moves the range through CopyRsRange with the vector's allocator helper at byte 8, and returns what
    /// CopyRsRange returns.
    /// </summary>
    internal static RsItem* MoveRsRange(RuVector* vector, RsItem* first, RsItem* last, RsItem* destination)
    {
        RsItem* result = Module1.CopyRsRange(first, last, destination, (NativeCopyHelperFour*)((nint)vector + 8));
        return result;
    }

    internal static SwHandle* IdentitySwSa(SwHandle* helper, NativeCopyHelperFour* source)
    {
        return helper;
    }

    /// <summary>
    /// Skips the swap when both pointers name the same byte.
    /// </summary>
    internal static void SwapSbytes(sbyte* first, sbyte* second)
    {
        if (first != second)
        {
            sbyte b = *first;
            *first = *second;
            *second = b;
        }
    }

    internal static SyHandle* IdentitySy(SyHandle* helper, NativeCopyHelperFive* source)
    {
        return helper;
    }

    internal static SxHandle* IdentitySx(SxHandle* helper, NativeCopyHelperFive* source)
    {
        return helper;
    }

    internal static void FreeSgNodeOnly(SfTree.SfNode* node)
    {
    }

    /// <summary>
    /// Copies the 4-byte pointer from source into target when target is non-null.
    /// </summary>
    internal static void AssignSgPointer(SfTree.SfNode** target, SfTree.SfNode** source)
    {
        void* pointer = (void*)target;
        SfTree.SfNode** slot = (SfTree.SfNode**)Module1.SelectVoidPointer(4u, pointer);
        if (slot != null)
        {
            *(int*)slot = *(int*)source;
        }
    }

    internal static SwHandle* IdentitySwSi(SwHandle* helper, NativeCopyHelperFive* source)
    {
        return helper;
    }

    /// <summary>
    /// Releases the RhHandle at byte 16 that InitReHandle set up.
    /// </summary>
    internal static void DisposeReHandle(ReHandle* handle)
    {
        Module1.ReleaseRhHandle((RhHandle*)((nint)handle + 16));
    }

    /// <summary>
    /// Resets the item, then hands it and value to CreateRsOwner.
    /// </summary>
    internal static RsItem* SetRsQw(RsItem* item, QwHandle* value)
    {
        Module1.ResetSs((SsHandle*)item);
        Module1.CreateRsOwner(item, value);
        return item;
    }

    /// <summary>
    /// CompareRrPointers and CompareRsPointers ignore their arguments and return default values, as
    /// GetRrQq and GetRsQr do.
    /// </summary>
    internal static QpResult CompareRrPointers(RrItem** first, RrItem** second)
    {
        QpResult result = default(QpResult);
        return result;
    }

    internal static QpResult CompareRsPointers(RsItem** first, RsItem** second)
    {
        QpResult result = default(QpResult);
        return result;
    }

    /// <summary>
    /// Walks [first, last) in 36-byte steps and calls ReleaseRwItem on each item. DisposeRrItem is
    /// empty, so no item changes. last must lie a whole number of steps from first, or the loop
    /// never meets it.
    /// </summary>
    internal static void MoveRrLoop(RrItem* first, RrItem* last, NativeCopyHelperThree* helper, QpResult tag)
    {
        while ((nint)first != (nint)last)
        {
            Module1.ReleaseRwItem(helper, first);
            first = (RrItem*)((nint)first + 36);
        }
    }

    /// <summary>
    /// Reads the first pointer stored at items; the tag value is unused.
    /// </summary>
    internal static RrItem* GetRrFirst(RrItem** items)
    {
        RrItem* result;
        QsTag tag = default(QsTag);

        result = Module1.GetRrPointer(items, tag);
        return result;
    }

    internal static GyHandle* IdentityGyRr(GyHandle* handle, RrItem** first, RrItem** second)
    {
        GyHandle* result = handle;
        return result;
    }

    internal static QqResult GetRrQq(RrItem** items)
    {
        QqResult result = default(QqResult);
        return result;
    }

    /// <summary>
    /// Walks [first, last) in 8-byte steps. ReleaseSaItem leads to DisposeRsItem, which passes each
    /// owner to ReleaseNrUse without freeing item memory, because flags is 0.
    /// </summary>
    internal static void MoveRsLoop(RsItem* first, RsItem* last, NativeCopyHelperFour* helper, QpResult tag)
    {
        while ((nint)first != (nint)last)
        {
            Module1.ReleaseSaItem(helper, first);
            first = (RsItem*)((nint)first + 8);
        }
    }

    internal static RsItem* GetRsFirst(RsItem** items)
    {
        RsItem* result;
        QsTag tag = default(QsTag);

        result = Module1.GetRsPointer(items, tag);
        return result;
    }

    /// <summary>
    /// Assigns source to every item in [first, last). Each assignment goes through SetSsOwner, so
    /// source's owner receives one AddNrUse per item.
    /// </summary>
    internal static void MoveRsBetween(RsItem* first, RsItem* last, RsItem* source)
    {
        while ((nint)first != (nint)last)
        {
            Module1.AssignRsItem(first, source);
            first = (RsItem*)((nint)first + 8);
        }
    }

    internal static GyHandle* IdentityGyRs(GyHandle* handle, RsItem** first, RsItem** second)
    {
        GyHandle* result = handle;
        return result;
    }

    internal static QrResult GetRsQr(RsItem** items)
    {
        QrResult result = default(QrResult);
        return result;
    }

    /// <summary>
    /// Forwards the range to DestroyRrRange; the helper is unused.
    /// </summary>
    internal static void ReleaseRwRange(NativeCopyHelperThree* helper, RrItem* first, RrItem* last)
    {
        Module1.DestroyRrRange(first, last);
    }

    internal static void ReleaseRwItem(NativeCopyHelperThree* helper, RrItem* item)
    {
        Module1.DisposeRrItem(item);
    }

    /// <summary>
    /// Forwards the range to DestroyRsRange; the helper is unused.
    /// </summary>
    internal static void ReleaseSaRange(NativeCopyHelperFour* helper, RsItem* first, RsItem* last)
    {
        Module1.DestroyRsRange(first, last);
    }

    internal static void ReleaseSaItem(NativeCopyHelperFour* helper, RsItem* item)
    {
        Module1.ClearRsBlock(item);
    }

    /// <summary>
    /// Forwards to CopyRrRange; the category and tag arguments are unused.
    /// </summary>
    internal static RrItem* MoveRrFull(RrItem* first, RrItem* last, RrItem* destination, NativeCopyHelperThree* helper, QqResult category, HaTag tag)
    {
        RrItem* result = Module1.CopyRrRange(first, last, destination, helper);
        return result;
    }

    internal static RrItem* GetRrPointer(RrItem** items, QsTag tag)
    {
        RrItem* result = (RrItem*)*(int*)items;
        return result;
    }

    internal static RsItem* GetRsPointer(RsItem** items, QsTag tag)
    {
        RsItem* result = (RsItem*)*(int*)items;
        return result;
    }

    /// <summary>
    /// Walks the source backwards from last to first while stepping destination back in parallel,
    /// swapping each pair. Working from the end keeps overlapping ranges correct when the
    /// destination lies after the source. Because items are swapped, the source slots end up
    /// holding the destination's old contents. It returns the new start of the destination; three
    /// items leave it 24 bytes before where it began.
    /// </summary>
    internal static RsItem* MoveRsFull(RsItem* first, RsItem* last, RsItem* destination, QtTag tag, QrResult category, HaTag marker)
    {
        while ((nint)first != (nint)last)
        {
            last = (RsItem*)((nint)last - 8);
            destination = (RsItem*)((nint)destination - 8);
            Module1.SwapRsPointers(destination, last);
        }
        RsItem* result = destination;
        return result;
    }

    internal static void DisposeRrItem(RrItem* item)
    {
    }

    internal static void ClearRsBlock(RsItem* item)
    {
        Module1.AllocRsVoidBlock(item, 0u);
    }

    /// <summary>
    /// Despite its name, it releases the handle with ReleaseQx and frees the memory when bit 0 of
    /// flags is set.
    /// </summary>
    internal static void* AllocQwBlock(QwHandle* handle, uint flags)
    {
        Module1.ReleaseQwHandle(handle);
        if ((flags & 1u) != 0)
        {
            Module1.NativeFree((void*)handle);
        }
        void* pointer = (void*)handle;
        return pointer;
    }

    internal static void* AllocRsVoidBlock(RsItem* item, uint flags)
    {
        Module1.DisposeRsItem(item);
        if ((flags & 1u) != 0)
        {
            Module1.NativeFree((void*)item);
        }
        void* pointer = (void*)item;
        return pointer;
    }

    /// <summary>
    /// Takes the pointer stored at byte 4 and, when it is non-null, releases it as a Qx and frees
    /// its memory.
    /// </summary>
    internal static void InitTfHandle(TfHandle* handle)
    {
        QwHandle* value = (QwHandle*)Module1.GetNrPointer((NrHandle*)handle);
        if (null != value)
        {
            Module1.AllocQwBlock(value, 1u);
        }
    }

    internal static void DisposeTfHandle(TfHandle* handle)
    {
        Module1.DeleteNrOwner((NrHandle*)handle);
    }

    /// <summary>
    /// Sets the owner through SetSsOwner; the NoOpVoidPointers call that follows has an empty body.
    /// </summary>
    internal static void SetRsOwner(RsItem* item, QwHandle* value, NrHandle* owner)
    {
        Module1.SetSsOwner((SsHandle*)item, value, owner);
        Module1.NoOpVoidPointers((void*)value, (void*)owner);
    }

    /// <summary>
    /// Three forwarding layers end in SwapSsPointers.
    /// </summary>
    internal static void SwapRsPointers(RsItem* first, RsItem* second)
    {
        Module1.SwapRsAlt(first, second);
    }

    internal static void SwapRsAlt(RsItem* first, RsItem* second)
    {
        Module1.SwapRsOther(first, second);
    }

    internal static void SwapRsOther(RsItem* first, RsItem* second)
    {
        Module1.SwapSsPointers((SsHandle*)first, (SsHandle*)second);
    }

    /// <summary>
    /// Swaps the owner fields and then the Qw pointers. Neither AddNrUse nor ReleaseNrUse runs, so owners move
    /// with their items unchanged.
    /// </summary>
    internal static void SwapSsPointers(SsHandle* first, SsHandle* second)
    {
        Module1.SwapNrPointers((NrHandle**)((nint)first + 4), (NrHandle**)((nint)second + 4));
        Module1.SwapQwPointers((QwHandle**)first, (QwHandle**)second);
    }

    /// <summary>
    /// Skips the swap when both slots are the same address; SwapQwPointers below uses the same
    /// guard.
    /// </summary>
    internal static void SwapNrPointers(NrHandle** first, NrHandle** second)
    {
        if ((nint)first != (nint)second)
        {
            NrHandle* temp = (NrHandle*)*(int*)first;
            *(int*)first = *(int*)second;
            *(int*)second = (int)temp;
        }
    }

    internal static void SwapQwPointers(QwHandle** first, QwHandle** second)
    {
        if ((nint)first != (nint)second)
        {
            QwHandle* temp = (QwHandle*)*(int*)first;
            *(int*)first = *(int*)second;
            *(int*)second = (int)temp;
        }
    }
}
