/// <summary>
/// Holds the plugin resource and the lifetime of the Media Foundation file source element. The
/// constructor refuses to build when Media Foundation cannot start, and CreatePluginResource starts
/// it. When loaded, the instance resources (decoder, textures, vertex) are moved off the instance
/// and disposed on a pool thread. While they are still being created, they are only flagged, so the
/// creating work item disposes them itself. onPreDraw passes the schedule to the decoder,
/// isReadyToDraw waits until the decoder is no longer busy, and onRenderAudio pops queued audio and
/// marks the first packet after a seek for reset. PendingFrame carries a resource under creation
/// across threads; WorkItemState carries references on their way to disposal.
/// </summary>
public sealed class DecoderResource : melvimex.PluginResource
{
    public DecoderResource()
    {
    }
}
public sealed partial class MediaFoundationDecoder : melvimex.LocalFileSourceElement
{
    private melvimex.Vertex vertexBuffer;
    private melvimex.DynamicTexture dynamicTexture;
    private melvimex.PlanerYUVTextureSetYV yuvTextureSet;
    private melvimex.TargetTexture targetTexture;
    private DecoderResource resource;
    private bool isLoaded;
    /// <summary>
    /// The media info cached by initMediaInfo or setMediaInfo; null until then and again after
    /// resetMediaInfo.
    /// </summary>
    private System.ValueType mediaInfo;
    /// <summary>
    /// The resource creation still running on a pool thread; cleared once isResourceReady takes it
    /// over or the instance resources are cleared.
    /// </summary>
    private MediaFoundationDecoder.PendingFrame pendingFrame;
    /// <summary>
    /// Collects every seeked audio request and stays set until a packet is actually handed out, so
    /// the first packet after a seek carries needReset even when the seeking call itself had no
    /// packet to give.
    /// </summary>
    private bool audioResetPending;
    /// <summary>
    /// True once any frame has been uploaded; OnDraw keeps drawing the last uploaded textures while
    /// no newer frame arrives.
    /// </summary>
    private bool frameReady;
    private bool skipNextPreDraw;
    /// <summary>
    /// When loaded, the fields are moved into a WorkItemState and nulled before the work item is
    /// queued, so this instance no longer reaches them while a pool thread disposes them off the
    /// calling thread.
    /// </summary>
    private void ReleaseInstanceResources()
    {
        MediaFoundationDecoder.WorkItemState state;
        state = null;
        System.Threading.WaitCallback callback;
        callback = null;
        if ((this.InstanceResourceState == melvimex.ResourceState.Loaded))
        {
            state = new MediaFoundationDecoder.WorkItemState();
            state.decoderRef = decoder;
            state.vertexBufferRef = vertexBuffer;
            state.dynamicTextureRef = dynamicTexture;
            state.yuvTextureSetRef = yuvTextureSet;
            state.targetTextureRef = targetTexture;
            decoder = null;
            vertexBuffer = null;
            dynamicTexture = null;
            yuvTextureSet = null;
            targetTexture = null;
            callback = new System.Threading.WaitCallback(DisposeWorkItem);
            System.Threading.ThreadPool.QueueUserWorkItem(callback, ((object)(state)));
        }
        else
        {
            // Resources still being created are not reachable from here; the flag makes
            // CreateResourceWorkItem dispose them itself once it has finished.
            if ((pendingFrame != null))
            {
                pendingFrame.isFlushRequested = true;
            }
        }
        audioResetPending = false;
        frameReady = false;
        this.InstanceResourceState = melvimex.ResourceState.Empty;
    }
    /// <summary>
    /// Runs on a pool thread; each non-null reference is disposed once and then nulled, and null
    /// ones, such as the textures of an audio-only clip, are skipped.
    /// </summary>
    private static void DisposeWorkItem(object item)
    {
        MediaFoundationDecoder.WorkItemState state;
        state = ((MediaFoundationDecoder.WorkItemState)(item));
        if ((state.decoderRef != null))
        {
            System.IDisposable disposable = state.decoderRef;
            disposable.Dispose();
            state.decoderRef = null;
        }
        if ((state.vertexBufferRef != null))
        {
            System.IDisposable disposable = state.vertexBufferRef;
            disposable.Dispose();
            state.vertexBufferRef = null;
        }
        if ((state.dynamicTextureRef != null))
        {
            System.IDisposable disposable = state.dynamicTextureRef;
            disposable.Dispose();
            state.dynamicTextureRef = null;
        }
        if ((state.targetTextureRef != null))
        {
            System.IDisposable disposable = state.targetTextureRef;
            disposable.Dispose();
            state.targetTextureRef = null;
        }
        if ((state.yuvTextureSetRef != null))
        {
            System.IDisposable disposable = state.yuvTextureSetRef;
            disposable.Dispose();
            state.yuvTextureSetRef = null;
        }
    }
    /// <summary>
    /// Throws NormalError when Media Foundation is neither started already nor startable in its
    /// light mode; the finally then disposes the base part, so a failed construction holds nothing.
    /// </summary>
    public MediaFoundationDecoder()
    {
        frameReady = false;
        bool succeeded;
        succeeded = false;
        try
        {
            if (!(MediaFoundation.IsAvailable()))
            {
                throw new melvimex.NormalError("cannot use media foundation");
            }
            this.Info.Name = "MFDecoder";
            this.Info.Auth = "DravoNia inc.";
            this.Info.DetailInfo = "decode video by MF";
            this.Info.CharCode = "DravoNia.MFDecoder";
            this.Info.MajorVersion = 1;
            this.Info.MinorVersion = 0;
            this.Info.BuildVersion = 0;
            succeeded = true;
        }
        finally
        {
            if (!succeeded)
            {
                base.Dispose(true);
            }
        }
    }
    /// <summary>
    /// Shared by the disposing and the finalizer paths: logs, then clears the instance resources,
    /// which queues their disposal when they are loaded.
    /// </summary>
    private void FinalizeCore()
    {
        System.DateTime now;
        now = System.DateTime.Now;
        melvimex.Debug.Print(("Finalize : MF Decoder " + now.ToString()));
        OnClearInstanceResource();
    }
    private void DisposeCore()
    {
        FinalizeCore();
    }
    /// <summary>
    /// Only .mp4 files are offered to this source.
    /// </summary>
    public sealed override System.Collections.Generic.List<string> CreateExtList()
    {
        System.Collections.Generic.List<string> extensions;
        extensions = null;
        extensions = new System.Collections.Generic.List<string>();
        extensions.Add("mp4");
        System.Collections.Generic.List<string> result;
        result = extensions;
        return result;
    }
    public override int defaultPriority
    {
        get
        {
            int priority;
            priority = 100;
            return priority;
        }
    }
    /// <summary>
    /// Starts Media Foundation each time a plugin resource is made; the resource object itself
    /// carries no state.
    /// </summary>
    public sealed override melvimex.PluginResource CreatePluginResource()
    {
        DecoderResource created;
        created = null;
        MediaFoundation.Startup();
        created = new DecoderResource();
        melvimex.PluginResource result;
        result = created;
        return result;
    }
    public sealed override void SetPluginResource(melvimex.PluginResource res)
    {
        resource = ((DecoderResource)(res));
    }
    /// <summary>
    /// Hands the next schedule to the decoder, which repositions on a seek or a jump and wakes its
    /// threads; a set skipNextPreDraw swallows exactly one call.
    /// </summary>
    public sealed override void onPreDraw(melvimex.DrawSchedule next_schedule)
    {
        bool isPlaying;
        melvimex.Debug.Assert((this.InstanceResourceState == melvimex.ResourceState.Loaded));
        if ((skipNextPreDraw))
        {
            skipNextPreDraw = false;
            return;
        }
        isPlaying = (next_schedule.state == melvimex.PlayState.Play);
        decoder.RequestFrame(next_schedule.isSeeked, isPlaying, next_schedule.timeRemapState, next_schedule.renderTime);
    }
    /// <summary>
    /// A FileNotFoundException during release is swallowed; pendingFrame is dropped either way, so
    /// a later isResourceReady cannot take over a flushed creation.
    /// </summary>
    public sealed override void OnClearInstanceResource()
    {
        try
        {
            ReleaseInstanceResources();
        }
        catch (System.IO.FileNotFoundException)
        {
        }
        pendingFrame = null;
    }
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    public sealed override bool isReadyToDraw(melvimex.DrawSchedule schd)
    {
        // Ready only when the base agrees and the decoder holds the frame, and audio up to one
        // frame past it, for the requested time; IsBusy throws CriticalError once a decoding
        // thread has recorded a failing result.
        bool ready;
        bool baseReady;
        baseReady = base.isReadyToDraw(schd);
        if ((baseReady))
        {
            ready = !decoder.IsBusy();
        }
        else
        {
            ready = false;
        }
        return ready;
    }
    public sealed override melvimex.AudioPacket onRenderAudio(melvimex.DrawSchedule info)
    {
        melvimex.AudioPacket packet;
        packet = null;
        // Null comes back when not loaded or when no audio up to one frame past the request is
        // queued. Example: a seek arrives while nothing is queued, audioResetPending stays true,
        // and the next packet popped gets needReset.
        if ((this.InstanceResourceState != melvimex.ResourceState.Loaded))
        {
            melvimex.Debug.Print("### ERROR ! in RenderAudio");
        }
        else
        {
            audioResetPending = audioResetPending | info.isSeeked;
            if ((decoder.HasAudioPacket()))
            {
                packet = decoder.PopAudioPacket();
                if ((packet != null))
                {
                    if ((audioResetPending))
                    {
                        packet.needReset = true;
                        audioResetPending = false;
                    }
                    melvimex.AudioPacket result;
                    result = packet;
                    return result;
                }
            }
        }
        return null;
    }
    public override bool isMovieSource
    {
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        get
        {
            bool value;
            value = true;
            return value;
        }
    }
    public override bool hasAnotherViewMode
    {
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        get
        {
            bool value;
            value = false;
            return value;
        }
    }
    public sealed override System.ValueType getMediaInfo()
    {
        System.ValueType info;
        info = mediaInfo;
        return info;
    }
    public sealed override void resetMediaInfo()
    {
        mediaInfo = null;
    }
    protected sealed override void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing)
    {
        // Disposing runs DisposeCore and then base.Dispose(true); the finalizer path runs
        // FinalizeCore and then base.Dispose(false). Each finally makes the base dispose run even
        // when clearing throws.
        if (disposing)
        {
            try
            {
                DisposeCore();
            }
            finally
            {
                base.Dispose(true);
            }
            return;
        }
        try
        {
            FinalizeCore();
        }
        finally
        {
            base.Dispose(false);
        }
    }
    private partial class PendingFrame
    {
        public melvimex.Vertex vertexBuffer;
        public melvimex.DynamicTexture texture;
        public melvimex.PlanerYUVTextureSetYV yuvTextureSet;
        public melvimex.DXVAScheduleHelper dxvaHelper;
        public System.Exception error;
        public bool isEndOfStream;
        public System.ValueType frameInfo;
        public long timestamp;
        public melvimex.TargetTexture outputTexture;
        public bool isKeyFrame;
        public bool isSeeked;
        public bool needsReset;
        public bool isDropped;
        /// <summary>
        /// Set when the instance is cleared mid-creation; CreateResourceWorkItem reads it after it
        /// has marked itself completed.
        /// </summary>
        public bool isFlushRequested;
        public PendingFrame()
        {
        }
    }
    private partial class WorkItemState
    {
        public melvimex.Vertex vertexBufferRef;
        public melvimex.DynamicTexture dynamicTextureRef;
        public melvimex.PlanerYUVTextureSetYV yuvTextureSetRef;
        public melvimex.TargetTexture targetTextureRef;
        public WorkItemState()
        {
        }
    }
}
