/*
 * Copies a managed string into a native string object: marshals it to a temporary unmanaged ANSI
 * or UTF-16 buffer, constructs the target, assigns from that buffer, then frees it.
 */
namespace MediaEncoders;

using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

public class UnManagedString
{
    public static unsafe void String2string(AnsiString* @out, string @in)
    {
        IntPtr hglobal = Marshal.StringToHGlobalAnsi(@in);
        // Constructs the target before assigning into it.
        Module1.ConstructAnsiString( @out );
        Module1.AssignAnsiString( @out, (sbyte*)hglobal.ToPointer());
        // Frees the temporary buffer once assignment has returned.
        Marshal.FreeHGlobal(hglobal);
    }

    public static unsafe void String2wstring(NativeStream* @out, string @in)
    {
        IntPtr hglobal = Marshal.StringToHGlobalUni(@in);
        Module1.ConstructWideString( @out );
        Module1.AssignWideString( @out, (char*)hglobal.ToPointer());
        Marshal.FreeHGlobal(hglobal);
    }
}
