/*
 * Wraps a native capture device for managed callers. The constructor builds the native object and
 * fetches the video and audio device name lists. ChooseDevice, WriteDeviceToFile and CancelWriting
 * pass a device choice to native code while holding syncRoot, set isBusy, and queue
 * StartDeviceWork on the thread pool to carry the choice out; the worker clears isBusy when it
 * finishes. The public On... methods forward reports to the matching events. Dispose clears the
 * lists and queues ReleaseNativeDevice, which releases the native object and then sets syncRoot to
 * null.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using Microsoft.VisualC;
using System.Runtime.CompilerServices;
using System.Threading;

/// <summary>
/// A fixed 28-byte sequential layout whose contents managed code never reads directly: copying
/// passes both pointers to CopyConstructWideString, and Release passes the pointer to DestroyWideString. NativeCacheEntry calls
/// Release before handing the pointer to FreeHeap.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size=28)]
[NativeCppClass]
[DebugInfoInPDB]
[MiscellaneousBits(64)]
[UnsafeValueType]
public unsafe struct NativeStream
{
  [SpecialName]
  public static unsafe void CopyFrom(NativeStream* target, NativeStream* source)
  {
    global::Module1.CopyConstructWideString(target, source);
  }

  [SpecialName]
  public static unsafe void Release(NativeStream* target)
  {
    global::Module1.DestroyWideString(target);
  }
};

namespace MediaEncoders {

public sealed partial class DShowCapture : IDisposable
{
    /// <summary>
    /// Shared monitor for the public methods, the thread-pool workers and Lock/unLock.
    /// ReleaseNativeDevice sets it to null, and every null check on it exists for that reason.
    /// </summary>
    private Object syncRoot = new Object();
    /// <summary>
    /// Stays null if the first call in the constructor yields null, or after ReleaseNativeDevice
    /// has run; most methods then return early or report false.
    /// </summary>
    private unsafe global::NativeCaptureDevice* nativeDevice;
    private SortedList<string, string> videoDevices;
    private SortedList<string, string> audioDevices;
    /// <summary>
    /// Set to true before each job is queued and cleared by the worker. TransferDeviceCommand
    /// silently drops a command while it is true, so only one queued command is in flight at a
    /// time.
    /// </summary>
    private bool isBusy = false;
    /// <summary>
    /// TransferDeviceCommand stores the command here just before queueing DeviceCommandWork with this instance,
    /// so a later call can overwrite it only after isBusy is cleared.
    /// </summary>
    private CaptureDeviceMode pendingCommand = CaptureDeviceMode.Indetermination;
    /// <summary>
    /// Public and read by StartDeviceWork and OnAnalyzedGrabInfo. A non-null value selects the
    /// video branch in both, even when an audio device is also chosen.
    /// </summary>
    public string choosedVideoDevice = null;
    public string choosedAudioDevice = null;
    public string outputFilePath;
    /// <summary>
    /// Cast to uint when StartDeviceWork takes the audio branch, so -1 arrives as 4294967295.
    /// </summary>
    public int bitrateIndex = 0;
    private CaptureSourceOnAnalyzed analyzedHandler;
    /// <summary>
    /// These two flags accumulate reports across OnAnalyzedGrabInfo calls. Only StartDeviceWork
    /// resets them, after it has applied a new device choice.
    /// </summary>
    public bool analyzedVideo = false;
    public bool analyzedAudio = false;
    private CaptureSourceOnRenderedVideoData renderedVideoHandler;
    private CaptureSourceOnRenderedAudioData renderedAudioHandler;
    private CaptureSourceOnResolutionChanged resolutionChangedHandler;
    private CaptureSourceOnRenderingError renderingErrorHandler;

    /// <summary>
    /// Maps each CaptureDeviceMode to a fixed integer. SortedList.Add throws on a duplicate key, so
    /// each mode may appear only once. Play maps to 4296, the same literal StartDeviceWork passes
    /// after setting up a video device.
    /// </summary>
    static SortedList<CaptureDeviceMode, int> CreateCommandTable()
    {
      SortedList<CaptureDeviceMode, int> sortedList = new SortedList<CaptureDeviceMode, int>();
      sortedList.Add(CaptureDeviceMode.Indetermination, 4596);
      sortedList.Add(CaptureDeviceMode.Play, 4296);
      sortedList.Add(CaptureDeviceMode.Stop, 4297);
      sortedList.Add(CaptureDeviceMode.Pause, 4298);
      sortedList.Add(CaptureDeviceMode.FastForward, 4300);
      sortedList.Add(CaptureDeviceMode.FastRewind, 4301);
      sortedList.Add(CaptureDeviceMode.Record, 4302);
      sortedList.Add(CaptureDeviceMode.RecordPause, 4904);
      sortedList.Add(CaptureDeviceMode.StepForward, 4304);
      sortedList.Add(CaptureDeviceMode.StepReverse, 4905);
      sortedList.Add(CaptureDeviceMode.PlayFastestForward, 5029);
      sortedList.Add(CaptureDeviceMode.PlaySlowestForward, 5030);
      sortedList.Add(CaptureDeviceMode.PlayFastestReverse, 5031);
      sortedList.Add(CaptureDeviceMode.PlaySlowestReverse, 5032);
      return sortedList;
    }

    /// <summary>
    /// Runs on a thread-pool thread and holds syncRoot for the whole native sequence. A chosen
    /// video device gets the output path, then RunCaptureGraph, then the value 4296. An audio-only choice gets
    /// the path with the bitrate index, then RunCaptureGraph. If a native call throws, isBusy keeps its value
    /// and the exception is passed to OnRenderingError instead of escaping the thread-pool thread.
    /// </summary>
    static unsafe void StartDeviceWork(object h)
    {
      DShowCapture dshowCapture = h as DShowCapture;
      if (dshowCapture == null)
        return;
      // syncRoot is read again in the finally block rather than kept in a local, so if it became
      // null in between, the monitor is not exited.
      object obj2 = dshowCapture.syncRoot;
      if (obj2 != null)
      {
        Monitor.Enter(obj2);
      }
      try
      {
        global::NativeCaptureDevice* device = dshowCapture.nativeDevice;
        if (device != null)
        {
          if (dshowCapture.choosedVideoDevice != null)
          {
            global::Module1.SetCaptureOutputPath(device, dshowCapture.outputFilePath);
            global::Module1.RunCaptureGraph(device);
            global::Module1.SetCaptureTransportMode(device, 4296);
          }
          else if (dshowCapture.choosedAudioDevice != null)
          {
            global::Module1.SetCaptureAudioOutput(device, dshowCapture.outputFilePath, (uint) dshowCapture.bitrateIndex);
            global::Module1.RunCaptureGraph(device);
          }
          // Resetting here means OnAnalyzedGrabInfo can only raise the event after fresh reports
          // arrive for the new setup.
          dshowCapture.analyzedVideo = false;
          dshowCapture.analyzedAudio = false;
        }
        dshowCapture.isBusy = false;
      }
      catch (Exception ex)
      {
        Debug.Assert(false);
        dshowCapture.OnRenderingError(ex);
      }
      finally
      {
        object obj1 = dshowCapture.syncRoot;
        if (obj1 != null)
        {
          Monitor.Exit(obj1);
        }
      }
    }

    /// <summary>
    /// The disposal worker, queued by ReleaseResources. Under syncRoot it calls InitializeWithFlags
    /// with 1 (destroy and free) and clears the pointer. syncRoot is set to null
    /// after the lock is released, so Lock and unLock become no-ops from then on.
    /// </summary>
    static unsafe void ReleaseNativeDevice(object h)
    {
      DShowCapture dshowCapture = h as DShowCapture;
      if (dshowCapture == null)
        return;
      object obj = dshowCapture.syncRoot;
      if (obj != null)
      {
        Monitor.Enter(obj);
      }
      try
      {
        global::NativeCaptureDevice* device = dshowCapture.nativeDevice;
        if (device != null)
        {
          global::Module1.InitializeWithFlags(device, 1u);
          dshowCapture.nativeDevice = null;
        }
        dshowCapture.isBusy = false;
      }
      catch (Exception ex)
      {
        Debug.Assert(false);
        dshowCapture.OnRenderingError(ex);
      }
      finally
      {
        object obj1 = dshowCapture.syncRoot;
        if (obj1 != null)
        {
          Monitor.Exit(obj1);
        }
      }
      dshowCapture.syncRoot = (Object) null;
    }

    /// <summary>
    /// If the call after AllocateHeap(112u) throws, the pointer from AllocateHeap goes to FreeHeap before the exception
    /// propagates. A null result from AllocateHeap leaves the device pointer null, but the two list queries
    /// still run with it. The list built from ceo becomes the video list and the one from cby the
    /// audio list.
    /// </summary>
    public unsafe DShowCapture()
    {
      global::NativeCaptureDevice* allocated = (global::NativeCaptureDevice*) global::Module1.AllocateHeap(112u);
      global::NativeCaptureDevice* device = null;
      bool constructed = false;
      try
      {
        if (allocated != null)
          device = global::Module1.ConstructCaptureDevice(allocated, this);
        constructed = true;
      }
      finally
      {
        if (!constructed)
          global::Module1.FreeHeap((void*) allocated);
      }
      this.nativeDevice = device;
      this.videoDevices = global::Module1.EnumerateCaptureDevices(device, global::Module1.ceo);
      this.audioDevices = global::Module1.EnumerateCaptureDevices(this.nativeDevice, global::Module1.cby);
      this.isBusy = false;
      this.analyzedVideo = false;
      this.analyzedAudio = false;
    }

    /// <summary>
    /// Returns before the native object is released, because ReleaseNativeDevice runs later on a
    /// pool thread. isBusy is set first so TransferDeviceCommand ignores commands in the meantime.
    /// The lists are null afterwards, so the list properties return null.
    /// </summary>
    private unsafe void ReleaseResources()
    {
      if ((object) this.videoDevices != null)
        this.videoDevices.Clear();
      this.videoDevices = (SortedList<string, string>) null;
      if ((object) this.audioDevices != null)
        this.audioDevices.Clear();
      this.audioDevices = (SortedList<string, string>) null;
      if (this.nativeDevice != null)
      {
        WaitCallback waitCallback = new WaitCallback(DShowCapture.ReleaseNativeDevice);
        this.isBusy = true;
        ThreadPool.QueueUserWorkItem(waitCallback, (object) this);
      }
    }

    /// <summary>
    /// Lets a caller hold the same monitor the workers use across several calls. Monitor is
    /// reentrant, so the locking thread can still call ChooseDevice. A queued StartDeviceWork waits
    /// until unLock.
    /// </summary>
    public void Lock()
    {
      Object obj = this.syncRoot;
      if (obj == null)
        return;
      Monitor.Enter(obj);
    }

    public void unLock()
    {
      Object obj = this.syncRoot;
      if (obj == null)
        return;
      Monitor.Exit(obj);
    }

    /// <summary>
    /// Reads the constructor's video list; only the video list counts, so a machine with only audio
    /// devices gives false.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public bool HasInterfaceToDevices()
    {
      return this.videoDevices.Count > 0;
    }

    public SortedList<string, string> ConnectedVideoDevicesNameList
    {
      get
      {
        return this.videoDevices;
      }
    }

    public SortedList<string, string> ConnectedAudioDevicesNameList
    {
      get
      {
        return this.audioDevices;
      }
    }

    /// <summary>
    /// Returns false without changing anything when neither name is a key of its list. For example,
    /// an unknown video name with a null audio name gives false; beside a known audio name it counts
    /// as none, so the audio device is chosen alone. Once a name passes, both fields
    /// are overwritten before the device check, so a false result from a null device still changes
    /// the choice. When both names are valid, the video branch runs and the audio device is not
    /// sent to SelectCaptureDevices.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool ChooseDevice(string video_device, string audio_device)
    {
      if (video_device != null && !this.videoDevices.ContainsKey(video_device))
        video_device = (string) null;
      if ((video_device == null || !this.videoDevices.ContainsKey(video_device)) && (audio_device == null || !this.audioDevices.ContainsKey(audio_device)))
        return false;
      Monitor.Enter(this.syncRoot);
      try
      {
        this.choosedVideoDevice = video_device;
        this.choosedAudioDevice = audio_device;
        if (this.nativeDevice == null)
          return false;
        if (video_device != null)
          global::Module1.SelectCaptureDevices(this.nativeDevice, (string) this.choosedVideoDevice, (string) null);
        else if (audio_device != null)
          global::Module1.SelectCaptureDevices(this.nativeDevice, (string) this.choosedVideoDevice, (string) this.choosedAudioDevice);
        else
          Debug.Assert(false);
        // outputFilePath is cleared so the queued StartDeviceWork passes a null path. The queued
        // job cannot start its native calls until the finally block releases the lock.
        this.isBusy = true;
        this.outputFilePath = (string) null;
        ThreadPool.QueueUserWorkItem(new WaitCallback(StartDeviceWork), (object) this);
        return true;
      }
      finally
      {
        Monitor.Exit(this.syncRoot);
      }
    }

    /// <summary>
    /// Runs without taking syncRoot. The isBusy test and set are the only guard against queueing a
    /// second command.
    /// </summary>
    public void TransferDeviceCommand(CaptureDeviceMode cmd)
    {
      if (this.isBusy)
        return;
      WaitCallback waitCallback = new WaitCallback(DShowCapture.DeviceCommandWork);
      this.isBusy = true;
      this.pendingCommand = cmd;
      ThreadPool.QueueUserWorkItem(waitCallback, (object) this);
    }

    /// <summary>
    /// Reports whether the int at byte offset 52 of the native device is nonzero; false when there
    /// is no device.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool HasDeviceController()
    {
      if (this.nativeDevice != null)
        return *(int*) ((byte*) this.nativeDevice + 52) != 0;
      else
        return false;
    }

    /// <summary>
    /// Records audio only: clearing the video choice makes StartDeviceWork take the audio branch.
    /// For example, bitrate_index 2 reaches native code as 2u, and a null audio_device still sets
    /// isBusy and queues the job.
    /// </summary>
    public unsafe void WriteDeviceToFile(string file_path, string audio_device, int bitrate_index)
    {
      Debug.Assert(this.nativeDevice != null);
      Monitor.Enter(this.syncRoot);
      try
      {
        this.choosedVideoDevice = (string) null;
        this.choosedAudioDevice = audio_device;
        if (this.nativeDevice == null)
          return;
        global::Module1.SelectCaptureDevices(this.nativeDevice, (string) this.choosedVideoDevice, (string) audio_device);
        this.isBusy = true;
        this.outputFilePath = file_path;
        this.bitrateIndex = bitrate_index;
        ThreadPool.QueueUserWorkItem(new WaitCallback(StartDeviceWork), (object) this);
      }
      finally
      {
        Monitor.Exit(this.syncRoot);
      }
    }

    /// <summary>
    /// Keeps the current device choice. With a video device chosen, the video branch runs and
    /// bitrateIndex is ignored; otherwise the last bitrateIndex is reused.
    /// </summary>
    public unsafe void WriteDeviceToFile(string file_path)
    {
      Debug.Assert(this.nativeDevice != null);
      Monitor.Enter(this.syncRoot);
      try
      {
        if (this.nativeDevice == null)
          return;
        global::Module1.SelectCaptureDevices(this.nativeDevice, (string) this.choosedVideoDevice, (string) this.choosedAudioDevice);
        this.isBusy = true;
        this.outputFilePath = file_path;
        ThreadPool.QueueUserWorkItem(new WaitCallback(StartDeviceWork), (object) this);
      }
      finally
      {
        Monitor.Exit(this.syncRoot);
      }
    }

    /// <summary>
    /// Keeps the current device choice and queues WriteFileWork, which plays the file into the
    /// chosen video device while it records.
    /// </summary>
    public unsafe void WriteFileToDevice(string file_path)
    {
      Debug.Assert(this.nativeDevice != null);
      Monitor.Enter(this.syncRoot);
      try
      {
        if (this.nativeDevice == null)
          return;
        this.isBusy = true;
        this.outputFilePath = file_path;
        ThreadPool.QueueUserWorkItem(new WaitCallback(WriteFileWork), (object) this);
      }
      finally
      {
        Monitor.Exit(this.syncRoot);
      }
    }

    /// <summary>
    /// Re-sends the video choice with a null audio device, then queues StartDeviceWork with a null
    /// path. The native call is made under syncRoot, but isBusy is set and the job queued after the
    /// lock is released.
    /// </summary>
    public unsafe void CancelWriting()
    {
      Debug.Assert(this.nativeDevice != null);
      if (this.nativeDevice == null)
        return;
      Monitor.Enter(this.syncRoot);
      try
      {
        global::Module1.SelectCaptureDevices(this.nativeDevice, (string) this.choosedVideoDevice, (string) null);
      }
      finally
      {
        Monitor.Exit(this.syncRoot);
      }
      this.isBusy = true;
      this.outputFilePath = (string) null;
      ThreadPool.QueueUserWorkItem(new WaitCallback(StartDeviceWork), (object) this);
    }

    /// <summary>
    /// The Synchronized add and remove lock on this instance, not on syncRoot, so event wiring
    /// never blocks the capture workers.
    /// </summary>
    public event CaptureSourceOnAnalyzed OnAnalyzed
    {
      [MethodImpl(MethodImplOptions.Synchronized)] add
      {
        this.analyzedHandler = (CaptureSourceOnAnalyzed) Delegate.Combine((Delegate) this.analyzedHandler, (Delegate) value);
      }
      [MethodImpl(MethodImplOptions.Synchronized)] remove
      {
        this.analyzedHandler = (CaptureSourceOnAnalyzed) Delegate.Remove((Delegate) this.analyzedHandler, (Delegate) value);
      }
    }

    [SpecialName]
    protected void raise_OnAnalyzed([MarshalAs(UnmanagedType.U1)] bool value0, [MarshalAs(UnmanagedType.U1)] bool value1)
    {
      // Copying the delegate to a local means a concurrent remove between the null test and the
      // call cannot make the call target null.
      CaptureSourceOnAnalyzed analyzed = this.analyzedHandler;
      if (analyzed == null)
        return;
      analyzed(value0, value1);
    }

    /// <summary>
    /// The event fires only once every report needed for the current choice has arrived. With a
    /// video device chosen, a call with (true, false) and then one with (false, true) raises the
    /// event once with (true, true). With only an audio device chosen, (false, true) raises (false,
    /// true). Any further call fires the event again until StartDeviceWork resets the flags.
    /// </summary>
    public void OnAnalyzedGrabInfo([MarshalAs(UnmanagedType.U1)] bool isVideo, [MarshalAs(UnmanagedType.U1)] bool isAudio)
    {
      if (isVideo)
        this.analyzedVideo = true;
      if (isAudio)
        this.analyzedAudio = true;
      if (this.choosedVideoDevice != null && this.analyzedVideo && this.analyzedAudio)
      {
        CaptureSourceOnAnalyzed analyzed = this.analyzedHandler;
        if (analyzed == null)
          return;
        analyzed(true, true);
      }
      else
      {
        if (this.choosedVideoDevice != null || this.choosedAudioDevice == null || !this.analyzedAudio)
          return;
        CaptureSourceOnAnalyzed analyzed = this.analyzedHandler;
        if (analyzed == null)
          return;
        analyzed(false, true);
      }
    }

    /// <summary>
    /// Returns the boxed result of GetCaptureGrabInfo, or null when there is no device, so callers must test for
    /// null before unboxing.
    /// </summary>
    public unsafe ValueType GetGrabInfo()
    {
      if (this.nativeDevice != null)
        return global::Module1.GetCaptureGrabInfo(this.nativeDevice);
      else
        return (ValueType) null;
    }

    /// <summary>
    /// NV12 is the result whenever the native device is gone.
    /// </summary>
    public unsafe ColorFmt GetColorFmt()
    {
      ColorFmt colorFmt = ColorFmt.NV12;
      if (this.nativeDevice != null)
        colorFmt = global::Module1.GetCaptureVideoFormat(this.nativeDevice);
      return colorFmt;
    }

    /// <summary>
    /// Unlike most methods here, the device pointer is not checked before the call.
    /// </summary>
    public unsafe void SetOutputTexture(Texture texture)
    {
      global::Module1.SetCaptureOutputTexture(this.nativeDevice, texture);
    }

    public event CaptureSourceOnRenderedVideoData OnRenderedVideoData
    {
      [MethodImpl(MethodImplOptions.Synchronized)] add
      {
        this.renderedVideoHandler = (CaptureSourceOnRenderedVideoData) Delegate.Combine((Delegate) this.renderedVideoHandler, (Delegate) value);
      }
      [MethodImpl(MethodImplOptions.Synchronized)] remove
      {
        this.renderedVideoHandler = (CaptureSourceOnRenderedVideoData) Delegate.Remove((Delegate) this.renderedVideoHandler, (Delegate) value);
      }
    }

    [SpecialName]
    protected void raise_OnRenderedVideoData()
    {
      CaptureSourceOnRenderedVideoData renderedVideoData = this.renderedVideoHandler;
      if (renderedVideoData == null)
        return;
      renderedVideoData();
    }

    public void OnRenderedSampleVideoData()
    {
      CaptureSourceOnRenderedVideoData renderedVideoData = this.renderedVideoHandler;
      if (renderedVideoData == null)
        return;
      renderedVideoData();
    }

    public unsafe void SetOutputAudioPacket(AudioPacket packet)
    {
      global::Module1.SetCaptureOutputPacket(this.nativeDevice, packet);
    }

    public event CaptureSourceOnRenderedAudioData OnRenderedAudioData
    {
      [MethodImpl(MethodImplOptions.Synchronized)] add
      {
        this.renderedAudioHandler = (CaptureSourceOnRenderedAudioData) Delegate.Combine((Delegate) this.renderedAudioHandler, (Delegate) value);
      }
      [MethodImpl(MethodImplOptions.Synchronized)] remove
      {
        this.renderedAudioHandler = (CaptureSourceOnRenderedAudioData) Delegate.Remove((Delegate) this.renderedAudioHandler, (Delegate) value);
      }
    }

    [SpecialName]
    protected void raise_OnRenderedAudioData()
    {
      CaptureSourceOnRenderedAudioData renderedAudioData = this.renderedAudioHandler;
      if (renderedAudioData == null)
        return;
      renderedAudioData();
    }

    public void OnRenderedSampleAudioData()
    {
      CaptureSourceOnRenderedAudioData renderedAudioData = this.renderedAudioHandler;
      if (renderedAudioData == null)
        return;
      renderedAudioData();
    }

    public event CaptureSourceOnResolutionChanged OnResolutionChangedEvt
    {
      [MethodImpl(MethodImplOptions.Synchronized)] add
      {
        this.resolutionChangedHandler = (CaptureSourceOnResolutionChanged) Delegate.Combine((Delegate) this.resolutionChangedHandler, (Delegate) value);
      }
      [MethodImpl(MethodImplOptions.Synchronized)] remove
      {
        this.resolutionChangedHandler = (CaptureSourceOnResolutionChanged) Delegate.Remove((Delegate) this.resolutionChangedHandler, (Delegate) value);
      }
    }

    [SpecialName]
    protected void raise_OnResolutionChangedEvt(int value0, int value1)
    {
      CaptureSourceOnResolutionChanged resolutionChanged = this.resolutionChangedHandler;
      if (resolutionChanged == null)
        return;
      resolutionChanged(value0, value1);
    }

    public void OnResolutionChanged(int width, int height)
    {
      CaptureSourceOnResolutionChanged resolutionChanged = this.resolutionChangedHandler;
      if (resolutionChanged == null)
        return;
      resolutionChanged(width, height);
    }

    public event CaptureSourceOnRenderingError OnRenderingErrorEvt
    {
      [MethodImpl(MethodImplOptions.Synchronized)] add
      {
        this.renderingErrorHandler = (CaptureSourceOnRenderingError) Delegate.Combine((Delegate) this.renderingErrorHandler, (Delegate) value);
      }
      [MethodImpl(MethodImplOptions.Synchronized)] remove
      {
        this.renderingErrorHandler = (CaptureSourceOnRenderingError) Delegate.Remove((Delegate) this.renderingErrorHandler, (Delegate) value);
      }
    }

    [SpecialName]
    protected void raise_OnRenderingErrorEvt(Exception value0)
    {
      CaptureSourceOnRenderingError renderingError = this.renderingErrorHandler;
      if (renderingError == null)
        return;
      renderingError(value0);
    }

    public void OnRenderingError(Exception exception)
    {
      CaptureSourceOnRenderingError renderingError = this.renderingErrorHandler;
      if (renderingError == null)
        return;
      renderingError(exception);
    }

    /// <summary>
    /// Only the explicit path releases anything; with false, nothing happens.
    /// </summary>
    protected void Dispose([MarshalAs(UnmanagedType.U1)] bool fromUserCode)
    {
      if (fromUserCode)
        this.ReleaseResources();
    }

    public void Dispose()
    {
      this.Dispose(true);
      GC.SuppressFinalize((Object) this);
    }
  }

  public class CaptureDeviceMonikerInfo
  {
    /// <summary>
    /// Friendly name of the moniker
    /// </summary>
    public string FriendlyName;
    public string Description;
    /// <summary>
    /// Device path of the moniker
    /// </summary>
    public string DevicePath;
  }
}
