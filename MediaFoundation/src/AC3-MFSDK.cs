/*
 * Starts and stops the native media framework, with a static flag recording whether startup
 * succeeded. It also holds the settings and per-stream state of a decoder that owns raw native
 * decoder and sink pointers and runs separate video and audio threads. Startup must succeed before
 * IsStarted is true, and Shutdown does nothing until then. The MediaDecoder constructor only
 * records its arguments, and all cleanup goes through Dispose to ReleaseResources. StringInterop
 * copies managed strings into short-lived unmanaged buffers, and two one-byte helper structs pass
 * pointer assignment to a native copy routine.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using AudioPlayback;
using MediaEncoders;

public partial class MediaFoundation
{
	// Methods
	public static void Startup()
	{
		uint num = (uint) 131184;
		uint num2 = 0;
		int num3 = MFNativeMethods.MFStartup(num, num2);
		// A negative result is a failure code. The flag below is never set, so a later Shutdown
		// call will skip MFShutdown.
		if (num3 < 0)
		{
			int num4 = num3;
			// ToString("X") prints the code's bits as unsigned hex, so -1 would appear as
			// FFFFFFFF.
			CriticalError error = new CriticalError("failed to MFStartup() hr=0x" + num4.ToString("X"));
			throw error;
		}
		// Set only after MFStartup has returned a non-negative result.
		MediaFoundation.started = true;
	}

	/// <summary>
	/// MFShutdown is called only after a successful Startup. A failure is logged through
	/// Debug.Print rather than thrown, so callers shutting down are not interrupted.
	/// </summary>
	public static void Shutdown()
	{
		if (IsStarted)
		{
			int num = MFNativeMethods.MFShutdown();
			if (num < 0)
			{
				int num2 = num;
				Debug.Print("failed to MFShutdown() hr=0x" + num2.ToString("X"));
			}
		}
	}


	//Value

	private static bool started;

	public static bool IsStarted
	{
		// When native code calls this getter, its bool is marshalled as a single byte.
		[return: MarshalAs(UnmanagedType.U1)]
		get
		{
			bool result = started;
			return result;
		}
	}

}

public partial class MediaDecoder : IDisposable
{

	// Methods
	public MediaDecoder(ValueType source, [MarshalAs(UnmanagedType.U1)] bool firstOption, 
		[MarshalAs(UnmanagedType.U1)] bool secondOption, DXVAScheduleHelper scheduleHelper, [MarshalAs(UnmanagedType.U1)] bool thirdOption)
	{
		this.scheduleHelper = scheduleHelper;
		this.secondOption = secondOption;
		this.thirdOption = thirdOption;
		this.firstOption = firstOption;
		this.source = source;
	}

	private void FinalizeResources()
	{
		this.ReleaseResources();
	}

	private void Destroy()
	{
		this.ReleaseResources();
	}

	/// <summary>
	/// Runs the managed-dispose path first, then tells the garbage collector that no finalizer
	/// needs to run for this object.
	/// </summary>
	public void Dispose()
	{
		this.Dispose2(true);
		GC.SuppressFinalize(this);
	}

	/// <summary>
	/// Both branches end in ReleaseResources. true comes from Dispose, and false is the path
	/// without managed disposal.
	/// </summary>
	protected virtual void Dispose2([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
		if (disposing)
		{
			this.Destroy();
		}
		else
		{
			this.FinalizeResources();
		}
	}


	// Properties
	public int Mode
	{
		get
		{
			int result = this.mode;
			return result;
		}
		set
		{
			this.mode = value;
		}
	}

	public uint Options
	{
		get
		{
			uint result = this.options;
			return result;
		}
		set
		{
			this.options = value;
		}
	}

	public bool HasVideo
	{
		[return: MarshalAs(UnmanagedType.U1)]
		get
		{
			bool result;
			// A stream index below zero means there is no video stream: -1 gives false, while 0 or
			// any higher index gives true.
			if (this.videoStreamIndex >= 0)
			{
				result = true;
			}
			else
			{
				result = false;
			}
			return result;
		}
	}

	public bool HasAudio
	{
		[return: MarshalAs(UnmanagedType.U1)]
		get
		{
			bool result;
			// Uses the same rule as HasVideo: any audio stream index of zero or more counts as
			// present.
			if (this.audioStreamIndex >= 0)
			{
				result = true;
			}
			else
			{
				result = false;
			}
			return result;
		}
	}


	//value
	private bool firstOption;

	private ValueType source;

	/// <summary>
	/// The garbage collector does not track raw native pointers, so these must be released
	/// explicitly through the dispose path.
	/// </summary>
	private unsafe NativeDecoderHandle* decoder;

	private unsafe NativeSinkHandle* sink;

	private bool firstState;

	private bool secondState;

	private int videoStreamIndex;

	private int audioStreamIndex;

	private long firstTimestamp;

	private Thread videoThread;

	private Thread audioThread;

	private VideoState videoState;

	private AudioState audioState;

	private bool thirdState;

	private int counter;

	private long secondTimestamp;

	private DXVAScheduleHelper scheduleHelper;

	private bool secondOption;

	private bool thirdOption;

	private int mode;

	private int secondMode;

	private ColorFmt colorFormat;

	private uint options;

	private uint secondValue;

	private uint thirdValue;

	public int errorCode;

    /// <summary>
    /// Holds per-thread video decoding state: a native decoder and frame pointer, the managed H.264
    /// decoder, timing and frame counters, and the signals used to coordinate with the video
    /// thread.
    /// </summary>
    private class VideoState
    {
        // Properties
        public unsafe NativeDecoderHandle* Decoder
        {
            get
            {
                NativeDecoderHandle* result = this.decoder;
                return result;
            }
            set
            {
                this.decoder = value;
            }
        }

        public bool Active
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                bool result = this.active;
                return result;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                this.active = value;
            }
        }

        public long Timestamp
        {
            get
            {
                long result = this.timestamp;
                return result;
            }
            set
            {
                this.timestamp = value;
            }
        }

        public int FrameIndex
        {
            get
            {
                int result = this.frameIndex;
                return result;
            }
            set
            {
                this.frameIndex = value;
            }
        }

        public DXVADecoderH264Managed H264Decoder
        {
            get
            {
                DXVADecoderH264Managed result = this.h264Decoder;
                return result;
            }
            set
            {
                this.h264Decoder = value;
            }
        }

        public unsafe NativeFrameHandle* Frame
        {
            get
            {
                NativeFrameHandle* result = this.frame;
                return result;
            }
            set
            {
                this.frame = value;
            }
        }


        // Fields
        public AutoResetEvent frameReady;
        /// <summary>
        /// volatile makes each read see the latest write from another thread, so a loop polling
        /// this flag notices a stop request set elsewhere.
        /// </summary>
        public volatile bool stopRequested;

        // Value
        private unsafe NativeDecoderHandle* decoder;
           

        private bool active;

        private bool secondFlag;

        private bool thirdFlag;

        private long timestamp;

        private int frameIndex;

        private bool fourthFlag;

        private DXVADecoderH264Managed h264Decoder;

        private unsafe NativeFrameHandle* frame;

        private long secondTimestamp;

        private bool fifthFlag;

        private int firstCount;

        private int secondCount;

        private int thirdCount;


    }

    /// <summary>
    /// Holds per-thread audio decoding state: a native decoder pointer, a managed audio queue, a
    /// timestamp, an index, a length and an event used to signal the audio thread.
    /// </summary>
    private class AudioState
    {
        /// <summary>
        /// An AutoResetEvent releases one waiting thread for each Set call and then resets itself.
        /// </summary>
        public AutoResetEvent dataReady;


        public unsafe NativeDecoderHandle* Decoder
        {
            get
            {
                NativeDecoderHandle* result = this.decoder;
                return result;
            }
            set
            {
                this.decoder = value;
            }
        }

        public bool Active
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                bool result = this.active;
                return result;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                this.active = value;
            }
        }

        public long Timestamp
        {
            get
            {
                long result = this.timestamp;
                return result;
            }
            set
            {
                this.timestamp = value;
            }
        }

        public int Index
        {
            get
            {
                int result = this.index;
                return result;
            }
            set
            {
                this.index = value;
            }
        }

        public uint Length
        {
            get
            {
                uint result = this.length;
                return result;
            }
            set
            {
                this.length = value;
            }
        }

        public AudioDequeManaged Queue
        {
            get
            {
                AudioDequeManaged result = this.queue;
                return result;
            }
            set
            {
                this.queue = value;
            }
        }

        private unsafe NativeDecoderHandle* decoder;

        private bool active;

        private bool secondFlag;

        private bool thirdFlag;

        private long timestamp;

        private int index;

        private uint length;

        private uint secondLength;

        private uint thirdLength;

        private bool fourthFlag;

        private long secondTimestamp;

        private AudioDequeManaged queue;

        private bool fifthFlag;

        private bool sixthFlag;
    }
}

internal class StringInterop
{
	// Methods
	public StringInterop()
	{
	}

	public static unsafe void SetAnsiText(NativeContextHandle* file, string str)
	{
		// StringToHGlobalAnsi allocates an unmanaged, null-terminated copy of the string. A null
		// string yields IntPtr.Zero, and FreeHGlobal ignores IntPtr.Zero.
		IntPtr ptr = Marshal.StringToHGlobalAnsi(str);
		// Clears the target before assigning, so no earlier contents survive.
		MFNativeMethods.Clear(file);
		MFNativeMethods.Assign(file, (sbyte*)((void*)((void*)ptr)));
		// The temporary buffer is freed as soon as Assign returns, so it exists only for the
		// length of that call.
		Marshal.FreeHGlobal(ptr);
	}

	public static unsafe void SetUnicodeText(NativeStringHandle* buf, string str)
	{
		// StringToHGlobalUni makes a null-terminated UTF-16 copy, which matches the char pointer
		// passed to Assign.
		IntPtr ptr = Marshal.StringToHGlobalUni(str);
		MFNativeMethods.Clear(buf);
		MFNativeMethods.Assign(buf, (char*)((void*)((void*)ptr)));
		Marshal.FreeHGlobal(ptr);
	}
}

/// <summary>
/// Size=1 gives this empty struct a fixed one-byte layout, so pointers to it are valid and
/// distinct.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size=1)]
internal struct NativeStructHelper
{

	// Methods
	[SpecialName]
	public static unsafe void Assign(NativeStructHelper* left, NativeStructHelper* right)
	{
		// Passes the left pointer first and the right second to MFNativeMethods.Copy.
		MFNativeMethods.Copy(left, right);
	}
}

[StructLayout(LayoutKind.Sequential, Size=1)]
internal struct PointerPairHelper
{
	// Methods
	[SpecialName]
	public static unsafe void Assign(PointerPairHelper* left, PointerPairHelper* right)
	{
		// Works like NativeStructHelper.Assign: it passes left then right to MFNativeMethods.Copy.
		MFNativeMethods.Copy(left, right);
	}
}
