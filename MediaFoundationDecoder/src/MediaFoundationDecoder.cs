/*
 * The rest of the Media Foundation file source: its decoder, media info (read through 006's
 * MediaDecoder), the copy of a clip, the instance resource (the decoder opened at the play start
 * time with a YV12 texture set and a vertex, made on a pool thread and taken over once done), and
 * drawing the latest decoded frame through the YV12 pixel shader.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using AudioPlayback;

public sealed partial class MediaFoundationDecoder
{
    /// <summary>
    /// Owned here only after isResourceReady takes it over from a completed PendingFrame; nulled
    /// when handed to a disposal work item.
    /// </summary>
    private MediaDecoder decoder;

    private partial class WorkItemState
    {
        public MediaDecoder decoderRef;
    }

    private partial class PendingFrame
    {
        public MediaDecoder decoder;
        /// <summary>
        /// Set by CreateResourceWorkItem after the decoder, textures and error are filled in;
        /// isResourceReady reads those fields only once this is true.
        /// </summary>
        public bool isCompleted;
    }

    public sealed override void initMediaInfo(bool force_init)
    {
        // Reads the file's streams only when nothing is cached or force_init is set. GetMediaInfo
        // yields null when no source reader can be created for the file, and that null becomes
        // NotSupportedFileException.
        if (mediaInfo == null || force_init)
        {
            ValueType info = MediaDecoder.GetMediaInfo(fileUri);
            if (info == null)
            {
                throw new NotSupportedFileException("Media Foundation cannot read " + fileUri);
            }
            setMediaInfo(info);
        }
    }

    public sealed override void setMediaInfo(ValueType info)
    {
        mediaInfo = info;
        applyMediaInfo((MediaInfo)info);
    }

    public sealed override object deepCopy()
    {
        // The copy is built through the constructor, so it also fails when Media Foundation cannot
        // start.
        return deepCopyTo(new MediaFoundationDecoder());
    }

    public sealed override void OnCreateInstanceResource(DrawSchedule schd, AudioSetting setting)
    {
        // Returns at once in the Creating state while the decoder opens at the play start time on
        // a pool thread; audio is asked for only when the clip has audio and the schedule requires
        // it.
        PendingFrame pending = new PendingFrame();
        pending.frameInfo = mediaInfo;
        pending.timestamp = getPlayStartTime(schd);
        pending.dxvaHelper = new DXVAScheduleHelper(DXVASchedule.global, this, Height >= 1080);
        pending.decoder = new MediaDecoder(mediaInfo, hasVisual, hasAudio && schd.requireAudio, pending.dxvaHelper, schd.isStrictMode);
        pendingFrame = pending;
        ThreadPool.QueueUserWorkItem(new WaitCallback(CreateResourceWorkItem), pending);
        this.InstanceResourceState = ResourceState.Creating;
    }

    // on a pool thread: opens the decoder and makes the textures and vertex the frames go to
    private static void CreateResourceWorkItem(object item)
    {
        PendingFrame pending = (PendingFrame)item;
        try
        {
            MediaInfo info = (MediaInfo)pending.frameInfo;
            // Open throws CriticalError on a failing source-reader call; the catch keeps it so
            // isResourceReady can rethrow it on the drawing side.
            pending.decoder.Open(pending.timestamp);
            // An audio-only clip gets no textures or vertex; OnDraw then returns early because
            // yuvTextureSet is null.
            if (pending.decoder.HasVideo)
            {
                pending.yuvTextureSet = new PlanerYUVTextureSetYV(info.Width, info.Height);
                pending.vertexBuffer = Drawing.CreateRectVertex(3, info.Width, info.Height);
            }
        }
        catch (Exception e)
        {
            pending.error = e;
        }
        pending.isCompleted = true;
        // If the instance was cleared while this ran, nothing will take these resources over, so
        // they are disposed here.
        if (pending.isFlushRequested)
        {
            WorkItemState state = new WorkItemState();
            state.decoderRef = pending.decoder;
            state.yuvTextureSetRef = pending.yuvTextureSet;
            state.vertexBufferRef = pending.vertexBuffer;
            DisposeWorkItem(state);
        }
    }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    public sealed override bool isResourceReady(DrawSchedule schd)
    {
        PendingFrame pending = pendingFrame;
        if (this.InstanceResourceState == ResourceState.Creating && pending != null)
        {
            if (!pending.isCompleted)
            {
                // While still opening, the resource is not ready when playback is due or a start
                // trigger fires; otherwise the base decides.
                if (isPlayTime(schd) || schd.isStartTrigger)
                {
                    return false;
                }
                return base.isResourceReady(schd);
            }
            pendingFrame = null;
            decoder = pending.decoder;
            yuvTextureSet = pending.yuvTextureSet;
            vertexBuffer = pending.vertexBuffer;
            this.InstanceResourceState = ResourceState.Created;
            // A creation that failed is taken over, then cleared, and its error surfaces as
            // CouldNotPlayException.
            if (pending.error != null)
            {
                OnClearInstanceResource();
                throw new CouldNotPlayException("Media Foundation decoder failed: " + pending.error.Message);
            }
        }
        return base.isResourceReady(schd);
    }

    public sealed override void OnDraw(TargetTexture output, DrawSchedule info)
    {
        Debug.Assert(this.InstanceResourceState == ResourceState.Created);
        if (yuvTextureSet == null)
        {
            return;
        }
        // TransferFrame is false while no frame is decoded, for example right after a seek dropped
        // the last one; the OR keeps frameReady, so the textures from the last upload are drawn
        // again.
        frameReady = decoder.TransferFrame(yuvTextureSet) || frameReady;
        if (!frameReady)
        {
            return;
        }
        DrawArg drawArg = new DrawArg();
        // Heights below 720 use the BT.601 constants and others BT.709: a 480-line clip gets
        // BT.601, a 720-line clip BT.709.
        drawArg.PixelShaderConstant = new List<Vector4>(Height < 720 ? Engine.resource.psYV12toRGBConstantsBT601 : Engine.resource.psYV12toRGBConstantsBT709);
        drawArg.Vertex = vertexBuffer;
        drawArg.RenderingTarget = output;
        // Point sampling only when the clip is exactly the output size, such as 1920x1080 onto
        // 1920x1080; any scaling uses linear filtering.
        drawArg.TextureFilter = (Width == output.Width && Height == output.Height) ? TextureFiltering.Point : TextureFiltering.Linear;
        drawArg.Texture0 = yuvTextureSet.texY;
        drawArg.Texture1 = yuvTextureSet.texU;
        drawArg.Texture2 = yuvTextureSet.texV;
        drawArg.PixelShader = Engine.resource.psYV12toRGB;
        Drawing.Draw(drawArg);
    }
}
