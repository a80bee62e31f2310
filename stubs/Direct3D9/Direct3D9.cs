/*
 * Stand-in for Direct3D 9 (d3d9.dll): the Direct3D object, its adapter, the device and the objects
 * the device makes (textures, surfaces, vertex buffers and declarations, vertex and pixel shaders).
 * Nothing is rasterised: the device keeps the state it is given (render targets, textures, sampler
 * and render states, transforms, stream source, FVF, shaders and their constants) and hands it
 * back, and counts the primitive draws, keeping the last with the state it was made in. Surfaces keep their pixels
 * in memory, so Clear, ColorFill, GetRenderTargetData and LockRect move real bytes.
 * A device needs a window (CreateDevice refuses a null one, as a windowed device does).
 * The adapter describes this stand-in itself: it reports the capabilities DrawingCaps tests as
 * present, shader model 3.0, and no vendor or device id. Calls answer an HRESULT, 0 for success;
 * objects are reference counted and handed out as pointers to GC handles of the objects that keep
 * them, so the code only passes them on.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

/// <summary>
/// Objects live behind GC handles, with their pixels in unmanaged memory, and the device stores
/// state and records draws instead of passing them to a driver; where this makes a call answer
/// otherwise than Direct3D 9, the call says so.
/// </summary>
internal static unsafe class D3D9
{
	public const int S_OK = 0;
	public const int D3DERR_INVALIDCALL = unchecked((int)0x8876086C);
	public const int D3DERR_NOTAVAILABLE = unchecked((int)0x8876086A);
	public const int D3DERR_DEVICELOST = unchecked((int)0x88760868);
	public const int D3DERR_DEVICENOTRESET = unchecked((int)0x88760869);

	public const uint D3DUSAGE_RENDERTARGET = 1;
	public const uint D3DUSAGE_DYNAMIC = 512;

	public enum TransformType { World, View, Projection }
	public enum SamplerState { MagFilter, MinFilter, MipFilter, AddressU, AddressV }
	public enum RenderState { AlphaBlendEnable, SrcBlend, DestBlend, BlendOp, SeparateAlphaBlendEnable, SrcBlendAlpha, DestBlendAlpha, BlendOpAlpha, CullMode, ZEnable, Lighting }

	#region objects
	internal abstract class Unknown
	{
		int refCount = 1;
		GCHandle handle;

		protected Unknown()
		{
			handle = GCHandle.Alloc(this);
		}

		public void* Pointer { get { return (void*)GCHandle.ToIntPtr(handle); } }

		public void AddRef()
		{
			refCount++;
		}

		public uint Release()
		{
			refCount--;
			if (refCount == 0)
			{
				OnFinalRelease();
				handle.Free();
			}
			return (uint)refCount;
		}

		protected virtual void OnFinalRelease()
		{
		}
	}

	/// <summary>The adapter's identity as GetAdapterIdentifier reports it.</summary>
	public struct AdapterIdentifier
	{
		public string Driver;
		public string Description;
		public string DeviceName;
		public long DriverVersion;
		public uint VendorId;
		public uint DeviceId;
		public uint SubSysId;
		public Guid DeviceIdentifier;
		public uint WHQLLevel;
	}

	internal sealed class Direct3DObject : Unknown
	{
	}

	internal sealed class Device : Unknown
	{
		public WindowHandle* Window;
		public Surface BackBuffer;
		public readonly Surface[] RenderTargets = new Surface[4];
		public readonly Texture[] Textures = new Texture[16];
		public readonly Dictionary<int, uint> SamplerStates = new Dictionary<int, uint>();
		public readonly Dictionary<RenderState, uint> RenderStates = new Dictionary<RenderState, uint>();
		public readonly Dictionary<TransformType, NativeMatrix> Transforms = new Dictionary<TransformType, NativeMatrix>();
		public VertexBuffer StreamSource;
		public int StreamStride;
		public uint FVF;
		public Shader VertexShader;
		public Shader PixelShader;
		public readonly float[] VertexShaderConstants = new float[256 * 4];
		public readonly float[] PixelShaderConstants = new float[224 * 4];
		public D3DX.Effect ActiveEffect;
		public DrawCall LastDraw;
		public int DrawCount;
		public bool Lost;

		public Device(WindowHandle* window, int width, int height)
		{
			Window = window;
			MakeBackBuffer(width, height);
		}

		public void MakeBackBuffer(int width, int height)
		{
			if (BackBuffer != null)
			{
				BackBuffer.Release();
			}
			BackBuffer = new Surface(width, height, D3DFormat.X8R8G8B8, Direct3DPool.m_default, true);
			SetRenderTarget(0, BackBuffer);
		}

		public void SetRenderTarget(int index, Surface surface)
		{
			if (surface != null)
			{
				surface.AddRef();
			}
			if (RenderTargets[index] != null)
			{
				RenderTargets[index].Release();
			}
			RenderTargets[index] = surface;
		}

		protected override void OnFinalRelease()
		{
			for (int i = 0; i < RenderTargets.Length; i++)
			{
				SetRenderTarget(i, null);
			}
			for (int i = 0; i < Textures.Length; i++)
			{
				if (Textures[i] != null)
				{
					Textures[i].Release();
					Textures[i] = null;
				}
			}
			BackBuffer.Release();
		}
	}

	/// <summary>One DrawPrimitive call and the state it was made in.</summary>
	internal sealed class DrawCall
	{
		public NativePrimitiveType PrimitiveType;
		public int StartVertex;
		public int PrimitiveCount;
		public Surface RenderTarget;
		public Texture[] Textures;
		public Shader VertexShader;
		public Shader PixelShader;
		public float[] VertexShaderConstants;
		public float[] PixelShaderConstants;
		public D3DX.Effect Effect;
	}

	internal sealed class Surface : Unknown
	{
		public readonly int Width;
		public readonly int Height;
		public readonly D3DFormat Format;
		public readonly Direct3DPool Pool;
		public readonly bool IsRenderTarget;
		public readonly int Pitch;
		public byte* Bits;
		public bool Locked;

		public Surface(int width, int height, D3DFormat format, Direct3DPool pool, bool is_render_target)
		{
			Width = width;
			Height = height;
			Format = format;
			Pool = pool;
			IsRenderTarget = is_render_target;
			Pitch = width * BytesPerPixel(format);
			int size = Pitch * height;
			Bits = (byte*)Marshal.AllocHGlobal(size == 0 ? 1 : size);
			for (int i = 0; i < size; i++)
			{
				Bits[i] = 0;
			}
		}

		public int Size { get { return Pitch * Height; } }

		protected override void OnFinalRelease()
		{
			Marshal.FreeHGlobal((IntPtr)Bits);
			Bits = null;
		}
	}

	internal sealed class Texture : Unknown
	{
		public readonly Surface Level0;
		public readonly uint Usage;
		public string SourceFile;

		public Texture(int width, int height, uint usage, D3DFormat format, Direct3DPool pool)
		{
			Usage = usage;
			Level0 = new Surface(width, height, format, pool, (usage & D3DUSAGE_RENDERTARGET) != 0);
		}

		protected override void OnFinalRelease()
		{
			Level0.Release();
		}
	}

	internal sealed class VertexBuffer : Unknown
	{
		public readonly byte[] Data;

		public VertexBuffer(int length)
		{
			Data = new byte[length];
		}
	}

	internal sealed class VertexDeclaration : Unknown
	{
		public readonly uint FVF;

		public VertexDeclaration(uint fvf)
		{
			FVF = fvf;
		}
	}

	/// <summary>A vertex or pixel shader, keeping the function it was created from.</summary>
	internal sealed class Shader : Unknown
	{
		public readonly byte[] Function;

		public Shader(byte[] function)
		{
			Function = function;
		}
	}
	#endregion

	internal static T Get<T>(void* pointer) where T : class
	{
		if (pointer == null)
		{
			return null;
		}
		return (T)GCHandle.FromIntPtr((IntPtr)pointer).Target;
	}

	public static int BytesPerPixel(D3DFormat format)
	{
		switch (format)
		{
			case D3DFormat.A8R8G8B8:
			case D3DFormat.X8R8G8B8:
				return 4;
			case D3DFormat.R8G8B8:
				return 3;
			case D3DFormat.YUY2:
			case D3DFormat.V8U8:
			case D3DFormat.A8L8:
				return 2;
			default:
				return 1;
		}
	}

	/// <summary>Releases one reference to any object made here; answers the references left.</summary>
	public static uint Release(void* unknown)
	{
		return Get<Unknown>(unknown).Release();
	}

	#region Direct3D object
	public static Direct3D9* Direct3DCreate9()
	{
		return (Direct3D9*)new Direct3DObject().Pointer;
	}

	/// <summary>Every format this stand-in names can be a texture here.</summary>
	public static int CheckTextureFormat(Direct3D9* d3d, uint adapter, D3DFormat format)
	{
		return Enum.IsDefined(typeof(D3DFormat), format) ? S_OK : D3DERR_NOTAVAILABLE;
	}

	public static int GetAdapterIdentifier(Direct3D9* d3d, uint adapter, out AdapterIdentifier identifier)
	{
		identifier = new AdapterIdentifier();
		identifier.Driver = "Direct3D9 stand-in";
		identifier.Description = "Direct3D 9 stand-in (no rendering)";
		identifier.DeviceName = "stand-in";
		return adapter == 0 ? S_OK : D3DERR_INVALIDCALL;
	}

	/// <summary>
	/// Fills the capabilities this stand-in has: dynamic textures, the primitive and texture
	/// capabilities DrawingCaps tests, hardware vertex processing and shader model 3.0.
	/// </summary>
	public static int GetDeviceCaps(Direct3D9* d3d, uint adapter, DeviceCaps* caps)
	{
		*caps = new DeviceCaps();
		caps->caps2 = 1 << 29;
		caps->primitiveMiscCaps = 0x0800;
		caps->textureCaps = 0x100;
		caps->devCaps = 0x00010000;
		caps->vertexShaderVersion = 0xFFFE0300;
		caps->pixelShaderVersion = 0xFFFF0300;
		return adapter == 0 ? S_OK : D3DERR_INVALIDCALL;
	}

	public static int CreateDevice(Direct3D9* d3d, uint adapter, WindowHandle* window, int back_buffer_width, int back_buffer_height, Direct3DDevice** device)
	{
		if (adapter != 0 || window == null || back_buffer_width <= 0 || back_buffer_height <= 0)
		{
			return D3DERR_INVALIDCALL;
		}
		*device = (Direct3DDevice*)new Device(window, back_buffer_width, back_buffer_height).Pointer;
		return S_OK;
	}
	#endregion

	#region device
	internal static Device Dev(Direct3DDevice* device)
	{
		return Get<Device>(device);
	}

	/// <summary>
	/// Marks the device lost, as a display change or a locked screen does; the device then answers
	/// D3DERR_DEVICENOTRESET until Reset.
	/// </summary>
	public static void LoseDevice(Direct3DDevice* device)
	{
		Dev(device).Lost = true;
	}

	public static int TestCooperativeLevel(Direct3DDevice* device)
	{
		// A lost device answers D3DERR_DEVICENOTRESET at once here, while Direct3D answers
		// D3DERR_DEVICELOST until the device can be reset.
		return Dev(device).Lost ? D3DERR_DEVICENOTRESET : S_OK;
	}

	/// <summary>Makes a new back buffer of the size given and finds the device again.</summary>
	public static int Reset(Direct3DDevice* device, int back_buffer_width, int back_buffer_height)
	{
		Device dev = Dev(device);
		// Reset always succeeds and keeps the textures, states, transforms and shaders set before
		// it, whereas Direct3D fails the call while default-pool resources are still held and
		// returns the device to its default state.
		dev.MakeBackBuffer(back_buffer_width, back_buffer_height);
		dev.Lost = false;
		return S_OK;
	}

	public static int CreateTexture(Direct3DDevice* device, int width, int height, uint levels, uint usage, D3DFormat format, Direct3DPool pool, NativeTexture** texture)
	{
		// The levels argument is ignored and every texture has one level, while Direct3D makes a
		// full mipmap chain when levels is 0.
		if (width <= 0 || height <= 0)
		{
			return D3DERR_INVALIDCALL;
		}
		*texture = (NativeTexture*)new Texture(width, height, usage, format, pool).Pointer;
		return S_OK;
	}

	public static int GetSurfaceLevel(NativeTexture* texture, uint level, NativeHandle** surface)
	{
		if (level != 0)
		{
			return D3DERR_INVALIDCALL;
		}
		Surface level0 = Get<Texture>(texture).Level0;
		level0.AddRef();
		*surface = (NativeHandle*)level0.Pointer;
		return S_OK;
	}

	public static int GetLevelDesc(NativeTexture* texture, uint level, int* width, int* height, D3DFormat* format)
	{
		Surface level0 = Get<Texture>(texture).Level0;
		*width = level0.Width;
		*height = level0.Height;
		*format = level0.Format;
		return level == 0 ? S_OK : D3DERR_INVALIDCALL;
	}

	public static int CreateRenderTarget(Direct3DDevice* device, int width, int height, D3DFormat format, NativeHandle** surface)
	{
		if (width <= 0 || height <= 0)
		{
			return D3DERR_INVALIDCALL;
		}
		*surface = (NativeHandle*)new Surface(width, height, format, Direct3DPool.m_default, true).Pointer;
		return S_OK;
	}

	public static int CreateOffscreenPlainSurface(Direct3DDevice* device, int width, int height, D3DFormat format, Direct3DPool pool, NativeHandle** surface)
	{
		if (width <= 0 || height <= 0)
		{
			return D3DERR_INVALIDCALL;
		}
		*surface = (NativeHandle*)new Surface(width, height, format, pool, false).Pointer;
		return S_OK;
	}

	public static int LockRect(NativeHandle* surface, void** bits, int* pitch)
	{
		Surface s = Get<Surface>(surface);
		// Any surface can be locked here, whatever its pool and usage; Direct3D refuses, for one,
		// a default-pool texture made without D3DUSAGE_DYNAMIC.
		if (s.Locked)
		{
			return D3DERR_INVALIDCALL;
		}
		s.Locked = true;
		*bits = s.Bits;
		*pitch = s.Pitch;
		return S_OK;
	}

	public static int UnlockRect(NativeHandle* surface)
	{
		Surface s = Get<Surface>(surface);
		if (!s.Locked)
		{
			return D3DERR_INVALIDCALL;
		}
		s.Locked = false;
		return S_OK;
	}

	public static int LockRect(NativeTexture* texture, uint level, void** bits, int* pitch)
	{
		if (level != 0)
		{
			return D3DERR_INVALIDCALL;
		}
		return LockRect((NativeHandle*)Get<Texture>(texture).Level0.Pointer, bits, pitch);
	}

	public static int UnlockRect(NativeTexture* texture, uint level)
	{
		return UnlockRect((NativeHandle*)Get<Texture>(texture).Level0.Pointer);
	}

	static int CopyPixels(Surface source, Surface destination)
	{
		if (source.Width != destination.Width || source.Height != destination.Height
			|| source.Format != destination.Format)
		{
			return D3DERR_INVALIDCALL;
		}
		Buffer.MemoryCopy(source.Bits, destination.Bits, destination.Size, source.Size);
		return S_OK;
	}

	/// <summary>Copies a render target's pixels into a system-memory surface of the same size and format.</summary>
	public static int GetRenderTargetData(Direct3DDevice* device, NativeHandle* render_target, NativeHandle* destination)
	{
		Surface source = Get<Surface>(render_target);
		Surface target = Get<Surface>(destination);
		if (!source.IsRenderTarget || target.Pool != Direct3DPool.m_systemmem)
		{
			return D3DERR_INVALIDCALL;
		}
		return CopyPixels(source, target);
	}

	static void Fill(Surface surface, uint color)
	{
		int pixel_size = BytesPerPixel(surface.Format);
		for (int i = 0; i < surface.Size; i += pixel_size)
		{
			for (int b = 0; b < pixel_size; b++)
			{
				surface.Bits[i + b] = (byte)(color >> (8 * b));
			}
		}
	}

	/// <summary>Fills the surface with an ARGB colour, written little-endian per pixel.</summary>
	public static int ColorFill(Direct3DDevice* device, NativeHandle* surface, uint color)
	{
		// Any surface is filled, in any pool, and the colour's low bytes are written as they are;
		// Direct3D's ColorFill takes only default-pool surfaces and converts the colour to the
		// surface format.
		Fill(Get<Surface>(surface), color);
		return S_OK;
	}

	/// <summary>Fills render target 0 with an ARGB colour (there is no depth buffer).</summary>
	public static int Clear(Direct3DDevice* device, uint color)
	{
		// Direct3D's Clear also takes flags, rectangles, depth and stencil and stays inside the
		// viewport; here all of render target 0 is filled.
		Fill(Dev(device).RenderTargets[0], color);
		return S_OK;
	}

	public static int SetRenderTarget(Direct3DDevice* device, int index, NativeHandle* surface)
	{
		if (index == 0 && surface == null)
		{
			return D3DERR_INVALIDCALL;
		}
		Dev(device).SetRenderTarget(index, Get<Surface>(surface));
		return S_OK;
	}

	public static int SetTexture(Direct3DDevice* device, int stage, NativeTexture* texture)
	{
		Device dev = Dev(device);
		Texture t = Get<Texture>(texture);
		if (t != null)
		{
			t.AddRef();
		}
		if (dev.Textures[stage] != null)
		{
			dev.Textures[stage].Release();
		}
		dev.Textures[stage] = t;
		return S_OK;
	}

	public static NativeTexture* GetTexture(Direct3DDevice* device, int stage)
	{
		Texture t = Dev(device).Textures[stage];
		// No reference is added to the texture handed back, unlike Direct3D's GetTexture, so the
		// caller must not Release it.
		return t == null ? null : (NativeTexture*)t.Pointer;
	}

	public static int SetSamplerState(Direct3DDevice* device, int sampler, SamplerState type, uint value)
	{
		Dev(device).SamplerStates[sampler * 16 + (int)type] = value;
		return S_OK;
	}

	public static uint GetSamplerState(Direct3DDevice* device, int sampler, SamplerState type)
	{
		uint value;
		// A sampler or render state never set reads 0 here, where Direct3D starts each state at
		// its documented default, such as lighting enabled.
		Dev(device).SamplerStates.TryGetValue(sampler * 16 + (int)type, out value);
		return value;
	}

	public static int SetRenderState(Direct3DDevice* device, RenderState state, uint value)
	{
		Dev(device).RenderStates[state] = value;
		return S_OK;
	}

	public static uint GetRenderState(Direct3DDevice* device, RenderState state)
	{
		uint value;
		Dev(device).RenderStates.TryGetValue(state, out value);
		return value;
	}

	public static int SetTransform(Direct3DDevice* device, TransformType type, NativeMatrix* matrix)
	{
		Dev(device).Transforms[type] = *matrix;
		return S_OK;
	}

	public static int CreateVertexBuffer(Direct3DDevice* device, int length, NativeVertexBuffer** buffer)
	{
		if (length <= 0)
		{
			return D3DERR_INVALIDCALL;
		}
		*buffer = (NativeVertexBuffer*)new VertexBuffer(length).Pointer;
		return S_OK;
	}

	/// <summary>Writes the bytes given into the buffer from its start (Lock, copy, Unlock).</summary>
	public static int WriteVertexBuffer(NativeVertexBuffer* buffer, void* data, int size)
	{
		VertexBuffer vb = Get<VertexBuffer>(buffer);
		if (size > vb.Data.Length)
		{
			return D3DERR_INVALIDCALL;
		}
		Marshal.Copy((IntPtr)data, vb.Data, 0, size);
		return S_OK;
	}

	public static int CreateVertexDeclaration(Direct3DDevice* device, uint fvf, NativeVertexDeclaration** declaration)
	{
		*declaration = (NativeVertexDeclaration*)new VertexDeclaration(fvf).Pointer;
		return S_OK;
	}

	public static int SetFVF(Direct3DDevice* device, uint fvf)
	{
		Dev(device).FVF = fvf;
		return S_OK;
	}

	public static int SetStreamSource(Direct3DDevice* device, NativeVertexBuffer* buffer, int stride)
	{
		Device dev = Dev(device);
		dev.StreamSource = Get<VertexBuffer>(buffer);
		dev.StreamStride = stride;
		return S_OK;
	}

	public static int CreateVertexShader(Direct3DDevice* device, byte[] function, NativeVertexShader** shader)
	{
		// Any non-null bytes make a shader here and in CreatePixelShader, such as the text D3DX
		// keeps, where Direct3D takes only compiled shader tokens and rejects others.
		if (function == null)
		{
			return D3DERR_INVALIDCALL;
		}
		*shader = (NativeVertexShader*)new Shader(function).Pointer;
		return S_OK;
	}

	public static int CreatePixelShader(Direct3DDevice* device, byte[] function, NativePixelShader** shader)
	{
		if (function == null)
		{
			return D3DERR_INVALIDCALL;
		}
		*shader = (NativePixelShader*)new Shader(function).Pointer;
		return S_OK;
	}

	public static int SetVertexShader(Direct3DDevice* device, NativeVertexShader* shader)
	{
		Dev(device).VertexShader = Get<Shader>(shader);
		return S_OK;
	}

	public static int SetPixelShader(Direct3DDevice* device, NativePixelShader* shader)
	{
		Dev(device).PixelShader = Get<Shader>(shader);
		return S_OK;
	}

	static int SetConstants(float[] registers, int start_register, float* data, int vector4_count)
	{
		if (start_register < 0 || (start_register + vector4_count) * 4 > registers.Length)
		{
			return D3DERR_INVALIDCALL;
		}
		for (int i = 0; i < vector4_count * 4; i++)
		{
			registers[start_register * 4 + i] = data[i];
		}
		return S_OK;
	}

	public static int SetVertexShaderConstantF(Direct3DDevice* device, int start_register, float* data, int vector4_count)
	{
		return SetConstants(Dev(device).VertexShaderConstants, start_register, data, vector4_count);
	}

	public static int SetPixelShaderConstantF(Direct3DDevice* device, int start_register, float* data, int vector4_count)
	{
		return SetConstants(Dev(device).PixelShaderConstants, start_register, data, vector4_count);
	}

	/// <summary>
	/// Records the draw with the device's state (and the effect whose pass is running, if any);
	/// nothing is rasterised.
	/// </summary>
	public static int DrawPrimitive(Direct3DDevice* device, NativePrimitiveType type, int start_vertex, int primitive_count)
	{
		Device dev = Dev(device);
		// Draws on a lost device fail with D3DERR_DEVICELOST here; Direct3D returns success on a
		// lost device and draws nothing.
		if (dev.Lost)
		{
			return D3DERR_DEVICELOST;
		}
		if (dev.StreamSource == null || dev.RenderTargets[0] == null)
		{
			return D3DERR_INVALIDCALL;
		}
		DrawCall draw = new DrawCall();
		draw.PrimitiveType = type;
		draw.StartVertex = start_vertex;
		draw.PrimitiveCount = primitive_count;
		draw.RenderTarget = dev.RenderTargets[0];
		draw.Textures = (Texture[])dev.Textures.Clone();
		draw.VertexShader = dev.VertexShader;
		draw.PixelShader = dev.PixelShader;
		draw.VertexShaderConstants = (float[])dev.VertexShaderConstants.Clone();
		draw.PixelShaderConstants = (float[])dev.PixelShaderConstants.Clone();
		draw.Effect = dev.ActiveEffect;
		dev.LastDraw = draw;
		dev.DrawCount++;
		return S_OK;
	}
	#endregion
}
