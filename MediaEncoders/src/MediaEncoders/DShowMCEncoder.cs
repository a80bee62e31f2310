/*
 * DirectShow encoder for the MPEG-2 and MP4 families, selected through the codec, container and
 * quality enums. writeVideo and writeAudio feed pins read at fixed offsets in the native mux
 * object and set data_written_ once anything has been sent. Static helpers round frame sizes up to
 * aligned values, and disposal ends the encode.
 */
using System;

namespace MediaEncoders
{
    public partial class DShowMCEncoder : DShowEncoder, IDisposable
    {
        public enum VideoCodecKind
        {
            MPEG2 = 0,
            H264 = 1,
            H263 = 2,
            MPEG4 = 3
        };

        public enum AudioCodecKind
        {
            AAC = 0,
            AC3 = 1,
            PCM = 2,
            MP2 = 3
        }

        /// <summary>
        /// Every member has an explicit number, so reordering the members does not change their
        /// values.
        /// </summary>
        public enum ContainerKind
        {
            MPEG_PS = 0,
            MPEG_TS = 1,
            MPEG_AVCHD = 2,
            MPEG_HDV_720p = 3,
            MPEG_HDV_1080i = 4,
            MPEG_DVB = 5,
            MPEG_ATSC = 6,
            MPEG_DVD = 7,
            MPEG_HDMV = 8,
            MP4 = 9,
            MP4_iPod = 10,
            MP4_PSP = 11,
            F4V = 12,
            ThreeGP = 13,
            MOV = 14
        }

        public enum Quality
        {
            Fastest = 0,
            Faster = 1,
            Balance = 2,
            Better = 3,
            Best = 4
        }

        private unsafe NativePlayerContext* fileSinkPtr_ = null;
        private unsafe ExportSource* avmux_ptr_ = null;
        private unsafe HandleValue* mediaControl_ = null;
        private unsafe NativeAudioRenderer* mediaEvent_ = null;
        private unsafe NativeErrorInfo* mux_mpeg2 = null;
        private unsafe NativeErrorInfo*  audio_encoder;
        private unsafe NativeErrorInfo* video_encoder;

        private bool hasVisual = false;
        private bool hasAudio = false;
        private VideoCodecKind video_codec = VideoCodecKind.MPEG2;
        private AudioCodecKind audio_codec = AudioCodecKind.AAC;
        private ContainerKind container_ = ContainerKind.MPEG_PS;
        private int AC3OptimizedMode_bitrate_index = 0;
        private int preset_ = 0;
        private int quality_ = 0;
        /// <summary>
        /// Set by writeVideo, and by writeAudio when audio is on; nothing here clears it.
        /// </summary>
        private bool data_written_ = false;

        public void setProfileMPEG2(int preset,
                                    int aspect_ratio,
                                    Quality quality,
                                    int width, int height,
                                    double frame_rate)
        {
            // Delegates to the full overload with increase_audio_fps left null.
            bool? increase_audio_fps = null;
            setProfileMPEG2(preset, aspect_ratio, quality, width, height, frame_rate, increase_audio_fps);
        }

        /// <summary>
        /// Width rounds up to a multiple of 4 and height up to an even number, so 1278 x 719
        /// becomes 1280 x 720; values that are already aligned stay the same.
        /// </summary>
        public static void validateH264ImageSize(ref int width, ref int height)
        {
            width = (width + 3) & ~3;
            height = (height + 1) & ~1;
        }

        /// <summary>
        /// size is the width and rounds up to a multiple of 8, while height rounds up to even, so
        /// 1366 x 767 becomes 1368 x 768.
        /// </summary>
        public static void validateMPEG2ImageSize(ref int size, ref int height)
        {
            size = (size + 7) & ~7;
            height = (height + 1) & ~1;
        }

        /// <summary>
        /// Stores the index as given, with no range check.
        /// </summary>
        public void setProfileAC3(int bitrate_index)
        {
            AC3OptimizedMode_bitrate_index = bitrate_index;
        }

        public override unsafe void writeVideo(SystemMemorySurface surface, long sample_time)
        {
            byte done_build = (avmux_ptr_ == null ? (byte)0 : (byte)1);

            Debug.Assert(done_build != 0);

            ExportVideoPin* video_pin = *(ExportVideoPin**)((byte*)avmux_ptr_ + 112);

            if (null != video_pin)
            {
                Module1.WriteVideoData(video_pin, surface);
            }

            // Set even when the pin was null and no frame was sent.
            data_written_ = true;
        }

        public unsafe override int writeAudio(AudioPacket packet, int write_data_count, long time_stamp)
        {
            if (hasAudio)
            {
                // Returns the smaller of the request and unsoundedDataCount, the same clamp the
                // other encoders use.
                int writed_data_count = (write_data_count > packet.unsoundedDataCount ? packet.unsoundedDataCount : write_data_count);
                rg* audio_pin = *(rg**)((byte*)avmux_ptr_ + 120);

                if (null != audio_pin)
                {
                    long REFERENCE_TIME_time_stamp = NanoClock.toREFERENCE_TIME(time_stamp);
                    Module1.WriteSoundData(audio_pin, packet, writed_data_count, REFERENCE_TIME_time_stamp);
                }

                data_written_ = true;

                return writed_data_count;
            }

            return write_data_count;
        }

        public override ColorFmt getInputVideoColorFormat()
        {
            return ColorFmt.GRAY32;
        }


        #region IDisposable Members

        /// <summary>
        /// Ends the encode, but only on explicit disposal.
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
