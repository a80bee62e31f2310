/*
 * The player's playback: the graph (the integrated codec's manual filter set-up first, else the
 * file's source with the player's own video and audio renderers), media info of a file, frame
 * requests with repositioning, the busy tests, audio packets and the DXVA blit. The video
 * pipeline block (PipelineSize bytes) keeps what Module1's pipeline routines read: the end-of-
 * stream flag at 112, the frame fields ConfigureFromInfoV1 fills (356-376, 488, 545, 552-556),
 * the requested time at 512, the busy flag at 528 with its stamp at 536, the DXVA mode at 560 and
 * the output texture handles (dynamic, YV, NV) at 600, 608 and 616. The audio stream block keeps
 * its WAVEFORMATEX at 325 (channels at 327, rate at 329, bits at 339) and the end flag at 344.
 * The renderers run on the source's streaming thread: the video renderer shows the frame that
 * covers the requested time and waits for the next request; the audio renderer queues PCM up to
 * AudioLead past it. Both give way at once while the player repositions or closes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace MediaEncoders
{
  public partial class DShowPlayer
  {
    const int PipelineSize = 640;
    const int AudioStreamSize = 400;
    const long AudioLead = 500000000L;
    const long DefaultFrameTime = 33366667L;

    readonly object renderLock = new object();
    bool flushing;
    AudioDequeManaged audioQueue;
    long audioQueueStart;
    long shownStart = -1;
    long shownStop = -1;
    long positionTime;
    DShow.Sample previousSample;

    /// <summary>
    /// The media info of a file as DirectShow opens it, or null when no source reads it.
    /// </summary>
    public static unsafe ValueType getMediaInfo(string path)
    {
      MediaInfo info = new MediaInfo();
      info.FilePath = path;
      DShowPlayer player = new DShowPlayer(false, true, null);
      try
      {
        player.setSource(info, true, true);
        if (!player.buildGraph(null))
          return null;
        long duration;
        DShow.GetDuration(player.playerContext, &duration);
        info.Duration = duration * 100;
        info.Creator = "DirectShow";
        info.HasVisual = player.hasVideo();
        info.HasAudio = player.hasAudio();
        info.videoStreamType = info.HasVisual ? VideoStreamType.Other : VideoStreamType.None;
        info.audioStreamType = info.HasAudio ? AudioStreamType.Other : AudioStreamType.None;
        if (info.HasVisual)
        {
          byte* pipeline = (byte*) player.videoPipeline;
          info.Width = info.OriginalWidth = player.Width;
          info.Height = info.OriginalHeight = player.Height;
          info.AspectRatioX = *(int*) (pipeline + 552);
          info.AspectRatioY = *(int*) (pipeline + 556);
          info.IsInterlaced = player.isInterlacedOutput;
          info.OneFrameTime = *(long*) (pipeline + 488) * 100;
        }
        return info;
      }
      finally
      {
        player.Dispose();
      }
    }

    /// <summary>
    /// Opens the source set by setSource and starts playing it from start_time (ns).
    /// use_integrated_codec overrides the integrated codec's decode mode for this source.
    /// </summary>
    public unsafe void createInstanceResource(long start_time, bool? use_integrated_codec)
    {
      if (!buildGraph(use_integrated_codec))
        throw new CouldNotPlayException("DirectShow cannot play " + ((MediaInfo) sourceInfo).FilePath);
      void* query;
      Module1.ThrowIfFailed(DShow.QueryInterface(playerContext, &query), "query the media control");
      handleValue = (HandleValue*) query;
      Module1.ThrowIfFailed(DShow.QueryInterface(playerContext, &query), "query the media event");
      audioRenderer = (NativeAudioRenderer*) query;
      lastVideoTime = start_time;
      reposition(start_time);
      isStarted = true;
    }

    unsafe bool buildGraph(bool? use_integrated_codec)
    {
      string path = ((MediaInfo) sourceInfo).FilePath;
      void* graph;
      Module1.ThrowIfFailed(DShow.CreateFilter("Filter Graph", &graph), "create the filter graph");
      playerContext = (NativePlayerContext*) graph;

      NativeStream* source = (NativeStream*) Module1.AllocateHeap((uint) sizeof (NativeStream));
      try
      {
        fixed (char* chars = path)
          Module1.ConstructWideStringFrom(source, chars);
        VideoStreamType videoType;
        AudioStreamType audioType;
        NativePlayerContext* context = playerContext;
        NativeVideoPipeline* pipeline = null;
        NativeAudioStream* audio = null;
        if (Module1.TrySetupManualFilter(&context, &pipeline, &audio, source, null, use_integrated_codec, disableDxva, dxvaSchedule, requestVisual, requestAudio, isStrictMode, out videoType, out audioType))
        {
          videoPipeline = pipeline;
          audioStream = audio;
          isOpened = true;
          return true;
        }
      }
      finally
      {
        NativeStream.Release(source);
        Module1.FreeHeap((void*) source);
      }

      void* file;
      if (DShow.AddSourceFilter(graph, path, &file) < 0)
        return false;
      List<string> chain = new List<string>();
      try
      {
        for (int i = 0; DShow.GetOutputPin(file, i) != null; i++)
        {
          void* pin = DShow.GetOutputPin(file, i);
          DShow.MediaType type = DShow.GetPinType(pin);
          if (type.Video && requestVisual && videoPipeline == null && openVideo(graph, pin, type))
            chain.Add("File Source > Video Renderer (" + type + ")");
          else if (!type.Video && requestAudio && audioStream == null && type.BitsPerSample == 16 && openAudio(graph, pin, type))
            chain.Add("File Source > Audio Renderer (" + type + ")");
        }
      }
      finally
      {
        DShow.Release(file);
      }
      filterInfo = string.Join("\n", chain.ToArray());
      isOpened = videoPipeline != null || audioStream != null;
      return isOpened;
    }

    unsafe bool openVideo(void* graph, void* pin, DShow.MediaType type)
    {
      ColorFmt format;
      if (!Enum.TryParse<ColorFmt>(type.Subtype, out format) || format == ColorFmt.unknown || SampleFile.FrameSize(type.Subtype, type.Width, type.Height) == 0)
        return false;
      void* renderer = DShow.CreateRenderer("Video Renderer", renderVideoSample, endVideoStream);
      try
      {
        if (DShow.AddFilter(graph, renderer, null) < 0 || DShow.ConnectToFilter(pin, renderer) < 0)
          return false;
      }
      finally
      {
        DShow.Release(renderer);
      }
      byte* pipeline = (byte*) Module1.AllocateHeap(PipelineSize);
      for (int i = 0; i < PipelineSize; i++)
        pipeline[i] = 0;
      // VIDEOINFOHEADER: AvgTimePerFrame at 40, the bitmap header's width, height and bit count
      // at 52, 56 and 62
      byte* header = stackalloc byte[88];
      for (int i = 0; i < 88; i++)
        header[i] = 0;
      *(long*) (header + 40) = type.FramesPerSecond > 0 ? (long) (1e7 / type.FramesPerSecond) : 0;
      *(int*) (header + 52) = type.Width;
      *(int*) (header + 56) = type.Height;
      *(ushort*) (header + 62) = (ushort) (SampleFile.FrameSize(type.Subtype, type.Width, type.Height) * 8 / (type.Width * type.Height));
      Module1.ConfigureFromInfoV1((NativeVideoPipeline*) pipeline, (VideoInfoHeader*) header);
      *(IntPtr*) (pipeline + 600) = GCHandle.ToIntPtr(GCHandle.Alloc(null));
      *(IntPtr*) (pipeline + 608) = GCHandle.ToIntPtr(GCHandle.Alloc(null));
      *(IntPtr*) (pipeline + 616) = GCHandle.ToIntPtr(GCHandle.Alloc(null));
      *(long*) (pipeline + 512) = -1;
      videoPipeline = (NativeVideoPipeline*) pipeline;
      mediaFormat = format;
      Width = *(int*) (pipeline + 356);
      Height = *(int*) (pipeline + 360);
      return true;
    }

    unsafe bool openAudio(void* graph, void* pin, DShow.MediaType type)
    {
      void* renderer = DShow.CreateRenderer("Audio Renderer", renderAudioSample, endAudioStream);
      try
      {
        if (DShow.AddFilter(graph, renderer, null) < 0 || DShow.ConnectToFilter(pin, renderer) < 0)
          return false;
      }
      finally
      {
        DShow.Release(renderer);
      }
      byte* stream = (byte*) Module1.AllocateHeap(AudioStreamSize);
      for (int i = 0; i < AudioStreamSize; i++)
        stream[i] = 0;
      *(ushort*) (stream + 325) = 1;
      *(ushort*) (stream + 327) = (ushort) type.Channels;
      *(int*) (stream + 329) = type.SamplesPerSec;
      *(int*) (stream + 333) = type.SamplesPerSec * type.Channels * 2;
      *(ushort*) (stream + 337) = (ushort) (type.Channels * 2);
      *(ushort*) (stream + 339) = 16;
      audioStream = (NativeAudioStream*) stream;
      audioQueue = new AudioDequeManaged(type.SamplesPerSec * type.Channels * 2, (uint) type.SamplesPerSec, (uint) type.Channels);
      return true;
    }

    long frameTime
    {
      get
      {
        long t = sourceInfo is MediaInfo ? ((MediaInfo) sourceInfo).OneFrameTime : 0;
        return t > 0 ? t : DefaultFrameTime;
      }
    }

    unsafe long requestedTime
    {
      get
      {
        return videoPipeline != null ? *(long*) ((byte*) videoPipeline + 512) : lastVideoTime;
      }
    }

    /// <summary>
    /// Stops the graph (the renderers give way), moves the source to time (ns), forgets the frame
    /// shown and the audio queued, and runs the graph again.
    /// </summary>
    unsafe void reposition(long time)
    {
      lock (renderLock)
      {
        flushing = true;
        Monitor.PulseAll(renderLock);
      }
      DShow.Stop(handleValue);
      DShow.SetPositions(playerContext, time / 100);
      lock (renderLock)
      {
        flushing = false;
        shownStart = shownStop = -1;
        previousSample = null;
        positionTime = time;
        isFinished = false;
        if (videoPipeline != null)
        {
          *(int*) ((byte*) videoPipeline + 112) = 0;
          *(long*) ((byte*) videoPipeline + 512) = time;
        }
        if (audioStream != null)
        {
          *((byte*) audioStream + 344) = 0;
          audioQueue.clear();
          audioQueueStart = time;
        }
        audioOutBaseTime = time;
        audioOutSampleCount = 0;
        lastVideoTime = time;
      }
      Module1.ThrowIfFailed(DShow.Run(handleValue), "run the playback graph");
    }

    /// <summary>
    /// Asks for the frame at render_time (ns). A seek, or a jump the source should not read
    /// through, repositions the graph; the video is busy until the frame covering the time is
    /// shown.
    /// </summary>
    public unsafe void schedule([MarshalAs(UnmanagedType.U1)] bool is_seeked, [MarshalAs(UnmanagedType.U1)] bool is_play, TimeRemapState time_remap_state, long render_time)
    {
      if (!isOpened)
        return;
      isPlaying = is_play;
      isPaused = !is_play;
      if (is_seeked || TimeRemapHelper.shouldSeek(render_time, lastVideoTime))
        reposition(render_time);
      lock (renderLock)
      {
        lastVideoTime = render_time;
        if (videoPipeline != null)
        {
          byte* pipeline = (byte*) videoPipeline;
          *(long*) (pipeline + 512) = render_time;
          *(pipeline + 528) = (byte) (shownStart <= render_time && render_time < shownStop ? 0 : 1);
          *(long*) (pipeline + 536) = NanoClock.Now;
        }
        Monitor.PulseAll(renderLock);
      }
    }

    // the video renderer's sample routine (streaming thread)
    unsafe void renderVideoSample(DShow.Sample sample)
    {
      lock (renderLock)
      {
        byte* pipeline = (byte*) videoPipeline;
        while (!flushing)
        {
          long requested = *(long*) (pipeline + 512);
          long start = sample.Start * 100, stop = sample.Stop * 100;
          if (requested >= stop && requested >= 0)
          {
            previousSample = sample;
            return;
          }
          DShow.Sample shown = requested >= start || previousSample == null ? sample : previousSample;
          if (shownStart != shown.Start * 100)
            showFrame(shown);
          *(pipeline + 528) = 0;
          Monitor.Wait(renderLock);
        }
      }
    }

    unsafe void endVideoStream()
    {
      lock (renderLock)
      {
        if (flushing)
          return;
        if (previousSample != null && shownStart != previousSample.Start * 100)
          showFrame(previousSample);
        *(int*) ((byte*) videoPipeline + 112) = 1;
        isFinished = true;
      }
    }

    // copies the frame into the output texture set for its format; with none set yet the frame
    // is not shown (a later request shows it once the texture is handed over)
    unsafe void showFrame(DShow.Sample sample)
    {
      byte* pipeline = (byte*) videoPipeline;
      if (GCHandle.FromIntPtr(*(IntPtr*) (pipeline + (mediaFormat == ColorFmt.NV12 ? 616 : mediaFormat == ColorFmt.YV12 || mediaFormat == ColorFmt.I420 ? 608 : 600))).Target == null)
        return;
      shownStart = sample.Start * 100;
      shownStop = sample.Stop * 100;
      int w = Width, h = *(int*) (pipeline + 376);
      fixed (byte* data = sample.Data)
      {
        sbyte* bits = (sbyte*) data;
        switch (mediaFormat)
        {
          case ColorFmt.NV12:
            PlanerYUVTextureSetNV nv = (PlanerYUVTextureSetNV) GCHandle.FromIntPtr(*(IntPtr*) (pipeline + 616)).Target;
            if (nv != null)
              nv.transferNV12(bits, w, w, h);
            break;
          case ColorFmt.YV12:
          case ColorFmt.I420:
            PlanerYUVTextureSetYV yv = (PlanerYUVTextureSetYV) GCHandle.FromIntPtr(*(IntPtr*) (pipeline + 608)).Target;
            if (yv != null && mediaFormat == ColorFmt.YV12)
              yv.transferYV12(bits, w, w / 2, h);
            else if (yv != null)
              yv.transferI420(bits, w, w / 2, h);
            break;
          default:
            DynamicTexture texture = (DynamicTexture) GCHandle.FromIntPtr(*(IntPtr*) (pipeline + 600)).Target;
            if (texture != null)
              texture.Transfer(bits, *(int*) (pipeline + 364), h);
            break;
        }
      }
    }

    // the audio renderer's sample routine (streaming thread): queues the PCM once there is room
    unsafe void renderAudioSample(DShow.Sample sample)
    {
      lock (renderLock)
      {
        int count = sample.Data.Length / 2;
        while (!flushing && (audioQueue.getEmptyCount() < count || GetAudioOutTime(audioQueue.getCount()) >= requestedTime + frameTime + AudioLead))
          Monitor.Wait(renderLock);
        if (flushing || sample.Stop * 100 <= positionTime)
          return;
        if (audioQueue.getCount() == 0 && audioOutSampleCount == 0)
        {
          audioQueueStart = sample.Start * 100;
          audioOutBaseTime = audioQueueStart;
        }
        fixed (byte* pcm = sample.Data)
          audioQueue.pushBack((short*) pcm, count);
      }
    }

    unsafe void endAudioStream()
    {
      lock (renderLock)
      {
        if (!flushing)
          *((byte*) audioStream + 344) = 1;
      }
    }

    /// <summary>
    /// Busy while the frame for the requested time is not shown yet; a stream that has ended is
    /// never busy, and one busy for more than 10 seconds throws DShowTimeoutException.
    /// </summary>
    public unsafe bool isVideoBusy
    {
      [return: MarshalAs(UnmanagedType.U1)]
      get
      {
        return videoPipeline != null && Module1.IsBusyWithTimeout(videoPipeline);
      }
    }

    /// <summary>
    /// Busy while less audio than one frame past the requested time is queued and the stream has
    /// not ended.
    /// </summary>
    public unsafe bool isAudioBusy
    {
      [return: MarshalAs(UnmanagedType.U1)]
      get
      {
        if (audioStream == null)
          return false;
        lock (renderLock)
          return *((byte*) audioStream + 344) == 0 && GetAudioOutTime(audioQueue.getCount()) < requestedTime + frameTime;
      }
    }

    /// <summary>
    /// The queued audio up to one frame past the requested time (null when there is none), stamped
    /// with its start; the audio out time moves on by it.
    /// </summary>
    public unsafe AudioPacket getAudioPacket()
    {
      if (audioStream == null)
        return null;
      lock (renderLock)
      {
        int channels = *(ushort*) ((byte*) audioStream + 327);
        long rate = (long) *(int*) ((byte*) audioStream + 329) * channels;
        long wanted = (requestedTime + frameTime - lastAudioOutTime) * rate / 1000000000L;
        int count = (int) Math.Min(audioQueue.getCount(), wanted / channels * channels);
        if (count <= 0)
          return null;
        AudioPacket packet = audioQueue.popAudioPacket(count);
        packet.timeStamp = lastAudioOutTime;
        audioOutSampleCount += count;
        Monitor.PulseAll(renderLock);
        return packet;
      }
    }

    /// <summary>
    /// In DXVA mode, draws the decoded NV12 surface into target; false when the player is not
    /// in DXVA mode or has no frame.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool bltDXVAOutput(TargetTexture target, long reference_time)
    {
      if (!isDXVAMode)
        return false;
      PlanerYUVTextureSetNV frame = (PlanerYUVTextureSetNV) GCHandle.FromIntPtr(*(IntPtr*) ((byte*) videoPipeline + 616)).Target;
      if (frame == null || reference_time < shownStart / 100)
        return false;
      using (Vertex vertex = Drawing.CreateRectVertex(2, target.Width, target.Height))
      {
        DrawArg arg = new DrawArg();
        arg.RenderingTarget = target;
        arg.Vertex = vertex;
        arg.Texture0 = frame.texY;
        arg.Texture1 = frame.texUV;
        arg.PixelShader = Engine.resource.psNV12toRGB;
        arg.PixelShaderConstant = Height < 720 ? Engine.resource.psNV12toRGBConstantsBT601 : Engine.resource.psNV12toRGBConstantsBT709;
        Drawing.Draw(arg);
      }
      return true;
    }

    // closes the graph: the renderers give way, the graph stops and goes, the blocks are freed
    unsafe void releaseGraph()
    {
      lock (renderLock)
      {
        flushing = true;
        Monitor.PulseAll(renderLock);
      }
      if (handleValue != null)
      {
        DShow.Stop(handleValue);
        DShow.Release(handleValue);
      }
      if (audioRenderer != null)
        DShow.Release(audioRenderer);
      if (playerContext != null)
        DShow.Release(playerContext);
      if (videoPipeline != null)
      {
        for (int slot = 600; slot <= 616; slot += 8)
          GCHandle.FromIntPtr(*(IntPtr*) ((byte*) videoPipeline + slot)).Free();
        Module1.FreeHeap(videoPipeline);
      }
      if (audioStream != null)
        Module1.FreeHeap(audioStream);
      if (audioQueue != null)
      {
        audioQueue.Dispose();
        audioQueue = null;
      }
    }
  }
}
