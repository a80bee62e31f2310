/*
 * The native types Module1.cs reads, as plain structs with the size and the fields it reads by
 * byte offset (32-bit layout, as the code reads them). The tree nodes keep left, parent and right
 * links at 0, 4 and 8 and their payload at 12; the trees keep their head node's address at 24;
 * iterators keep their owner at 0 and their node at 4.
 */
using System.Runtime.InteropServices;

// the slot the module-load messages go through: a GCHandle's value in its first four bytes
[StructLayout(LayoutKind.Sequential, Size = 4)]
struct e { }
[StructLayout(LayoutKind.Sequential, Size = 4)]
struct f { }

struct p
{
	internal enum q { }
}

// any type of this module (its Module resolves method tokens)
struct bi { }

// a counted string: its characters start at 4 and its length is at 20, its capacity at 24
[StructLayout(LayoutKind.Sequential, Size = 28)]
struct aj { }
// a block holding an aj at 12
[StructLayout(LayoutKind.Sequential, Size = 40)]
struct ai { }
// the string kind the trees are keyed by (same layout as aj)
[StructLayout(LayoutKind.Sequential, Size = 28)]
struct dg { }
[StructLayout(LayoutKind.Sequential, Size = 28)]
struct je { }
[StructLayout(LayoutKind.Sequential, Size = 28)]
struct jg { }

// index callback status and state
enum gj { }
[StructLayout(LayoutKind.Sequential, Size = 4)]
struct gk { }

// 16 bytes compared for equality
[StructLayout(LayoutKind.Sequential, Size = 16)]
struct d { }

[StructLayout(LayoutKind.Sequential, Size = 4)]
struct ih { }
[StructLayout(LayoutKind.Sequential, Size = 4)]
struct ii { }

// holders of one address at 0
[StructLayout(LayoutKind.Sequential, Size = 4)]
struct ij { }
[StructLayout(LayoutKind.Sequential, Size = 4)]
struct ik { }
[StructLayout(LayoutKind.Sequential, Size = 4)]
struct jd { }
[StructLayout(LayoutKind.Sequential, Size = 4)]
struct jf { }
[StructLayout(LayoutKind.Sequential, Size = 4)]
struct jh { }
[StructLayout(LayoutKind.Sequential, Size = 4)]
struct jl { }
[StructLayout(LayoutKind.Sequential, Size = 4)]
struct ml { }
// holder of an im at 4
[StructLayout(LayoutKind.Sequential, Size = 8)]
struct jy { }
[StructLayout(LayoutKind.Sequential, Size = 4)]
struct im { }

// tree kinds: node payload at 12, colour and nil bytes at 48 and 49 (jn, jp) or 44 and 45 (jr)
struct jm
{
	[StructLayout(LayoutKind.Sequential, Size = 52)]
	internal struct jn { }
}
struct jo
{
	[StructLayout(LayoutKind.Sequential, Size = 52)]
	internal struct jp { }
}
struct jq
{
	[StructLayout(LayoutKind.Sequential, Size = 48)]
	internal struct jr { }
}
// a jn's payload
[StructLayout(LayoutKind.Sequential, Size = 36)]
struct jc { }

// trees: head node address at 24; hx/ia iterators (owner at 0, node at 4); hy/ib copies of
// a tree's first word and head
[StructLayout(LayoutKind.Sequential, Size = 32)]
struct ht { }
[StructLayout(LayoutKind.Sequential, Size = 32)]
struct hw
{
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	internal struct hx { }
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	internal struct hy { }
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
struct hz
{
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	internal struct ia { }
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	internal struct ib { }
}

// allocators and comparers (no state read)
struct jt { }
struct jv { }
struct jx { }
struct ig { }
struct iz { }
struct js { }

// a float buffer: allocator at 8, first, last and end addresses at 12, 16 and 20
[StructLayout(LayoutKind.Sequential, Size = 24)]
struct jb { }
[StructLayout(LayoutKind.Sequential, Size = 4)]
struct NativeValue { }
