/*
 * Holds the DirectShow encoders that share one pattern: a native mux object whose video and audio
 * input pins are read at fixed byte offsets, fed by writeVideo and writeAudio, and released
 * through Dispose. DShowAVIEncoder keeps lists of named DShowAVICodec entries and takes its chosen
 * codecs through setProfile. The Intel Media SDK encoders derive from a base that owns one native
 * sink and frees it once, and each subclass adds its format settings and its own cleanup. After
 * the base end succeeds, the device MP4 encoder runs MP4Box to combine the file at
 * audio_temp_path_ into OutputPath at the source frame rate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace MediaEncoders
{
    public partial class DShowAVICodec : IDisposable
    {
        /// <summary>
        /// Lookup key: ToString returns it, and getDVCodec and isDVCodec compare it by exact,
        /// case-sensitive match.
        /// </summary>
        public String name;
        public DShowAVICodecConfigType configType;
        public ValueType filterPtr;

        #region IDisposable Members
        /// <summary>
        /// Finalizer-path helper: it reruns Dispose(true), so the release work is the same as for
        /// explicit disposal, and then suppresses finalization.
        /// </summary>
        void DisposeFromFinalizer()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Both branches end in FinalRelease: true calls it directly, while false goes through
        /// DisposeFromFinalizer, which calls back here with true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                FinalRelease();
            }
            else
            {
                DisposeFromFinalizer();
            }
        }

        /// <summary>
        /// Returns name as it is, which is null if it was never assigned.
        /// </summary>
        public override string ToString()
        {
            return name;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }


    public partial class DShowAVIEncoder : DShowEncoder, IDisposable
    {
        private unsafe NativePlayerContext* fileSinkPtr = null;
        private unsafe ExportSource* avmux_ptr_ = null;
        private unsafe HandleValue* mediaControl = null;
        private unsafe NativeAudioRenderer* mediaEvent = null;

        /// <summary>
        /// Set by setProfile; hasAudio decides whether writeAudio forwards samples at all.
        /// </summary>
        bool hasVisual = false;
        bool hasAudio = false;

        DShowAVICodec dvEncoder = null;
        DShowAVICodec dvAudioCodec = null;

        int broadcastType = 0;

        /// <summary>
        /// These lists are owned by the encoder: ReleaseAll disposes every non-null entry, so a
        /// codec taken from them must not be used once this encoder is disposed.
        /// </summary>
        List<DShowAVICodec> mVCMCodecList = new List<DShowAVICodec>();
        List<DShowAVICodec> mACMCodecList = new List<DShowAVICodec>();
                        
        /// <summary>
        /// Ends encoding first, then disposes every non-null codec in the video list and then in
        /// the audio list; the lists keep their entries afterwards.
        /// </summary>
        void ReleaseAll()
        {
            end();

            {
                foreach (DShowAVICodec codec in mVCMCodecList)
                {
                    if (null != codec)
                    {
                        codec.Dispose();
                    }
                }
            }

            {
                foreach (DShowAVICodec codec in mACMCodecList)
                {
                    if (null != codec)
                    {
                        codec.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Replacing a list through the setter does not dispose the codecs of the old list; only
        /// the list held at disposal time is released.
        /// </summary>
        public List<DShowAVICodec> vcmCodecList
        {
            get
            {
                return mVCMCodecList;
            }
            set
            {
                mVCMCodecList = value;
            }
        }

        public List<DShowAVICodec> acmCodecList
        {
            get
            {
                return mACMCodecList;
            }
            set
            {
                mACMCodecList = value;
            }
        }


        /// <summary>
        /// Only stores the profile; no argument is checked, so null codecs and any broadcast_type
        /// value are accepted here.
        /// </summary>
        public void setProfile(bool has_visual, bool has_audio,
                               DShowAVICodec video_codec,
                               DShowAVICodec audio_codec,
                               int broadcast_type)
        {
            hasVisual = has_visual;
            hasAudio = has_audio;
            dvEncoder = video_codec;
            dvAudioCodec = audio_codec;
            broadcastType = broadcast_type;
        }

        public override unsafe void writeVideo(SystemMemorySurface surface, long sample_time)
        {
            // built is 1 only once avmux_ptr_ has been set, so calling writeVideo before that
            // fails the assert.
            byte built = (avmux_ptr_ == null ? (byte)0 : (byte)1);

            Debug.Assert(built != 0);

            // The native mux object keeps its video pin pointer 112 bytes in; when that pointer is
            // null the frame is skipped without error.
            ExportVideoPin* pin = *(ExportVideoPin**)((byte*)avmux_ptr_ + 112);

            if (null != pin)
            {
                Module1.WriteVideoData(pin, surface);
            }
        }

        public unsafe override int writeAudio(AudioPacket packet, int write_data_count, long time_stamp)
        {
            if (hasAudio)
            {
                // The return value is the smaller of the request and what the packet still holds:
                // asking for 4096 when unsoundedDataCount is 1024 reports 1024.
                int writed_data_count = (write_data_count > packet.unsoundedDataCount ? packet.unsoundedDataCount : write_data_count);
                // The audio pin pointer sits 120 bytes into the same native object.
                rg* pin = *(rg**)((byte*)avmux_ptr_ + 120);

                if (null != pin)
                {
                    // The pin takes REFERENCE_TIME, so the caller's timestamp is converted first.
                    long REFERENCE_TIME_time_stamp = NanoClock.toREFERENCE_TIME(time_stamp);
                    Module1.WriteSoundData(pin, packet, writed_data_count, REFERENCE_TIME_time_stamp);
                }

                // The count is reported even when the pin was null and nothing was written.
                return writed_data_count;
            }

            // Without audio the whole request is reported as consumed and the packet is never
            // read.
            return write_data_count;
        }

        /// <summary>
        /// Frames passed to writeVideo must be BGR32.
        /// </summary>
        public override ColorFmt getInputVideoColorFormat()
        {
            return ColorFmt.BGR32;
        }


        /// <summary>
        /// Linear search for the first video-list entry whose name matches exactly; returns null
        /// when none does.
        /// </summary>
        public DShowAVICodec getDVCodec()
        {
            DShowAVICodec rv = null;

            foreach (DShowAVICodec codec in mVCMCodecList)
            {
                if (codec.name == "DV Video Encoder")
                {
                    rv = codec;
                    break;
                }
            }

            return rv;
        }

        /// <summary>
        /// Uses the same name test as getDVCodec, so both agree on which codec is the DV one; codec
        /// must not be null.
        /// </summary>
        public static bool isDVCodec(DShowAVICodec codec)
        {
            return codec.name == "DV Video Encoder";
        }

        #region IDisposable Members

        /// <summary>
        /// Only explicit disposal does any work; the finalizer path releases nothing here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                ReleaseAll();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

    }




    public abstract partial class DShowIntelMSDKEncoderBase : DShowEncoder, IDisposable
    {
        private bool has_audio = false;
        /// <summary>
        /// Succeeded reports this flag; the device MP4 encoder runs MP4Box in end only while it is
        /// true.
        /// </summary>
        private bool succeed = false;
        private string outputPath = "";
        /// <summary>
        /// The native sink is owned by this object; it is released through DestroySink and then
        /// FreeObject, then set to null so that later release calls skip it.
        /// </summary>
        private unsafe IntelExportSink* nativeSink_ = null;

        /// <summary>
        /// Each subclass builds its graph from the given graph context and source object.
        /// </summary>
        protected abstract unsafe void buildGraph(NativePlayerContext* graph, ExportSource* source);

        /// <summary>
        /// DestroySink runs before FreeObject, while the sink's memory is still allocated; the null
        /// check makes a second call do nothing.
        /// </summary>
        unsafe void FinalRelease()
        {
            IntelExportSink* sink = nativeSink_;

            if (null != sink)
            {
                IntelExportSink* ptr = sink;

                Module1.DestroySink(ptr);
                Module1.FreeObject((void*)ptr);
                
                nativeSink_ = null;
            }
        }

        /// <summary>
        /// Sealed, so every Intel Media SDK encoder takes UYVY frames and no subclass can change
        /// that.
        /// </summary>
        public sealed override ColorFmt getInputVideoColorFormat()
        {
            return ColorFmt.UYVY;
        }

        public bool HasAudio
        {
            get
            {
                return has_audio;
            }
            set
            {
                has_audio = value;
            }
        }

        public bool Succeeded
        {
            get
            {
                return succeed;
            }
            set
            {
                succeed = value;
            }
        }

        protected string OutputPath
        {
            get
            {
                return outputPath;
            }
            set
            {
                outputPath = value;
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Both branches release the sink in the same order; the disposing branch repeats the
        /// FinalRelease steps inline.
        /// </summary>
        protected virtual unsafe void Dispose(bool disposing)
        {
            if (disposing)
            {
                IntelExportSink* sink = nativeSink_;

                if (null != sink)
                {
                    IntelExportSink* ptr = sink;

                    Module1.DestroySink(ptr);
                    Module1.FreeObject((void*)ptr);

                    nativeSink_ = null;
                }
            }
            else
            {
                FinalRelease();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

    }


    public sealed partial class DShowIntelMSDKMP4Encoder : DShowIntelMSDKEncoder
    {
        /// <summary>
        /// Stored by configure; the bitrates are in kbps, and the profile and AAC values are
        /// indices rather than raw rates.
        /// </summary>
        private int IntelMode_AverageKbps_ = 0;
        private int IntelMode_MaxKbps_ = 0;
        private int IntelMode_AACBRIndex_ = 0;
        private int IntelMode_H264ProfileIndex_ = 0;
        private bool IntelMode_HighSpeed_ = false;

        /// <summary>
        /// Only stores the settings; there are no range checks, so out-of-range indices are
        /// accepted here.
        /// </summary>
        public void configure(int h264_profile,
                              int average_video_bitrate, // kbps
                              int max_video_bitrate, // kbps
                              int audio_bitrate_id,
                              bool high_speed_mode)
        {
            IntelMode_H264ProfileIndex_ = h264_profile;
            IntelMode_AverageKbps_ = average_video_bitrate;
            IntelMode_MaxKbps_ = max_video_bitrate;
            IntelMode_AACBRIndex_ = audio_bitrate_id;
            IntelMode_HighSpeed_ = high_speed_mode;
        }
    }


    public sealed partial class DShowIntelMSDKDVDEncoder : DShowIntelMSDKEncoder
    {
        private bool IntelMode_IsNTSC_ = false;
        private bool IntelMode_Is4x3_ = false;
        private int IntelMode_VideoBitrate_ = 0;

        /// <summary>
        /// The bitrate is kept in bits per second, unlike the kbps values of the MP4 encoder.
        /// </summary>
        public void configure(bool is_ntsc, bool is_4x3, int video_bitrate_bps)
        {
            IntelMode_IsNTSC_ = is_ntsc;
            IntelMode_Is4x3_ = is_4x3;
            IntelMode_VideoBitrate_ = video_bitrate_bps;
        }

        /// <summary>
        /// Passes the caller's output slot straight to Module1.CreateAudioEncoderFilter.
        /// </summary>
        protected override unsafe void createAudioEncoder(NativeErrorInfo** @out)
        {
            Module1.CreateAudioEncoderFilter(@out);
        }
    }

    public sealed partial class DShowIntelMSDKBDMpeg2Encoder : DShowIntelMSDKEncoderBase
    {
        public enum Preset
        {
            FullHD_NTSC,
            HD_NTSC,
            FULLHD_PAL,
            HD_PAL
        }

        private String audio_temp_path_ = "";
        /// <summary>
        /// Native buffer released with Module1.FreeArray; null means there is nothing to free.
        /// </summary>
        private unsafe byte* aac_encoder_profile_path = null;
        private int aac_bitrate;
        private bool increase_audio_framerate;

        /// <summary>
        /// Frees the buffer at most once, because the pointer is set to null right after the free.
        /// </summary>
        private void cleanupAACEncoderProfilePath()
        {
            unsafe
            {
                if (null != aac_encoder_profile_path)
                {
                    Module1.FreeArray((void*)aac_encoder_profile_path);
                    aac_encoder_profile_path = null;
                }
            }
        }

        /// <summary>
        /// Does the same release as cleanupAACEncoderProfilePath and is used on the non-disposing
        /// path.
        /// </summary>
        private void cleanupAACEncoderProfilePath_()
        {
            unsafe
            {
                if (null != aac_encoder_profile_path)
                {
                    Module1.FreeArray((void*)aac_encoder_profile_path);
                    aac_encoder_profile_path = null;
                }
            }
        }

        public string AudioOutputPath
        {
            get { return audio_temp_path_; }
            set { audio_temp_path_ = value; }
        }

        /// <summary>
        /// The buffer is freed inside try and the base release runs in finally, so the native sink
        /// is still destroyed if freeing throws; each branch passes its own disposing value on.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    cleanupAACEncoderProfilePath();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                    cleanupAACEncoderProfilePath_();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }
    }

    public sealed partial class DShowIntelMSDKBDH264Encoder : DShowIntelMSDKEncoderBase
    {
        private String audio_temp_path_ = "";
        private bool increase_audio_framerate;
        private int zero = 0;

        public string AudioOutputPath
        {
            get { return audio_temp_path_; }
            set { audio_temp_path_ = value; }
        }
    };




    public sealed partial class DShowIntelMSDKMP4DeviceEncoder : DShowIntelMSDKEncoderBase
    {
        enum DeviceKind
        {
            None,
            IPod,
            IPhone3G,
            IPhone4,
            IPad,
            IPad3,
            PS3,
            PSP,
            PSVita,
            Mobile3G,
            AppleTV,
            OldAppleTV
        }

        /// <summary>
        /// Defaults to 30 and is replaced by begin; end passes it to MP4Box as -fps.
        /// </summary>
        private double frame_rate_ = 30;
        private String audio_temp_path_ = "";
        /// <summary>
        /// Extra MP4Box input: when it is set, end adds it as the first -add argument.
        /// </summary>
        private String mp4Box_option = null;

        /// <summary>
        /// Passes both strings to Module1.CleanupString; end and Dispose both call this.
        /// </summary>
        void cleanup()
        {
            Module1.CleanupString(ref audio_temp_path_);
            Module1.CleanupString(ref mp4Box_option);
        }

        /// <summary>
        /// The last configure call wins; device_ and the two bitrates make up the whole device
        /// setting.
        /// </summary>
        DeviceKind device_ = DeviceKind.None;
        /// <summary>
        /// configureIPod and configureMobile3G leave both values unchanged, and the single-bitrate
        /// console methods set only the average, so the max keeps any earlier value.
        /// </summary>
        int q_avg_video_bitrate_;
        int q_max_video_bitrate_;

        public void configureIPod()
        {
            device_ = DeviceKind.IPod;
        }

        /// <summary>
        /// No unit conversion happens here; only the iPad variants name their values as kbps.
        /// </summary>
        public void configureIPhone3G(int average_video_bitrate, int max_video_bitrate)
        {
            device_ = DeviceKind.IPhone3G;
            q_avg_video_bitrate_ = average_video_bitrate;
            q_max_video_bitrate_ = max_video_bitrate;
        }

        public void configureIPhone4(int video_average_bitrate, int video_max_bitrate)
        {
            device_ = DeviceKind.IPhone4;
            q_avg_video_bitrate_ = video_average_bitrate;
            q_max_video_bitrate_ = video_max_bitrate;
        }

        public void configureIPad(int video_average_bitrate_kbps, int video_max_bitrate_kbps)
        {
            device_ = DeviceKind.IPad;
            q_avg_video_bitrate_ = video_average_bitrate_kbps;
            q_max_video_bitrate_ = video_max_bitrate_kbps;
        }

        public void configureIPad3(int video_average_bitrate_kbps, int video_max_bitrate_kbps)
        {
            device_ = DeviceKind.IPad3;
            q_avg_video_bitrate_ = video_average_bitrate_kbps;
            q_max_video_bitrate_ = video_max_bitrate_kbps;
        }

        public void configurePS3(int video_bitrate)
        {
            device_ = DeviceKind.PS3;
            q_avg_video_bitrate_ = video_bitrate;
        }

        public void configurePSP(int video_bitrate)
        {
            device_ = DeviceKind.PSP;
            q_avg_video_bitrate_ = video_bitrate;
        }

        public void configurePSVita(int video_bitrate)
        {
            device_ = DeviceKind.PSVita;
            q_avg_video_bitrate_ = video_bitrate;
        }

        public void configureMobile3G()
        {
            device_ = DeviceKind.Mobile3G;
        }

        public void configureAppleTV(int average_video_bitrate, int max_video_bitrate)
        {
            device_ = DeviceKind.AppleTV;
            q_avg_video_bitrate_ = average_video_bitrate;
            q_max_video_bitrate_ = max_video_bitrate;            
        }

        public void configureOldAppleTV(int average_video_bitrate, int max_video_bitrate)
        {
            device_ = DeviceKind.OldAppleTV;
            q_avg_video_bitrate_ = average_video_bitrate;
            q_max_video_bitrate_ = max_video_bitrate;
        }

        /// <summary>
        /// The base begin runs first, and the source fps is then kept for the MP4Box step.
        /// </summary>
        public override void begin(String output_path,
                                   int src_width, int src_height, double src_fps,
                                   int src_num_channel, int src_freq)
        {
            base.begin(output_path, src_width, src_height, src_fps,
                       src_num_channel, src_freq);

            frame_rate_ = src_fps;
        }

        /// <summary>
        /// The base end must run first so that Succeeded reflects the finished encode; MP4Box's
        /// -new then writes a fresh file at OutputPath from the -add inputs.
        /// </summary>
        public sealed override void end()
        {
            base.end();

            if (Succeeded)
            {
                // MP4Box.exe is taken from the plugins folder under the application base
                // directory, not from PATH.
                System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo(
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plugins\\MP4Box.exe"));

               Debug.Assert(null != audio_temp_path_);

                // MP4Box's temporary files go into the folder that holds the audio file.
                string temp_dir = Path.GetDirectoryName(audio_temp_path_);
                // InvariantCulture keeps a decimal point in -fps, so 29.97 is written as 29.97
                // even where the current culture would write 29,97.
                string arguments = String.Format(CultureInfo.InvariantCulture,
                    "-add \"{0}\" -fps {1} -tmp \"{2}\" -new \"{3}\"",
                    audio_temp_path_, frame_rate_, temp_dir, OutputPath);

                if (null != mp4Box_option)
                {
                    // Puts the extra input in front, giving -add "option" -add "audio" -fps 29.97
                    // -tmp "dir" -new "output".
                    arguments = String.Format("-add \"{0}\" {1}", mp4Box_option, arguments);
                }

                startInfo.Arguments = arguments;
                // With no window and no shell, the tool runs hidden and Process.Start launches the
                // executable directly.
                startInfo.CreateNoWindow = true;
                startInfo.UseShellExecute = false;

                // ProcessHandle disposes the Process when the block exits, including when the
                // exit-code check throws.
                using (ProcessHandle mp4box = new ProcessHandle(System.Diagnostics.Process.Start(startInfo)))
                {
                    // Blocks until MP4Box exits; there is no timeout.
                    mp4box.GetProcess().WaitForExit();

                    if (0 != mp4box.GetProcess().ExitCode)
                    {
                        // The message carries the full argument string; cleanup below is skipped
                        // on this path and runs only if Dispose is called later.
                        throw new NormalError(String.Format("MP4Box Error: {0}", arguments));
                    }
                }
            }
    
            // Reached after a successful MP4Box run, or straight away when Succeeded was false and
            // MP4Box was skipped.
            cleanup();
        }

        /// <summary>
        /// Cleanup runs inside try with the base release in finally, so the sink is destroyed even
        /// if cleanup throws; the finalizer path skips cleanup.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    cleanup();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                base.Dispose(false);
            }
        }
    }
}

/// <summary>
/// Wraps a Process in a disposable owner, so a using block releases the process object on every
/// exit path.
/// </summary>
internal class ProcessHandle : IDisposable
{
    private System.Diagnostics.Process process_;

    public ProcessHandle(System.Diagnostics.Process process)
    {
        process_ = process;
    }

    public System.Diagnostics.Process GetProcess()
    {
        return process_;
    }

    /// <summary>
    /// Only explicit disposal releases the process, and a null process is ignored.
    /// </summary>
    protected virtual void Dispose2(bool disposing)
    {
        if (disposing)
        {
            IDisposable disposable = process_;

            if (null != disposable)
            {
                disposable.Dispose();
            }
        }
    }

    public void Dispose()
    {
        Dispose2(true);
        GC.SuppressFinalize(this);
    }
}
