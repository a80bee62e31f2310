/*
 * Two DirectShow encoders share the pin-feeding pattern. DShowNvEncoder holds graph pointers,
 * output and temporary paths and NVENC H.264 settings, sends YUY2 frames and audio to pins read at
 * fixed offsets in the source filter, and caches whether an NVENC WMV encoder is available.
 * getValidFps snaps a source rate to one of a list of standard rates. DShowWavEncoder takes audio
 * only: setProfile rejects a profile without audio and writeVideo sends nothing.
 */
using System;


namespace MediaEncoders
{
    public partial class DShowNvEncoder : DShowEncoder, IDisposable
    {
        protected unsafe NativePlayerContext* graphBuilder = null;
        protected unsafe ExportSource* srcFilter = null;
        protected unsafe HandleValue* mediaControl = null;
        protected unsafe NativeAudioRenderer* mediaEvent = null;

        /// <summary>
        /// Probed once when the type initializes; checkCanUseNvEncoder repeats the probe only while
        /// the value is false, so a true result is kept from then on.
        /// </summary>
        static bool CanUseNvEncoder_WMV = probeNvEncoder(NvCodecType.WMV);
        static bool workaround = false;

        /// <summary>
        /// Set by setProfile; writeAudio forwards samples only when hasAudio is true.
        /// </summary>
        protected bool hasVideo = false;
        protected bool hasAudio = false;

        protected string outputPath;
        protected string videoTempPath;
        protected string audioTempPath;
        protected double frameRate;
        protected bool isWorking = false;

        bool succeed_ = false;

        private NvEncoderH264Settings H264Settings = null;

        /// <summary>
        /// Records the video and audio flags.
        /// </summary>
        public void setProfile(bool has_video, bool has_audio, NvCodecType codec)
        {
            hasVideo = has_video;
            hasAudio = has_audio;
        }

        /// <summary>
        /// Keeps a deep copy, so later changes to the caller's object do not reach this encoder;
        /// settings must not be null, and the copy's text dump goes to Debug.Print.
        /// </summary>
        public void setH264Profile(NvEncoderH264Settings settings)
        {
            NvEncoderH264Settings arg = (NvEncoderH264Settings)settings.deepCopy();

            H264Settings = arg;

            Debug.Print(arg.ToString());
        }

        public override unsafe void writeVideo(SystemMemorySurface surface, long sample_time)
        {
            // not_building is 1 once srcFilter has been set, and the assert requires that before
            // any write.
            byte not_building = (srcFilter == null ? (byte)0 : (byte)1);

            Debug.Assert(not_building != 0);

            // The source filter holds its video pin pointer 112 bytes in; when that pointer is
            // null the frame is skipped.
            ExportVideoPin* video_pin = *(ExportVideoPin**)((byte*)srcFilter + 112);

            if (null != video_pin)
            {
                Module1.WriteVideoData(video_pin, surface);
            }
        }

        public unsafe override int writeAudio(AudioPacket packet, int write_data_count, long time_stamp)
        {
            if (hasAudio)
            {
                // For example, a request of 2048 with 3000 samples left in the packet returns
                // 2048.
                int writed_data_count = (write_data_count > packet.unsoundedDataCount ? packet.unsoundedDataCount : write_data_count);
                rg* audio_pin = *(rg**)((byte*)srcFilter + 120);

                if (null != audio_pin)
                {
                    long REFERENCE_TIME_time_stamp = NanoClock.toREFERENCE_TIME(time_stamp);
                    Module1.WriteSoundData(audio_pin, packet, writed_data_count, REFERENCE_TIME_time_stamp);
                }

                return writed_data_count;
            }

            return write_data_count;
        }

        public override ColorFmt getInputVideoColorFormat()
        {
            return ColorFmt.YUY2;
        }

        /// <summary>
        /// Only WMV is handled; any other codec type returns false without a probe.
        /// </summary>
        public static bool checkCanUseNvEncoder(NvCodecType codec_type)
        {
            switch (codec_type)
            {
                case NvCodecType.WMV:
                    {
                        if (!CanUseNvEncoder_WMV)
                        {
                            // Probes again, so an encoder that was unavailable at type
                            // initialization can still be found later.
                            CanUseNvEncoder_WMV = probeNvEncoder(NvCodecType.WMV);
                        }

                        return CanUseNvEncoder_WMV;
                    }
            }

            return false;
        }

