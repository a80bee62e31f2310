/*
 * Native Direct3D 9 / D3DX types the drawing code names, declared with the size and fields the
 * managed code reads and nothing more. The device objects (device, textures, surfaces, shaders,
 * vertex buffers, effects) are opaque: the code only passes their pointers on, and the Direct3D 9
 * stand-in (stubs/Direct3D9/) keeps what stands behind them. Vectors and matrices are plain floats
 * (matrices row-major, 16 floats, as D3DX keeps them); DeviceCaps keeps the D3DCAPS9 words the
 * code reads, at the offsets it reads them.
 */
using System.Runtime.InteropServices;

// device objects
public struct Direct3D9 { }
public struct Direct3DDevice { }
public struct Direct3DTexture { }
public struct Direct3DSwapChain { }
public struct Direct3DState { }
public struct Direct3DBuffer { }
/// <summary>A surface (render target, back buffer or system-memory surface).</summary>
public struct NativeHandle { }
public struct NativeTexture { }
public struct NativeVertexDeclaration { }
public struct NativeVertexBuffer { }
public struct NativeVertexShader { }
public struct NativePixelShader { }
/// <summary>An HLSL pixel shader compiled from source text, with its constant table.</summary>
public struct NativeHlslShader { }
public struct NativeEffect { }
/// <summary>A window (HWND).</summary>
public struct WindowHandle { }

public enum Direct3DPool : int {
	m_default = 0,
	m_managed = 1,
	m_systemmem = 2,
}

public enum D3DFormat : int {
	A8R8G8B8,
	X8R8G8B8,
	R8G8B8,
	YUY2,
	A8,
	L8,
	V8U8,
	A8L8,
}

public enum NativePrimitiveType : int {
	D3DPT_POINTLIST = 1,
	D3DPT_LINELIST = 2,
	D3DPT_LINESTRIP = 3,
	D3DPT_TRIANGLELIST = 4,
	D3DPT_TRIANGLESTRIP = 5,
	D3DPT_TRIANGLEFAN = 6,
}

/// <summary>A vertex's diffuse colour, 8 bits per channel packed as ARGB.</summary>
public struct VertexColor {
	public uint argb;
}

[StructLayout(LayoutKind.Sequential)]
public struct NativeVector2 {
	public float x;
	public float y;
}

[StructLayout(LayoutKind.Sequential)]
public struct NativeVector3 {
	public float x;
	public float y;
	public float z;
}

[StructLayout(LayoutKind.Sequential)]
public struct NativeVector4 {
	public float x;
	public float y;
	public float z;
	public float w;
}

/// <summary>16 floats, row-major: _11.._14 is the first row, translation in the last row.</summary>
[StructLayout(LayoutKind.Sequential, Size = 64)]
public unsafe struct NativeMatrix {
	public fixed float m[16];
}

/// <summary>The same 64 bytes, kept on a 16-byte boundary.</summary>
[StructLayout(LayoutKind.Sequential, Size = 64)]
public unsafe struct NativeAlignedMatrix {
	public fixed float m[16];
}

/// <summary>
/// The device capabilities (D3DCAPS9), with the words DrawingCaps reads at their offsets.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 304)]
public struct DeviceCaps {
	[FieldOffset(12)] public int caps2;
	[FieldOffset(16)] public int caps3;
	[FieldOffset(28)] public int devCaps;
	[FieldOffset(32)] public int primitiveMiscCaps;
	[FieldOffset(60)] public int textureCaps;
	[FieldOffset(196)] public uint vertexShaderVersion;
	[FieldOffset(204)] public uint pixelShaderVersion;
}
