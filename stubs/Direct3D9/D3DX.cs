/*
 * Stand-in for D3DX 9 (d3dx9.dll), the parts the drawing code calls: shader assembling and HLSL
 * compiling, the constant table of a compiled shader, effects (.fxo files) and textures made from
 * image files or from the module's resources. Nothing is compiled or run: an assembled or compiled
 * shader keeps its source text as its function; a constant table and an effect keep the technique
 * and constants they are given and hand them back; an effect is made only from a file that is
 * there (D3DERR_NOTFOUND otherwise), kept by name and not compiled, and it runs in one pass, in which
 * the device's draws record it. Image files are decoded with System.Drawing
 * into A8R8G8B8 textures; resources are looked up among the module's manifest resources by id.
 * Calls answer an HRESULT, 0 for success.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

internal static unsafe class D3DX
{
	public const int D3DXERR_INVALIDDATA = unchecked((int)0x88760B59);
	public const int D3DERR_NOTFOUND = unchecked((int)0x88760866);

	/// <summary>The named constants of a compiled shader or an effect.</summary>
	internal class Constants : D3D9.Unknown
	{
		public readonly Dictionary<string, float[]> Values = new Dictionary<string, float[]>();

		public void Set(string name, float* values, int count)
		{
			float[] kept = new float[count];
			for (int i = 0; i < count; i++)
			{
				kept[i] = values[i];
			}
			Values[name] = kept;
		}
	}

	internal sealed class Effect : Constants
	{
		public readonly D3D9.Device Device;
		public readonly string File;
		public string Technique;
		public bool Begun;
		public int Pass = -1;
		public bool Lost;

		public Effect(D3D9.Device device, string file)
		{
			Device = device;
			File = file;
		}
	}

	#region shaders
	/// <summary>Keeps the shader's assembly text as its function.</summary>
	public static int AssembleShader(string source, out byte[] function)
	{
		function = null;
		if (string.IsNullOrEmpty(source))
		{
			return D3DXERR_INVALIDDATA;
		}
		function = Encoding.UTF8.GetBytes(source);
		return D3D9.S_OK;
	}

	/// <summary>Keeps the HLSL text as the function and makes an empty constant table.</summary>
	public static int CompileShader(string source, out byte[] function, NativeHlslShader** constant_table)
	{
		int hr = AssembleShader(source, out function);
		if (hr < 0)
		{
			return hr;
		}
		*constant_table = (NativeHlslShader*)new Constants().Pointer;
		return D3D9.S_OK;
	}

	/// <summary>Reads the HLSL file and compiles its text as CompileShader does; D3DERR_NOTFOUND if it cannot be read.</summary>
	public static int CompileShaderFromFile(string file, out byte[] function, NativeHlslShader** constant_table)
	{
		function = null;
		string source;
		try
		{
			source = System.IO.File.ReadAllText(file);
		}
		catch (IOException)
		{
			return D3DERR_NOTFOUND;
		}
		return CompileShader(source, out function, constant_table);
	}

	public static int SetFloat(NativeHlslShader* constant_table, Direct3DDevice* device, string name, float value)
	{
		D3D9.Get<Constants>(constant_table).Set(name, &value, 1);
		return D3D9.S_OK;
	}
	#endregion

	#region effects
	static Effect Fx(NativeEffect* effect)
	{
		return D3D9.Get<Effect>(effect);
	}

	public static int CreateEffectFromFile(Direct3DDevice* device, string file, NativeEffect** effect)
	{
		if (device == null || string.IsNullOrEmpty(file))
		{
			return D3D9.D3DERR_INVALIDCALL;
		}
		if (!System.IO.File.Exists(file.Replace('\\', System.IO.Path.DirectorySeparatorChar)))
		{
			return D3DERR_NOTFOUND;
		}
		*effect = (NativeEffect*)new Effect(D3D9.Dev(device), file).Pointer;
		return D3D9.S_OK;
	}

	public static int SetTechnique(NativeEffect* effect, string technique)
	{
		Fx(effect).Technique = technique;
		return D3D9.S_OK;
	}

	public static int SetFloatArray(NativeEffect* effect, string name, float* values, int count)
	{
		Fx(effect).Set(name, values, count);
		return D3D9.S_OK;
	}

	public static int SetMatrix(NativeEffect* effect, string name, NativeMatrix* matrix)
	{
		Fx(effect).Set(name, (float*)matrix, 16);
		return D3D9.S_OK;
	}

	public static int Begin(NativeEffect* effect, int* passes)
	{
		Effect fx = Fx(effect);
		if (fx.Begun || fx.Lost)
		{
			return D3D9.D3DERR_INVALIDCALL;
		}
		fx.Begun = true;
		*passes = 1;
		return D3D9.S_OK;
	}

	public static int BeginPass(NativeEffect* effect, int pass)
	{
		Effect fx = Fx(effect);
		if (!fx.Begun || pass != 0)
		{
			return D3D9.D3DERR_INVALIDCALL;
		}
		fx.Pass = pass;
		fx.Device.ActiveEffect = fx;
		return D3D9.S_OK;
	}

	public static int EndPass(NativeEffect* effect)
	{
		Effect fx = Fx(effect);
		fx.Pass = -1;
		fx.Device.ActiveEffect = null;
		return D3D9.S_OK;
	}

	public static int End(NativeEffect* effect)
	{
		Effect fx = Fx(effect);
		fx.Pass = -1;
		fx.Begun = false;
		fx.Device.ActiveEffect = null;
		return D3D9.S_OK;
	}

	public static int OnLostDevice(NativeEffect* effect)
	{
		Fx(effect).Lost = true;
		return D3D9.S_OK;
	}

	public static int OnResetDevice(NativeEffect* effect)
	{
		Fx(effect).Lost = false;
		return D3D9.S_OK;
	}
	#endregion

	#region textures
	static int FromBitmap(Direct3DDevice* device, Bitmap bitmap, Direct3DPool pool, NativeTexture** texture)
	{
		int hr = D3D9.CreateTexture(device, bitmap.Width, bitmap.Height, 1, 0, D3DFormat.A8R8G8B8, pool, texture);
		if (hr < 0)
		{
			return hr;
		}
		D3D9.Surface level0 = D3D9.Get<D3D9.Texture>(*texture).Level0;
		BitmapData data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height),
			ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
		try
		{
			for (int y = 0; y < bitmap.Height; y++)
			{
				Buffer.MemoryCopy((byte*)data.Scan0 + y * data.Stride, level0.Bits + y * level0.Pitch,
					level0.Pitch, bitmap.Width * 4);
			}
		}
		finally
		{
			bitmap.UnlockBits(data);
		}
		return D3D9.S_OK;
	}

	public static int CreateTextureFromFile(Direct3DDevice* device, string file, Direct3DPool pool, NativeTexture** texture)
	{
		// the code names files the Windows way (ParticleEffectElement\x.png)
		file = file.Replace('\\', System.IO.Path.DirectorySeparatorChar);
		if (!System.IO.File.Exists(file))
		{
			return D3DERR_NOTFOUND;
		}
		try
		{
			using (Bitmap bitmap = new Bitmap(file))
			{
				int hr = FromBitmap(device, bitmap, pool, texture);
				if (hr >= 0)
				{
					D3D9.Get<D3D9.Texture>(*texture).SourceFile = file;
				}
				return hr;
			}
		}
		catch (ArgumentException)
		{
			return D3DXERR_INVALIDDATA;
		}
	}

	/// <summary>Reads the image the module keeps under the resource id; D3DERR_NOTFOUND if it has none.</summary>
	public static int CreateTextureFromResource(Direct3DDevice* device, System.Reflection.Assembly module, int resource_id, NativeTexture** texture)
	{
		using (Stream stream = module.GetManifestResourceStream(resource_id.ToString()))
		{
			if (stream == null)
			{
				return D3DERR_NOTFOUND;
			}
			using (Bitmap bitmap = new Bitmap(stream))
			{
				return FromBitmap(device, bitmap, Direct3DPool.m_managed, texture);
			}
		}
	}
	#endregion
}
