/*
 * Bridges managed callers to native playback and decoding objects. DXVAManagerManaged exposes a
 * process-wide flag held in Module1.ayc and formats the GPU vendor and description. DShowPlayer
 * holds pointers to native pipeline and audio objects. It reads their fields at fixed byte offsets
 * to report audio format, output timing, DXVA mode and interlacing, and it passes output textures
 * to native code through GCHandles stored in the pipeline. NativeCache keeps one NativeCacheEntry
 * per distinct path, so LoadCodecModule runs once per path. DXVADecoderH264Managed wraps a native decoder
 * built from a frame size and a frame duration.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using Microsoft.VisualC;
using System.Runtime.CompilerServices;
using System.Threading;

namespace MediaEncoders {
public class DXVAManagerManaged
{
    /// <summary>
    /// Static and shared by every player in the process. The getter and setter touch Module1.ayc
    /// directly, with no locking.
    /// </summary>
    public static bool isDXVAEnabled
    {
      [return: MarshalAs(UnmanagedType.U1)] get
      {
        return global::Module1.ayc;
      }
      [param: MarshalAs(UnmanagedType.U1)] set
      {
        global::Module1.ayc = value;
      }
    }

    /// <summary>
    /// Return gpu info
    /// 'Vendor\nDriverDescription\n'
    /// </summary>
    public static string getGPUInfo()
    {
     string str = "";

        // Each known vendorId maps to one name line. For example, 32902 with description D gives
        // Intel, a newline, D and a newline. Any unlisted id gives the unknown-vendor line, and
        // the description is always appended.
        DrawingGPUInfo drawingGPUInfo = unchecked (DrawingCaps.getGPUInfo());
        str = "";
        if (drawingGPUInfo.vendorId == 4098u)
        {
            str = str + "AMD" + "\n";
        }
        else if (drawingGPUInfo.vendorId == 4318u)
        {
            str = str + "NVIDIA" + "\n";
        }
        else if (drawingGPUInfo.vendorId == 32902u)
        {
            str = str + "Intel" + "\n";
        }
        else if (drawingGPUInfo.vendorId == 4153u)
        {
            str = str + "SiS" + "\n";
        }
        else
        {
            str = str + "unknown GPU vendor" + "\n";
        }
        return str + drawingGPUInfo.description + "\n";
    }
}

public partial class DShowPlayer : IDisposable
{
  private unsafe global::NativePlayerContext* playerContext;
  private unsafe global::HandleValue* handleValue;
  private unsafe global::JoHandle* joHandle;
  private unsafe global::NativeAudioRenderer* audioRenderer;
  private unsafe global::NativeSyncController* syncController;
  private unsafe global::NativeSubtitleRenderer* subtitleRenderer;
  private int statusCode;
  private unsafe global::NativeVideoPipeline* videoPipeline;
  private unsafe global::NativeAudioStream* audioStream;
  private unsafe global::NativeAudioSink* audioSink;
  private bool isOpened;
  private ValueType sourceInfo;
  /// <summary>
  /// audioOutSampleCount counts samples summed over all channels; audioOutBaseTime is added as an
  /// offset in the same time unit that lastAudioOutTime returns.
  /// </summary>
  private long lastVideoTime;
  private bool isPlaying;
  private long audioOutSampleCount;
  private long audioOutBaseTime;
  private bool isStrictMode;
  private bool isStarted;
  private bool isPaused;
  private bool isFinished;
  private DXVAScheduleHelper dxvaSchedule;
  private bool disableDxva;
  private bool dxvaFallback;
  private AudioPacket audioPacket;
  private bool requestVisual;
  private bool requestAudio;
  private int width;
  private int height;
  private string filterInfoText;

  /// <summary>
  /// Converts counted samples to time at one billion units per second, using the rate and channel
  /// count that getAudioFormat also reports. For example, 96000 counted samples at 48000 Hz with 2
  /// channels give 96000 × 1000000000 / 96000 = 1000000000, plus audioOutBaseTime.
  /// </summary>
  private unsafe long lastAudioOutTime
  {
    get
    {
      int channels = 0;
      int samplesPerSec = 0;
      global::NativeAudioStream* stream = this.audioStream;
      if (stream != null)
      {
        samplesPerSec = *(int*) ((byte*) stream + 329);
        channels = *(ushort*) ((byte*) stream + 327);
      }
      return this.audioOutSampleCount * 1000000000L / (samplesPerSec * channels) + this.audioOutBaseTime;
    }
  }

  /// <summary>
  /// Adds the duration of samples not yet output. For example, 4800 pending samples at 48000 Hz
  /// with 2 channels add 4800 × 1000000000 / 96000 = 50000000. The long literal makes the
  /// multiplication 64-bit, so pendingSamples does not overflow int.
  /// </summary>
  private unsafe long GetAudioOutTime(int pendingSamples)
  {
    int channels = 0;
    int samplesPerSec = 0;
    global::NativeAudioStream* stream = this.audioStream;
    if (stream != null)
    {
      samplesPerSec = *(int*) ((byte*) stream + 329);
      channels = *(ushort*) ((byte*) stream + 327);
    }
    return this.lastAudioOutTime + pendingSamples * 1000000000L / (samplesPerSec * channels);
  }

  /// <summary>
  /// Only stores options. No native object is created here, so hasVideo and hasAudio stay false
  /// until the pipeline and stream pointers are set.
  /// </summary>
  public DShowPlayer([MarshalAs(UnmanagedType.U1)] bool is_strict_mode, [MarshalAs(UnmanagedType.U1)] bool disable_dxva, DXVAScheduleHelper dxva_schedule)
  {
    this.dxvaSchedule = dxva_schedule;
    this.disableDxva = disable_dxva;
    this.dxvaFallback = false;
    this.isStrictMode = is_strict_mode;
  }

  /// <summary>
  /// Dispose and finalization both end in the same clearInstanceResource call.
  /// </summary>
  private void ReleaseOnDispose()
  {
    this.clearInstanceResource();
  }

  private void ReleaseOnFinalize()
  {
    this.clearInstanceResource();
  }

  /// <summary>
  /// Only records the source and which outputs are wanted; nothing is opened here.
  /// </summary>
  public void setSource(ValueType src_info, [MarshalAs(UnmanagedType.U1)] bool req_visual, [MarshalAs(UnmanagedType.U1)] bool req_audio)
  {
    this.sourceInfo = src_info;
    this.requestVisual = req_visual;
    this.requestAudio = req_audio;
  }

  /// <summary>
  /// Each overload sets the shared byte at offset 496 to 1 for a texture and 0 for null, then
  /// retargets its own GCHandle (pointer-sized). The handle for this kind is at offset 616, the YV
  /// handle at 608 and the dynamic texture at 600. Setting one kind leaves the other handles' targets untouched,
  /// and passing null clears this handle's target.
  /// </summary>
  public unsafe void setOutputTexture(PlanerYUVTextureSetNV tex_set)
  {
    global::NativeVideoPipeline* pipeline = this.videoPipeline;
    if (pipeline == null)
      return;
    *((sbyte*) pipeline + 496) = (sbyte) (tex_set != null ? 1 : 0);
    GCHandle handle = GCHandle.FromIntPtr(*(IntPtr*) ((byte*) pipeline + 616));
    handle.Target = (object) tex_set;
  }

  public unsafe void setOutputTexture(PlanerYUVTextureSetYV tex_set)
  {
    global::NativeVideoPipeline* pipeline = this.videoPipeline;
    if (pipeline == null)
      return;
    *((sbyte*) pipeline + 496) = (sbyte) (tex_set != null ? 1 : 0);
    GCHandle handle = GCHandle.FromIntPtr(*(IntPtr*) ((byte*) pipeline + 608));
    handle.Target = (object) tex_set;
  }

  public unsafe void setOutputTexture(DynamicTexture texture)
  {
    global::NativeVideoPipeline* pipeline = this.videoPipeline;
    if (pipeline == null)
      return;
    *((sbyte*) pipeline + 496) = (sbyte) (texture != null ? 1 : 0);
    GCHandle handle = GCHandle.FromIntPtr(*(IntPtr*) ((byte*) pipeline + 600));
    handle.Target = (object) texture;
  }

  /// <summary>
  /// The same int at offset 560 also makes isInterlacedOutput report false.
  /// </summary>
  public unsafe bool isDXVAMode
  {
    [return: MarshalAs(UnmanagedType.U1)]
    get
    {
      global::NativeVideoPipeline* pipeline = this.videoPipeline;
      if (pipeline == null)
        return false;
      return *(int*) ((byte*) pipeline + 560) != 0;
    }
  }

  public int Width
  {
    get
    {
      return this.width;
    }
    set
    {
      this.width = value;
    }
  }

  public int Height
  {
    get
    {
      return this.height;
    }
    set
    {
      this.height = value;
    }
  }

  /// <summary>
  /// The int at 548 decides first: 1 means interlaced and 2 means progressive. Any other value
  /// falls back to the byte at 545. For example, 548 = 0 and 545 = 1 gives true.
  /// </summary>
  public unsafe bool isInterlacedOutput
  {
    [return: MarshalAs(UnmanagedType.U1)]
    get
    {
      global::NativeVideoPipeline* pipeline = this.videoPipeline;
      if (pipeline == null)
        return false;
      if (*(int*) ((byte*) pipeline + 560) != 0)
        return false;
      int mode = *(int*) ((byte*) pipeline + 548);
      if (mode == 1)
        return true;
      if (mode == 2)
        return false;
      return *((byte*) pipeline + 545) != 0;
    }
  }

  /// <summary>
  /// Only YV12 and NV12 media formats with a live pipeline consult IsDecodedFrameFlipped; every other format reports
  /// false.
  /// </summary>
  public unsafe bool needsVerticalFlip
  {
    [return: MarshalAs(UnmanagedType.U1)]
    get
    {
      if (this.videoPipeline != null && (this.mediaFormat == ColorFmt.YV12 || this.mediaFormat == ColorFmt.NV12))
        return global::Module1.IsDecodedFrameFlipped(this.videoPipeline);
      return false;
    }
  }

  [return: MarshalAs(UnmanagedType.U1)]
  public unsafe bool hasVideo()
  {
    return this.videoPipeline != null;
  }

  [return: MarshalAs(UnmanagedType.U1)]
  public unsafe bool hasAudio()
  {
    return this.audioStream != null;
  }

  /// <summary>
  /// With no audio stream, both outputs are left unwritten, so callers should initialize them
  /// first.
  /// </summary>
  public unsafe void getAudioFormat(int* samples_per_sec, int* num_channels)
  {
    global::NativeAudioStream* stream = this.audioStream;
    if (stream == null)
      return;
    *samples_per_sec = *(int*) ((byte*) stream + 329);
    *num_channels = *(ushort*) ((byte*) stream + 327);
  }

  public string filterInfo
  {
    get
    {
      return this.filterInfoText;
    }
    set
    {
      this.filterInfoText = value;
    }
  }

  /// <summary>
  /// The disposing argument is ignored; both paths clear the instance resources.
  /// </summary>
  protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
  {
    this.clearInstanceResource();
  }

  public void Dispose()
  {
    this.Dispose(true);
    GC.SuppressFinalize((Object) this);
  }
}
}

/// <summary>
/// Owns a native string built from a path together with the module handle resolved for it. Only the
/// string is released here; moduleHandle is never released by this class.
/// </summary>
class NativeCacheEntry : IDisposable
{
  public unsafe NativeStream* nativeString = null;
  public unsafe NativeModuleHandle* moduleHandle = null;

  /// <summary>
  /// The buffer from AllocateHeap is sized as NativeStream, 28 bytes. If ConstructWideStringFrom throws, the buffer goes to FreeHeap
  /// before the exception propagates. A null result from AllocateHeap leaves nativeString null.
  /// </summary>
  public unsafe NativeCacheEntry(char* path, NativeModuleHandle* filter)
  {
    NativeStream* b1 = null;
    NativeStream* b2 = (NativeStream*) global::Module1.AllocateHeap((uint) sizeof (NativeStream));
    bool constructed = false;
    try
    {
      if (b2 != null)
        b1 = global::Module1.ConstructWideStringFrom(b2, path);
      constructed = true;
    }
    finally
    {
      if (!constructed)
        global::Module1.FreeHeap((void*) b2);
    }
    this.nativeString = b1;
    this.moduleHandle = filter;
  }

  /// <summary>
  /// Runs the same release sequence as the disposing path, without the flag check.
  /// </summary>
  private unsafe void DestroyNativeString()
  {
    NativeStream* streamPtr = this.nativeString;
    if (streamPtr == null)
      return;
    NativeStream.Release(streamPtr);
    global::Module1.FreeHeap((void*) streamPtr);
    this.nativeString = null;
  }

  /// <summary>
  /// NativeStream.Release runs before FreeHeap on the same pointer, and the field is then cleared so a
  /// second Dispose does nothing. With disposing false, nothing is released.
  /// </summary>
  protected virtual unsafe void ReleaseNativeResources([MarshalAs(UnmanagedType.U1)] bool disposing)
  {
    if (disposing)
    {
      NativeStream* streamPtr = this.nativeString;
      if (streamPtr != null)
      {
        NativeStream.Release(streamPtr);
        global::Module1.FreeHeap((void*) streamPtr);
        this.nativeString = null;
      }
    }
  }

  public void Dispose()
  {
    this.ReleaseNativeResources(true);
    GC.SuppressFinalize((Object) this);
  }
}

/// <summary>
/// Entries are only ever added, so the list grows by one for each distinct path and lives for the
/// whole process.
/// </summary>
class NativeCache
{
  private static List<NativeCacheEntry> entries = new List<NativeCacheEntry>();

  /// <summary>
  /// The lookup and the insert happen under one lock on the list, so two threads asking for the
  /// same new path call LoadCodecModule only once. The first entry whose string matches under WideStringEquals wins. A
  /// return from inside the loop still runs the finally block and releases the lock.
  /// </summary>
  public static unsafe NativeModuleHandle* ResolveModuleHandle(char* path)
  {
    NativeModuleHandle* eP1;
    try
    {
      Monitor.Enter((Object) NativeCache.entries);
      foreach (NativeCacheEntry cacheEntry in NativeCache.entries)
      {
        if (global::Module1.WideStringEquals(cacheEntry.nativeString, path))
        {
          return cacheEntry.moduleHandle;
        }
      }
      NativeModuleHandle* eP2 = unchecked (global::Module1.LoadCodecModule(path));
      NativeCache.entries.Add(new NativeCacheEntry(path, eP2));
      eP1 = eP2;
    }
    finally
    {
      Monitor.Exit((Object) NativeCache.entries);
    }
    return eP1;
  }
}

/// <summary>
/// CopyFrom here and on the following native layout structs has an empty body, so copying these
/// types copies nothing through it.
/// </summary>
[NativeCppClass]
[DebugInfoInPDB]
[MiscellaneousBits(64)]
struct NativeFrameHeader
{
  [SpecialName]
  public static unsafe void CopyFrom (NativeFrameHeader* A_0, NativeFrameHeader* A_1)
  {
  }
}

namespace MediaEncoders {

public partial class DXVADecoderH264Managed
  : IDisposable
{
  unsafe global::NativeH264Decoder* decoder = null;

  /// <summary>
  /// The buffer from AllocateHeap(296U) is set up by ConstructH264Decoder with the width, height and frame
  /// duration. If that call throws, the buffer goes to FreeHeap before the exception propagates, and
  /// the decoder field stays null.
  /// </summary>
  public unsafe DXVADecoderH264Managed(int w, int h, long one_frame_time)
  {
    global::NativeH264Decoder* lkPtr1 = null;
    global::NativeH264Decoder* lkPtr2 = (global::NativeH264Decoder*) global::Module1.AllocateHeap(296U);
    bool constructed = false;
    try
    {
      if (lkPtr2 != null)
        lkPtr1 = global::Module1.ConstructH264Decoder(lkPtr2, w, h, one_frame_time);
      constructed = true;
    }
    finally
    {
      if (!constructed)
        global::Module1.FreeHeap((void*) lkPtr2);
    }
    this.decoder = lkPtr1;
  }

  /// <summary>
  /// Performs exactly the same steps as Dispose.
  /// </summary>
  void ReleaseDecoder()
  {
    this.Dispose(true);
    GC.SuppressFinalize((Object) this);
  }

  public void Dispose()
  {
    this.Dispose(true);
    GC.SuppressFinalize((Object) this);
  }
}
}

[NativeCppClass]
[MiscellaneousBits(64)]
[DebugInfoInPDB]
struct NativeFrameBuffer
{
  [SpecialName]
  public static unsafe void CopyFrom (NativeFrameBuffer* P_1, NativeFrameBuffer* P_2)
  {
  }
}

[MiscellaneousBits(64)]
[NativeCppClass]
[DebugInfoInPDB]
struct NativeMediaSample
{
  [SpecialName]
  public static unsafe void CopyFrom (NativeMediaSample* A_0, NativeMediaSample* A_1)
  {
  }
}

[NativeCppClass]
[DebugInfoInPDB]
[MiscellaneousBits(64)]
struct NativeTimeline
{
  [SpecialName]
  public static unsafe void CopyFrom (NativeTimeline* A_0, NativeTimeline* A_1)
  {
  }
}

[MiscellaneousBits(64)]
[NativeCppClass]
[DebugInfoInPDB]
struct NativeChannelMap
{
  [SpecialName]
  public static unsafe void CopyFrom (NativeChannelMap* A_0, NativeChannelMap* A_1)
  {
  }
}

[DebugInfoInPDB]
[MiscellaneousBits(64)]
[NativeCppClass]
struct NativePlanarLayout
{
  [SpecialName]
  public static unsafe void CopyFrom (NativePlanarLayout* A_0, NativePlanarLayout* A_1)
  {
  }
}

[NativeCppClass]
[MiscellaneousBits(64)]
[DebugInfoInPDB]
struct NativeSurfaceInfo
{
  [SpecialName]
  public static unsafe void CopyFrom (NativeSurfaceInfo* P_1, NativeSurfaceInfo* P_2)
  {
  }
}
