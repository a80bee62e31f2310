/*
 * DirectShow MPEG-2 encoder with the same input path as the others: writeVideo and writeAudio read
 * the video and audio pin pointers at byte offsets 112 and 120 of the native mux object and pass
 * frames and samples to Module1. Input frames are GRAY32, and audio timestamps are converted to
 * REFERENCE_TIME before they are written.
 */
using System;

namespace MediaEncoders
{
    public partial class DShowMpeg2Encoder : DShowEncoder, IDisposable
    {
      
        private unsafe NativePlayerContext* fileSinkPtr_ = null;
        private unsafe ExportSource* avmux_ptr_ = null;
        private unsafe HandleValue* mediaControl_ = null;
        private unsafe NativeAudioRenderer* mediaEvent_ = null;
        private unsafe NativeErrorInfo* encoder_filter_ = null;
        
        private bool hasVisual = false;
        private bool hasAudio = false;

        public override unsafe void writeVideo(SystemMemorySurface surface, long sample_time)
        {
            // not_built is 1 when avmux_ptr_ is set, so the assert passes only after the mux
            // exists.
            byte not_built = (avmux_ptr_ == null ? (byte)0 : (byte)1);

            Debug.Assert(not_built != 0);

            ExportVideoPin* video_pin = *(ExportVideoPin**)((byte*)avmux_ptr_ + 112);

            if (null != video_pin)
            {
                Module1.WriteVideoData(video_pin, surface);
            }
        }

        public unsafe override int writeAudio(AudioPacket packet, int write_data_count, long time_stamp)
        {
            // Without audio nothing is written and the whole request is returned as consumed.
            if (hasAudio)
            {
                // For example, a request of 4096 with 1024 samples left in the packet returns
                // 1024.
                int writed_data_count = (write_data_count > packet.unsoundedDataCount ? packet.unsoundedDataCount : write_data_count);
                rg* audio_pin = *(rg**)((byte*)avmux_ptr_ + 120);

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
            return ColorFmt.GRAY32;
        }


        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
