/*
 * The native types Module1.cs reads, as plain structs with the size and the fields it reads by
 * byte offset (32-bit layout, as the code reads them). The tree nodes keep left, parent and right
 * links at 0, 4 and 8 and their payload at 12; the trees keep their head node's address at 24;
 * iterators keep their owner at 0 and their node at 4.
 */
using System.Runtime.InteropServices;

// the slot the module-load messages go through: a GCHandle's value in its first four bytes
[StructLayout(LayoutKind.Sequential, Size = 4)]
struct ModuleLoadState { }
[StructLayout(LayoutKind.Sequential, Size = 4)]
struct GCHandleSlot { }

struct p
{
	internal enum q { }
}

// any type of this module (its Module resolves method tokens)
struct ModuleTypeAnchor { }

// a counted string: its characters start at 4 and its length is at 20, its capacity at 24
[StructLayout(LayoutKind.Sequential, Size = 28)]
struct CountedString { }
// a block holding a CountedString at 12
[StructLayout(LayoutKind.Sequential, Size = 40)]
struct CountedStringBlock { }
// the string kind the trees are keyed by (same layout as CountedString)
[StructLayout(LayoutKind.Sequential, Size = 28)]
struct KeyString { }
[StructLayout(LayoutKind.Sequential, Size = 28)]
struct KeyTreeValue { }
[StructLayout(LayoutKind.Sequential, Size = 28)]
struct CompactKeyTreeValue { }

// index callback status and state
enum IndexCallbackStatus { }
[StructLayout(LayoutKind.Sequential, Size = 4)]
struct IndexCallbackState { }

// 16 bytes compared for equality
[StructLayout(LayoutKind.Sequential, Size = 16)]
struct SixteenByteBlock { }

[StructLayout(LayoutKind.Sequential, Size = 4)]
struct ih { }
[StructLayout(LayoutKind.Sequential, Size = 4)]
struct ii { }

// holders of one address at 0
[StructLayout(LayoutKind.Sequential, Size = 4)]
struct HGlobalBufferHolder { }
[StructLayout(LayoutKind.Sequential, Size = 4)]
struct HGlobalBlockHolder { }
[StructLayout(LayoutKind.Sequential, Size = 4)]
struct jd { }
[StructLayout(LayoutKind.Sequential, Size = 4)]
struct jf { }
[StructLayout(LayoutKind.Sequential, Size = 4)]
struct jh { }
[StructLayout(LayoutKind.Sequential, Size = 4)]
struct jl { }
[StructLayout(LayoutKind.Sequential, Size = 4)]
struct TrackedIteratorHolder { }
// holder of an im at 4
[StructLayout(LayoutKind.Sequential, Size = 8)]
struct jy { }
[StructLayout(LayoutKind.Sequential, Size = 4)]
struct im { }

// tree kinds: node payload at 12, colour and nil bytes at 48 and 49 (EntryNode, KeyNode) or 44 and 45 (CompactKeyNode)
struct EntryTreeKind
{
	[StructLayout(LayoutKind.Sequential, Size = 52)]
	internal struct EntryNode { }
}
struct KeyTreeKind
{
	[StructLayout(LayoutKind.Sequential, Size = 52)]
	internal struct KeyNode { }
}
struct CompactKeyTreeKind
{
	[StructLayout(LayoutKind.Sequential, Size = 48)]
	internal struct CompactKeyNode { }
}
// an EntryNode's payload
[StructLayout(LayoutKind.Sequential, Size = 36)]
struct EntryPayload { }

// trees: head node address at 24; KeyIterator/CompactKeyIterator iterators (owner at 0, node at 4); KeyHeader/CompactKeyHeader copies of
// a tree's first word and head
[StructLayout(LayoutKind.Sequential, Size = 32)]
struct EntryTree { }
[StructLayout(LayoutKind.Sequential, Size = 32)]
struct KeyTree
{
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	internal struct KeyIterator { }
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	internal struct KeyHeader { }
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
struct CompactKeyTree
{
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	internal struct CompactKeyIterator { }
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	internal struct CompactKeyHeader { }
}

// allocators and comparers (no state read)
struct EntryNodeAllocator { }
struct KeyNodeAllocator { }
struct CompactKeyNodeAllocator { }
struct KeyComparer { }
struct iz { }
struct js { }

// a float buffer: allocator at 8, first, last and end addresses at 12, 16 and 20
[StructLayout(LayoutKind.Sequential, Size = 24)]
struct FloatBuffer { }
[StructLayout(LayoutKind.Sequential, Size = 4)]
struct NativeValue { }