        public virtual string getOutputPath()
        {
            return outputPath;
        }

        /// <summary>
        /// Snaps down to the first listed rate whose threshold the input reaches, checking from the
        /// highest: 29.95 gives 29.97, 29.5 gives 25 and 23.976 gives 23.97. Inputs below 12, and
        /// NaN because every comparison fails, fall back to 30.
        /// </summary>
        public static double getValidFps(double src_fps)
        {
            if (src_fps >= 60)
            {
                return 60;
            }
            else if (src_fps >= 59.9)
            {
                // Inputs from 59.9 up to just under 60 map to 59.94; the 29.9, 23.9 and 14.9
                // thresholds work the same way for the other fractional rates.
                return 59.94;
            }

            else if (src_fps >= 50)
            {
                return 50;
            }

            else if (src_fps >= 30)
            {
                return 30;
            }
            else if (src_fps >= 29.9)
            {
                return 29.97;
            }
            else if (src_fps >= 25)
            {
                return 25;
            }

            else if (src_fps >= 24)
            {
                return 24;
            }
            else if (src_fps >= 23.9)
            {
                return 23.97;
            }
            else if (src_fps >= 15)
            {
                return 15;
            }
            else if (src_fps >= 14.9)
            {
                return 14.98;
            }
            else if (src_fps >= 12.5)
            {
                return 12.5;
            }
            else if (src_fps >= 12)
            {
                return 12;
            }
            else
            {
                return 30;
            }
        }

        public bool Succeeded
        {
            get
            {
                return succeed_;
            }
            set
            {
                succeed_ = value;
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Explicit disposal ends encoding; the finalizer path does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                end();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }

    public partial class DShowWavEncoder : DShowEncoder, IDisposable
    {

        /// <summary>
        /// These fields default to null; writeVideo asserts that avmux_ptr_ has been set.
        /// </summary>
        private unsafe NativePlayerContext* fileSinkPtr;
        private unsafe ExportSource* avmux_ptr_;
        private unsafe HandleValue* mediaControl;
        private unsafe NativeAudioRenderer* mediaEvent;

        /// <summary>
        /// Only validates: a profile without audio fails the assert and throws NormalError, and
        /// with audio nothing is stored.
        /// </summary>
        public void setProfile(bool has_audio)
        {
            if (!(has_audio))
            {
                Debug.DebugAssert(false);
                throw new NormalError("invalid media (need audio)");
            }
        }

        /// <summary>
        /// No frame is written; the call only asserts that the mux exists.
        /// </summary>
        public override unsafe void writeVideo(SystemMemorySurface surface, long sample_time)
        {
            byte built = (avmux_ptr_ == null ? (byte)0 : (byte)1);

            Debug.Assert(built != 0);
        }

        /// <summary>
        /// Unlike the other encoders there is no hasAudio test, so every call goes to the audio pin
        /// at offset 120, and the return value is the smaller of the request and
        /// unsoundedDataCount.
        /// </summary>
        public unsafe override int writeAudio(AudioPacket packet, int write_data_count, long time_stamp)
        {
            {
                int writed_data_count = (write_data_count > packet.unsoundedDataCount ? packet.unsoundedDataCount : write_data_count);
                rg* audio_pin = *(rg**)((byte*)avmux_ptr_ + 120);

                if (null != audio_pin)
                {
                    long REFERENCE_TIME_time_stamp = NanoClock.toREFERENCE_TIME(time_stamp);
                    Module1.WriteSoundData(audio_pin, packet, writed_data_count, REFERENCE_TIME_time_stamp);
                }

                return writed_data_count;
            }
        }

        public override ColorFmt getInputVideoColorFormat()
        {
            return ColorFmt.GRAY32;
        }

        #region IDisposable Members

        /// <summary>
        /// Explicit disposal ends encoding.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                end();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

    }


}
