/*
 * The rest of Module1: the native structs and handles it passes around, declared as plain structs
 * with the fields the code reads (pointer slots widened to nint on the burn path), and the C
 * runtime and C++ library helpers (operator new/delete, locks, std::string, std::exception,
 * std::map and std::vector internals) that the module calls by their compiled names.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Tests")]

/// <summary>The native writer behind melvimex.DVDWriter.Writer: the engine project and menu
/// root, the callbacks the engine reaches through it, the progress smoothing, the title table
/// (movie index to title number) and the button records kept between buildMenu and setupLinks.</summary>
internal struct QeHandle
{
    public HpHandle project;
    public RfHandle menus;
    public RmHandle message;
    public RnHandle progress;
    public RoHandle cancelled;
    public RdState smoothing;
    public ReHandle titles;
    public RqVector buttons;
    public int topMenu;
}

/// <summary>An engine project; VideoStandard is its video standard, Callbacks the callbacks it reports through.</summary>
public struct HpHandle
{
    public nint value;
    public enum VideoStandard { NTSC = 0, PAL = 1 }
    /// <summary>progress: int(void* context, uint step, uint stepCount, double progress), nonzero
    /// to cancel; message: void(void* context, char* text). Kept as void* (Mono cannot load
    /// function-pointer fields).</summary>
    public unsafe struct Callbacks { public void* context; public void* progress; public void* message; }
}
internal struct DeviceHandle { public nint value; }
public struct DeviceContext { public nint value; public struct HsTable { } public struct HsValue { } }
/// <summary>The media state of a selected drive: 0 ready, 1 none, 2 write-protected, 3 incompatible.</summary>
internal struct DeviceStatus { public nint device; public int media; }
internal unsafe struct PwHandle { public char* text; }
internal struct UnicodeHandle { public nint text; }
internal struct AnsiHandle { public nint text; }
/// <summary>A title set being imported and a title: the project they belong to and their number.</summary>
internal struct TtHandle { public nint project; public int number; }
internal struct TiHandle { public nint project; public int number; public struct TiTj { } }
internal struct RfHandle { public nint value; }
/// <summary>A menu page: its number, given back by the engine, and the background movie and
/// overlay image it is created with.</summary>
internal unsafe struct ToHandle
{
    public nint value;
    public char* background;
    public char* overlay;
    public enum ToTp { TopMenu = 0, ChapterMenu = 1 }
}
/// <summary>A link target: a title number (above 0) or a menu page (0 or below, negated).</summary>
internal struct TlHandle { public int target; }
/// <summary>A menu button: its page, bounds, the three highlight colours (0xRRGGBB) and its link.</summary>
internal struct RrItem { public int menu, left, top, width, height, color1, color2, color3, link; }
internal struct RmHandle { public nint handle; }
internal struct RnHandle { public nint handle; }
internal struct RoHandle { public nint handle; }
internal struct RdState { public int step; public int restarts; public double last; }
internal unsafe struct ReHandle { public RfHandle* source; public int count; public RhHandle map; }
internal struct RpHandle { public int key; public int value; }

/// <summary>std::map&lt;int,int&gt;: head (sentinel) node at 24, size at 32.</summary>
[StructLayout(LayoutKind.Explicit, Size = 40)]
internal struct QfTree
{
    [FieldOffset(0)] public nint proxy;
    [FieldOffset(24)] public nint head;
    [FieldOffset(32)] public int size;
    public struct QfIter { public nint owner; public nint node; }
    public struct QfHandle { public nint owner; public nint node; }
}
[StructLayout(LayoutKind.Explicit, Size = 40)]
internal struct RhHandle { [FieldOffset(24)] public nint head; }
internal struct SfTree
{
    /// <summary>left 0, parent 8, right 16, key/value pair 24, colour 32 (0 red, 1 black), nil flag 33.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 40)]
    public struct SfNode
    {
        [FieldOffset(0)] public nint left;
        [FieldOffset(8)] public nint parent;
        [FieldOffset(16)] public nint right;
        [FieldOffset(24)] public RpHandle pair;
        [FieldOffset(32)] public sbyte color;
        [FieldOffset(33)] public sbyte isnil;
    }
}
/// <summary>std::vector&lt;RrItem&gt;: allocator at 16, first 24, last 32, end of storage 40.</summary>
[StructLayout(LayoutKind.Explicit, Size = 48)]
internal struct RqVector
{
    [FieldOffset(24)] public nint first;
    [FieldOffset(32)] public nint last;
    [FieldOffset(40)] public nint end;
}

/// <summary>std::string and std::wstring: the text (null while empty) and its length.</summary>
internal unsafe struct NativeBuffer { public sbyte* text; public uint length; }
internal unsafe struct OvHandle { public char* text; public uint length; }
/// <summary>std::exception: its message.</summary>
internal unsafe struct DeviceSession { public sbyte* what; }

// Handles and helpers that are only passed around or read through offsets off the burn path.
internal struct ModuleContext { public int handle; }
internal struct GcHandleSlot { public int handle; }
internal struct NameSource { public int a, b, c; public NativeBuffer name; }
internal struct NameSourceB { public int a, b, c; public NativeBuffer name; }
internal struct NativeRef { public int first; }
internal struct FreeNode { public int next; public int header; }
internal struct OoHandle { public int kind, length, text; public NativeBuffer buffer; }
internal struct RlHandle { public int kind, length, text; public OvHandle buffer; }
internal struct PbHandle { public int device; }
internal struct CuHandle { public int value; }
internal struct FzHandle { public int owner; }
internal struct NrHandle { public int uses; public int pointer; }
internal struct NsHandle { }
internal struct PyHandle { public int kind; public int pad; public double value; }
internal struct QvHandle { public nint value; }
internal struct QwHandle { public nint value; }
internal struct QxHandle
{
    public nint value;
    public struct QxInner { public enum QxInnerDeep { } }
    public struct RbValue { }
    public struct RcValue { }
}
internal struct QjHandle { public int owner; public int item; }
internal struct QkHandle { public int owner; public int item; }
internal struct SqHandle { public int owner; public int item; }
internal struct StHandle { public int owner; public int item; }
internal struct RsItem { public int qw; public int owner; }
internal struct RuVector { public int proxy, pad, helper, first, last, end; }
internal struct SsHandle { public int qw; public int owner; }
internal struct SzHandle { public int owner; }
internal struct TaHandle { public int owner; }
internal struct TbHandle { public int owner; }
internal struct TcHandle { public int owner; }
internal struct TdHandle { public int owner; }
internal struct TeHandle { public int owner; }
internal struct TfHandle { public int uses; public int pointer; }
internal struct RvHandle { }
internal struct RzHandle { }
internal struct SdHandle { }
internal struct SeHandle { }
internal struct ShHandle { }
internal struct GyHandle { }
internal struct HaTag { }
internal struct QpResult { }
internal struct QqResult { }
internal struct QrResult { }
internal struct QsTag { }
internal struct QtTag { }
internal struct QoComparer { }
internal struct SwHandle { }
internal struct SxHandle { }
internal struct SyHandle { }
internal struct NativeCopyHelperOne { }
internal struct NativeCopyHelperTwo { }
internal struct NativeCopyHelperThree { }
internal struct NativeCopyHelperFour { }
internal struct NativeCopyHelperFive { }
internal struct TrHandle { public nint value; }
internal struct TsHandle { public nint value; }
internal struct TuHandle { public nint value; }
internal struct TvHandle { public nint value; }
internal struct RiHandle { public nint value; }
internal struct FrHandle { public nint value; }
internal struct sp { }
internal struct sr { }
internal struct su { }
internal sealed class HoType { }
internal static class bm { public enum NativeHandle { } }
internal static class dm { public struct NodeHeader { } }
internal static class pr { public struct PvHandle { } public struct PuHandle { } }

internal unsafe partial class Module1
{
    // Module start-up state of the C++ runtime.
    internal static uint ace = 0xFFFFFFFF;
    internal static uint aby = 0xFFFFFFFF;
    internal static bool vc, vd, ve, vn;
    internal static int vf;
    internal static int acb;
    internal static FreeNode* xj;
    internal static uint yx;
    internal static void** yz;
    internal static void** za;

    static readonly nint PointerCookie = (nint)new Random().Next(1, int.MaxValue);
    static readonly Dictionary<int, object> CrtLocks = new Dictionary<int, object>();
    static readonly sbyte* EmptyText = (sbyte*)Marshal.AllocHGlobal(sizeof(char));

    internal static bool IsDefaultDomain() => AppDomain.CurrentDomain.IsDefaultAppDomain();
    internal static bool IsNonDefaultDomain() => !AppDomain.CurrentDomain.IsDefaultAppDomain();
    internal static void InitializeDefaultDomain() { }
    internal static void adx() { }
    internal static void aea() { }
    internal static void DrainFreeListOnLastUnload() => DrainFreeList();

    internal static object CrtLock(int lockId)
    {
        lock (CrtLocks)
        {
            object value;
            if (!CrtLocks.TryGetValue(lockId, out value)) CrtLocks[lockId] = value = new object();
            return value;
        }
    }

    internal static int StrLen(sbyte* text)
    {
        int n = 0;
        while (text[n] != 0) n++;
        return n;
    }

    /// <summary>std::basic_string::assign: copies count characters into a new block, then frees the old one.</summary>
    internal static T* AssignText<T>(T** text, uint* length, T* source, uint count) where T : unmanaged
    {
        T* copy = (T*)NativeAlloc((uint)((count + 1) * sizeof(T)));
        for (uint i = 0; i < count; i++) copy[i] = source[i];
        copy[count] = default(T);
        NativeFree(*text);
        *text = copy;
        *length = count;
        return copy;
    }

    internal static void FillText<T>(T** text, uint* length, uint count, T character) where T : unmanaged
    {
        T* copy = (T*)NativeAlloc((uint)((count + 1) * sizeof(T)));
        for (uint i = 0; i < count; i++) copy[i] = character;
        copy[count] = default(T);
        NativeFree(*text);
        *text = copy;
        *length = count;
    }

    internal static sbyte* DuplicateText(sbyte* text)
    {
        if (text == null) return null;
        sbyte* copy = null;
        uint length;
        AssignText(&copy, &length, text, (uint)StrLen(text));
        return copy;
    }

    // The lock object of the module (a GCHandle kept in managedObjectHandle).
    internal static void StoreLockObject(object value) => managedObjectHandle = (void*)GCHandle.ToIntPtr(GCHandle.Alloc(value));
    internal static object GetLockObject() => managedObjectHandle == null ? null : GCHandle.FromIntPtr((IntPtr)managedObjectHandle).Target;
    internal static void FreeLockObject()
    {
        if (managedObjectHandle != null) GCHandle.FromIntPtr((IntPtr)managedObjectHandle).Free();
        managedObjectHandle = null;
    }

    internal static void DestroyFreeNode(FreeNode* node) { }
    internal static void CopyDeviceContext(DeviceContext* target, DeviceContext* source) => target->value = source->value;
    internal static void DestroyItem(sp* handle) { }
    internal static void DestroyItem(sr* handle) { }
    internal static void DestroyItem(su* handle) { }

    /// <summary>std::allocator::allocate: count items of T, or bad_alloc (OutOfMemoryException) past 4 GB.</summary>
    internal static T* AllocateItems<T>(uint count, T* hint) where T : unmanaged
    {
        if ((ulong)count * (ulong)sizeof(T) > uint.MaxValue) throw new OutOfMemoryException();
        return (T*)NativeAlloc((uint)(count * sizeof(T)));
    }

    /// <summary>uninitialized_fill_n of RrItem and of shared_ptr items.</summary>
    internal static void FillRrItems(RrItem* first, uint count, RrItem* value, NativeCopyHelperThree* helper)
    {
        for (uint i = 0; i < count; i++) first[i] = *value;
    }
    internal static void FillRsItems(RsItem* first, uint count, RsItem* value, NativeCopyHelperFour* helper)
    {
        for (uint i = 0; i < count; i++) CopyConstructRsItem((RsItem*)((nint)first + (int)(i * 8u)), value);
    }

    // Destroying ranges.
    internal static void DestroyRrRange(RrItem* first, RrItem* last) => MoveRrLoop(first, last, null, default(QpResult));
    internal static void DestroyRsRange(RsItem* first, RsItem* last) => MoveRsLoop(first, last, null, default(QpResult));
    internal static void DestroyRrRange(RrItem* first, RrItem* last, NativeCopyHelperThree* helper) => MoveRrLoop(first, last, helper, default(QpResult));
    internal static void DestroyRsRange(RsItem* first, RsItem* last, NativeCopyHelperFour* helper) => MoveRsLoop(first, last, helper, default(QpResult));

    // uninitialized_copy, returning the end of the copy.
    internal static RrItem* CopyRrLoop(RrItem* first, RrItem* last, RrItem* destination, NativeCopyHelperThree* helper)
    {
        for (; first != last; first++, destination++) *destination = *first;
        return destination;
    }
    internal static RrItem* CopyRrRange(RrItem* first, RrItem* last, RrItem* destination, NativeCopyHelperThree* helper) => CopyRrLoop(first, last, destination, helper);
    internal static RsItem* CopyRsRange(RsItem* first, RsItem* last, RsItem* destination, NativeCopyHelperFour* helper)
    {
        for (; first != last; first = (RsItem*)((nint)first + 8), destination = (RsItem*)((nint)destination + 8))
            CopyConstructRsItem(destination, first);
        return destination;
    }

    // shared_ptr: the control block counts its owners and deletes the object with the last one.
    internal static void CreateRsOwner(RsItem* item, QwHandle* value)
    {
        NrHandle* owner = (NrHandle*)NativeAlloc((uint)sizeof(NrHandle));
        owner->uses = 0;
        owner->pointer = (int)value;
        SetSsOwner((SsHandle*)item, value, owner);
    }
    internal static void AddNrUse(NrHandle* owner) => owner->uses++;
    internal static void ReleaseNrUse(NrHandle* owner)
    {
        if (--owner->uses == 0) DeleteNrOwner(owner);
    }
    internal static void DeleteNrOwner(NrHandle* owner)
    {
        InitTfHandle((TfHandle*)owner);
        NativeFree(owner);
    }

    /// <summary>The container an iterator belongs to, through the proxy its owner field names.</summary>
    internal static void* GetFzContainer(FzHandle* iter) => (void*)*(int*)(nint)iter->owner;

    internal static void ThrowRqTooLong() => throw new OverflowException("vector<T> too long");
    internal static void ThrowRuTooLong() => throw new OverflowException("vector<T> too long");

    /// <summary>The native writer's destructor: releases the project, the title table, the button
    /// records and the callbacks it holds.</summary>
    internal static void DestroyWriter(QeHandle* writer)
    {
        if (writer->project.value != 0) ReleaseQx((QxHandle*)&writer->project);
        DisposeReHandle(&writer->titles);
        ClearRq(&writer->buttons);
        if (writer->message.handle != 0) FreeRmHandle(&writer->message);
        if (writer->progress.handle != 0) FreeRnHandle(&writer->progress);
        if (writer->cancelled.handle != 0) FreeRoHandle(&writer->cancelled);
    }

    /// <summary>std::map constructor: head node, no proxy.</summary>
    internal static void InitRhHandle(RhHandle* map)
    {
        *(QfTree*)map = default(QfTree);
        InitQf((QfTree*)map);
    }

    /// <summary>std::map destructor: frees every node and then the head node.</summary>
    internal static void DestroyQf(QfTree* tree)
    {
        if (tree->head == 0) return;
        ClearQf(tree);
        NativeFree((void*)tree->head);
        tree->head = 0;
    }

    /// <summary>The head node of a new map: black, all links to itself.</summary>
    internal static SfTree.SfNode* CreateQfSentinel(QfTree* tree)
    {
        SfTree.SfNode* node = AllocSgBlock((SxHandle*)((nint)tree + 12), 1u);
        node->left = node->parent = node->right = (nint)node;
        node->color = 1;
        node->isnil = 0;
        return node;
    }

    /// <summary>std::map::insert of one key/value pair: a red node under its search position, then
    /// the red-black fix-up with the tree's rotations. Returns false, inserting nothing, when the
    /// key is present.</summary>
    internal static bool InsertQfPair(QfTree* tree, int key, int value)
    {
        SfTree.SfNode* head = (SfTree.SfNode*)tree->head;
        SfTree.SfNode* found = FindQfNode(tree, &key);
        if (found != head && !IsKeyLess(null, &key, GetSgValue(found))) return false;
        SfTree.SfNode* where = head;
        bool left = true;
        for (SfTree.SfNode* node = (SfTree.SfNode*)*GetQfRoot(tree); 0 == *GetSgBytes(node); )
        {
            where = node;
            left = IsKeyLess(null, &key, GetSgValue(node));
            node = (SfTree.SfNode*)(left ? node->left : node->right);
        }
        SfTree.SfNode* added = AllocSgBlock((SxHandle*)((nint)tree + 12), 1u);
        added->left = added->right = (nint)head;
        added->parent = (nint)where;
        added->color = 0;
        added->isnil = 0;
        SetRpPair(&added->pair, &key, &value);
        tree->size++;
        if (where == head)
        {
            head->parent = head->left = head->right = (nint)added;
        }
        else if (left)
        {
            where->left = (nint)added;
            if (where == *GetQfTail(tree)) *GetQfTail(tree) = added;
        }
        else
        {
            where->right = (nint)added;
            if (where == *GetQfHead(tree)) *GetQfHead(tree) = added;
        }
        for (SfTree.SfNode* node = added; ((SfTree.SfNode*)node->parent)->color == 0; )
        {
            SfTree.SfNode* parent = (SfTree.SfNode*)node->parent;
            SfTree.SfNode* grand = (SfTree.SfNode*)parent->parent;
            bool onLeft = parent == (SfTree.SfNode*)grand->left;
            SfTree.SfNode* uncle = (SfTree.SfNode*)(onLeft ? grand->right : grand->left);
            if (uncle->color == 0)
            {
                parent->color = uncle->color = 1;
                grand->color = 0;
                node = grand;
                continue;
            }
            if (onLeft && node == (SfTree.SfNode*)parent->right)
            {
                node = parent;
                RemoveQfNode(tree, node);
            }
            else if (!onLeft && node == (SfTree.SfNode*)parent->left)
            {
                node = parent;
                RemoveQfNodeAlt(tree, node);
            }
            ((SfTree.SfNode*)node->parent)->color = 1;
            grand->color = 0;
            if (onLeft) RemoveQfNodeAlt(tree, grand);
            else RemoveQfNode(tree, grand);
        }
        ((SfTree.SfNode*)*GetQfRoot(tree))->color = 1;
        return true;
    }
}
