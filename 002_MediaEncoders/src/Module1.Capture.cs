/*
 * The native side of DShowCapture, as far as the capture job needs it declared: the capture
 * device object (its owner's GC handle at 96, which the Notify methods read) and the device
 * lists, taken from the DirectShow stand-in, which has no capture devices, so the lists are
 * empty and the device calls that follow a choice are never reached here.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using MediaEncoders;

internal unsafe partial class Module1
{
	internal enum CaptureCategory { Video, Audio }

	// the video and audio input device categories
	internal static readonly CaptureCategory ceo = CaptureCategory.Video;
	internal static readonly CaptureCategory cby = CaptureCategory.Audio;

	internal static NativeCaptureDevice* cqe(NativeCaptureDevice* memory, DShowCapture owner)
	{
		ClearBytes(memory, 112);
		*(int*)((nint)memory + 96) = (int)GCHandle.ToIntPtr(GCHandle.Alloc(owner));
		return memory;
	}

	static void DestroyCaptureDevice(NativeCaptureDevice* device)
	{
		IntPtr owner = new IntPtr(*(int*)((nint)device + 96));
		if (owner != IntPtr.Zero)
		{
			GCHandle.FromIntPtr(owner).Free();
			*(int*)((nint)device + 96) = 0;
		}
	}

	/// <summary>
	/// The devices of a category, friendly name to itself.
	/// </summary>
	internal static SortedList<string, string> cqe(NativeCaptureDevice* device, CaptureCategory category)
	{
		SortedList<string, string> devices = new SortedList<string, string>();
		foreach (string name in DShow.EnumCaptureDevices(category == CaptureCategory.Video))
		{
			devices[name] = name;
		}
		return devices;
	}

	// the device calls after a choice: output file, commands, chosen devices, outputs, start,
	// stop, grab information and colour format
	internal static void cqe(NativeCaptureDevice* device, string outputPath)
	{
	}

	internal static void cqe(NativeCaptureDevice* device, int command)
	{
	}

	internal static void cqe(NativeCaptureDevice* device, string outputPath, uint bitrateIndex)
	{
	}

	internal static void cqe(NativeCaptureDevice* device, string videoDevice, string audioDevice)
	{
	}

	internal static void cqe(NativeCaptureDevice* device, Texture texture)
	{
	}

	internal static void cqe(NativeCaptureDevice* device, AudioPacket packet)
	{
	}

	internal static void cpw(NativeCaptureDevice* device)
	{
	}

	internal static void cqw(NativeCaptureDevice* device)
	{
	}

	internal static ValueType cqf(NativeCaptureDevice* device)
	{
		return null;
	}

	internal static ColorFmt cqg(NativeCaptureDevice* device)
	{
		return ColorFmt.NV12;
	}
}
