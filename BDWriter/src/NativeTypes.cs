/*
 * The native types the writer passes to and from the Blu-ray authoring engine, as plain structs.
 * Every engine object (writer, medium drive, drive handle) starts with a cs_object, which is also
 * the error info an engine call leaves its failure on; the engine keeps its own state behind it.
 */
using System;
using System.Runtime.InteropServices;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Tests")]

public struct cs_object
{
	public IntPtr state;
}

public struct cs_drive_handle
{
	public cs_object obj;
}

public struct cs_medium_drive
{
	public cs_object obj;
	public cs_drive_handle drive;
}

public struct cs_media_writer
{
	public cs_object obj;
}

/// <summary>A typed value: kind (1 = number) and the number.</summary>
[StructLayout(LayoutKind.Explicit, Size = 16)]
internal struct TypedValue
{
	[FieldOffset(0)] public int kind;
	[FieldOffset(8)] public double number;
}

/// <summary>Progress smoothing state: the current stage, its restarts and its last progress.</summary>
[StructLayout(LayoutKind.Explicit, Size = 16)]
internal struct ProgressState
{
	[FieldOffset(0)] public int stage;
	[FieldOffset(4)] public int restarts;
	[FieldOffset(8)] public double last;
}
