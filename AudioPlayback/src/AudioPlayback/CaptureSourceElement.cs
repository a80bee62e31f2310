/*
 * Defines the abstract base for capture-device elements. It turns Element's resource, readiness
 * and copy hooks into no-ops. It exposes video format properties read from a MediaInfo boxed in
 * mediaInfo. Device selection, recording, transfer, format queries and texture and audio hand-off
 * are left to subclasses. Subclasses report progress through the protected raise_ helpers, which
 * forward to the public events, and they keep State current through privateState.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace AudioPlayback
{
    public abstract class CaptureSourceElement:Element
    {
        // media info ///////////////////////////
        protected ValueType mediaInfo;

        // state /////////////////////////////////
        protected CaptureSourceStatus privateState;

        #region EVENT
        /// <summary>
        /// OnAnalyzed is raised when the file data are analyzed
        /// </summary>
        public event CaptureSourceOnAnalyzed OnAnalyzed;
        /// <summary>
        /// OnRenderedVideoData is raised when the processing of a frame is over.
        /// </summary>
        public event CaptureSourceOnRenderedVideoData OnRenderedVideoData;
        public event CaptureSourceOnRenderedAudioData OnRenderedAudioData;

        public event CaptureSourceOnResolutionChanged OnResolutionChangedEvt;
        public event CaptureSourceOnRenderingError OnRenderingErrorEvt;
        #endregion

        #region UNUSED
        /// <summary>
        /// These overrides satisfy Element with empty behaviour: no plugin resource is created,
        /// resource hooks do nothing, and saving writes nothing.
        /// </summary>
        public override PluginResource CreatePluginResource()
        {
            return null;
        }
        public override void SetPluginResource(PluginResource res)
        {
        }
        public override void ControlInstanceResource(DrawSchedule schd, AudioSetting setting)
        {
        }
        public override void ClearInstanceResource()
        {
        }

        public override void OnCreateInstanceResource(DrawSchedule schd, AudioSetting setting)
        {
        }

        public override void OnClearInstanceResource()
        {
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool isResourceReady(DrawSchedule schd)
        {
            // Both readiness checks always return false for this class unless a subclass overrides
            // them.
            return false;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool isReadyToDraw(DrawSchedule schd)
        {
            return false;
        }

        public override object deepCopy()
        {
            // Returns null rather than a copy, so element copying yields nothing for capture
            // sources that do not override it.
            return null;
        }
        public override void save(ProjectWriter writer)
        {
        }
        #endregion

        /// <summary>
        /// Subclasses must supply frame drawing and audio rendering through these two hooks.
        /// </summary>
        public abstract void OnDraw(TargetTexture output, DrawSchedule info);

        public abstract AudioPacket onRenderAudio(DrawSchedule info);

        /// <summary>
        /// The virtual Draw does nothing, and renderAudio returns null unless overridden.
        /// </summary>
        public virtual void Draw(CycleTarget output, DrawSchedule info) { }

        public virtual AudioPacket renderAudio(DrawSchedule info)
        {
            return null;
        }

        #region media info (read from the cached getMediaInfo result)
        public virtual int Width
        {
            // mediaInfo is a boxed ValueType. The type test fails for null or any other struct, so
            // the property gives 0 instead of throwing.
            get { return mediaInfo is MediaInfo ? ((MediaInfo)mediaInfo).Width : 0; }
        }

        public virtual int Height
        {
            get { return mediaInfo is MediaInfo ? ((MediaInfo)mediaInfo).Height : 0; }
        }

        public virtual double FrameRate
        {
            get { return mediaInfo is MediaInfo ? ((MediaInfo)mediaInfo).FrameRate : 0.0; }
        }

        public virtual bool HasVideo
        {
            // The same type test applies here, so each flag reads false until a MediaInfo is
            // stored.
            [return: MarshalAs(UnmanagedType.U1)]
            get { return mediaInfo is MediaInfo && ((MediaInfo)mediaInfo).HasVisual; }
        }

        public virtual bool HasAudio
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return mediaInfo is MediaInfo && ((MediaInfo)mediaInfo).HasAudio; }
        }

        public virtual bool IsInterlaced
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return mediaInfo is MediaInfo && ((MediaInfo)mediaInfo).IsInterlaced; }
        }

        public virtual int AspectRatioX
        {
            get { return mediaInfo is MediaInfo ? ((MediaInfo)mediaInfo).AspectRatioX : 0; }
        }

        public virtual int AspectRatioY
        {
            get { return mediaInfo is MediaInfo ? ((MediaInfo)mediaInfo).AspectRatioY : 0; }
        }
        #endregion

        #region event raisers
        protected void raise_OnAnalyzed([MarshalAs(UnmanagedType.U1)] bool isVideo, [MarshalAs(UnmanagedType.U1)] bool isAudio)
        {
            // The delegate is copied into a local first. A handler removed on another thread
            // between the null check and the call then cannot cause a null invocation. With no
            // subscribers nothing happens.
            CaptureSourceOnAnalyzed handler = OnAnalyzed;
            if (handler != null)
                handler(isVideo, isAudio);
        }

        protected void raise_OnRenderedVideoData()
        {
            CaptureSourceOnRenderedVideoData handler = OnRenderedVideoData;
            if (handler != null)
                handler();
        }

        protected void raise_OnRenderedAudioData()
        {
            CaptureSourceOnRenderedAudioData handler = OnRenderedAudioData;
            if (handler != null)
                handler();
        }

        protected void raise_OnResolutionChangedEvt(int width, int height)
        {
            CaptureSourceOnResolutionChanged handler = OnResolutionChangedEvt;
            if (handler != null)
                handler(width, height);
        }

        protected void raise_OnRenderingErrorEvt(Exception exception)
        {
            CaptureSourceOnRenderingError handler = OnRenderingErrorEvt;
            if (handler != null)
                handler(exception);
        }
        #endregion

        /// <summary>
        /// Derived from FrameRate, so it follows whatever MediaInfo is currently cached.
        /// </summary>
        public virtual long OneFrameTime
        {
            get {
                // One frame's duration at 1e9 units per second: 25 fps gives 40,000,000, and 29.97
                // fps gives 33,366,700 after truncation.
                return (long)((double)1000000000 / this.FrameRate);
            }
        }

        /// <summary>
        /// 指定した映像デバイスに対して、適当な音声デバイスを選んでくれる。
        /// </summary>
        /// <param name="video_device"></param>
        /// <returns></returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool ChooseDevice(string video_device)
        {
            // Passes null as the audio device, leaving the choice of audio device to the
            // two-argument overload.
            return ChooseDevice(video_device, null);
        }

        /// <summary>
        /// 連結されているビデオデバイスの名称リストを取得
        /// </summary>
        public abstract SortedList<string, string> GetConnectedVideoDevicesNameList();

        /// <summary>
        /// 連結されている音声デバイスの名称リストを取得
        /// </summary>
        public abstract SortedList<string, string> GetConnectedAudioDevicesNameList();

        /// <summary>
        /// 操作対象のデバイスを選ぶ。
        /// 指定した映像デバイスが無理なら、選択しない。
        /// 指定した音声デバイスが無理なら、適当に音声デバイスを選ぶ。
        /// ※下位クラスで実装
        /// </summary>
        /// <param name="video_device"></param>
        /// <param name="audio_device"></param>
        /// <returns></returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public abstract bool ChooseDevice(string video_device, string audio_device);

        /// <summary>
        /// プレビュー ウィンドウのために、適切なメディア情報を提供する。
        /// ※下位クラスで実装
        /// </summary>
        /// <returns></returns>
        public abstract ValueType getMediaInfo();

        /// <summary>
        /// 現在の状態
        /// </summary>
        public CaptureSourceStatus State
        {
            // Callers can only read the state; subclasses change privateState as the device
            // changes mode.
            get { return privateState; }
        }

        /// <summary>
        /// デバイスへの命令文
        /// ※下位クラスで実装
        /// </summary>
        /// <param name="cmd"></param>
        public abstract void TransferDeviceCommand(CaptureDeviceMode cmd);

        /// <summary>
        /// デバイスとの接続確認
        /// </summary>
        /// <returns></returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public abstract bool HasInterfaceToDevices();

        /// <summary>
        /// デバイスとの接続確認
        /// </summary>
        /// <returns></returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public abstract bool HasDeviceController();

        /// <summary>
        /// The two recording overloads differ in whether the audio device and a bitrate index are
        /// given explicitly.
        /// </summary>
        public abstract void WriteDeviceToFile(string file_path, string audio_device, int bitrate_index);

        public abstract void WriteDeviceToFile(string file_path);

        /// <summary>
        /// file ---> device
        /// </summary>
        /// <param name="file_path"></param>
        public abstract void WriteFileToDevice(string file_path);

        public abstract void CancelWriting();

        public abstract CaptureDeviceMode GetCaptureDeviceMode();

        /**
         *      デバイスとの接続と切断
         */
        public abstract void SetUpInterfaceToDevices();
        /// <summary>
        /// Pairs with SetUpInterfaceToDevices; HasInterfaceToDevices reports which of the two took
        /// effect last.
        /// </summary>
        public abstract void ShutDownInterfaceToDevices();

        /// <summary>
        /// noticed analyzing result
        /// </summary>
        public abstract void OnAnalyzedGrabInfo([MarshalAs(UnmanagedType.U1)] bool isVideo, [MarshalAs(UnmanagedType.U1)] bool isAudio);

        public abstract ColorFmt GetColorFmt();
        public abstract void SetOutputTexture(Texture texture);
        public abstract void OnRenderedSampleVideoData();

        /// <summary>
        /// getting the device audio setting
        /// </summary>
        /// <param name="setting"></param>
        public abstract unsafe void GetAudioSetting(AudioSetting* setting);

        /// <summary>
        /// setting the audio packet
        /// </summary>
        /// <param name="packet"></param>
        public abstract void SetOutputAudioPacket(AudioPacket packet);

        public abstract void OnRenderedSampleAudioData();

        /// <summary>
        /// getting the yuy2 to rgb pixel shader
        /// </summary>
        /// <returns></returns>
        public abstract PixelShader GetYUY2ToRGBPixelShader();

        /// <summary>
        /// getting the mask texture
        /// </summary>
        /// <returns></returns>
        public abstract StaticTexture GetMaskTexture();

        public abstract CaptureOutputFormat GetOutputFormat();

        /// <summary>
        /// These abstract handlers take the same arguments as raise_OnResolutionChangedEvt and
        /// raise_OnRenderingErrorEvt, which a subclass can call to notify subscribers.
        /// </summary>
        public abstract void OnResolutionChanged(int width, int height);

        /// <summary>
        /// getting the preview video render format
        /// </summary>
        /// <returns></returns>
        public abstract CapturePreviewVideoRenderFormat GetPreviewVideoRenderFormat();

        public abstract void OnRenderingError(Exception exception);

        /// <summary>
        /// This override only forwards to Element's disposal, so subclass overrides should also
        /// reach base.Dispose for that cleanup to run.
        /// </summary>
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            base.Dispose(disposing);
        }
    }
}
