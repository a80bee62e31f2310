/*
 * The MainConcept graphs. The MC encoder sends the push source's video through the chosen video
 * encoder and its audio through the chosen audio encoder into the MPEG or MP4 multiplexer of the
 * chosen container, which feeds the File Writer. The MPEG-2 encoder has one MPEG-2 encoder filter
 * that takes video and audio together and writes the program stream. Both take video when the
 * source has a frame size and audio when it has channels and a rate.
 */
using System;

namespace MediaEncoders
{
    public partial class DShowMCEncoder
    {
        static readonly string[] videoEncoderNames = { "MPEG-2 Video Encoder", "H.264 Video Encoder", "H.263 Video Encoder", "MPEG-4 Video Encoder" };
        static readonly string[] audioEncoderNames = { "AAC Encoder", "AC-3 Encoder", "PCM Encoder", "MPEG Audio Encoder" };
        private int aspect_ratio_ = 0;
        private bool? increase_audio_fps_ = null;

        /// <summary>
        /// MPEG-2 video at the preset and quality given; the frame size and rate are the source's.
        /// A null increase_audio_fps keeps the audio frame rate as it is.
        /// </summary>
        public void setProfileMPEG2(int preset,
                                    int aspect_ratio,
                                    Quality quality,
                                    int width, int height,
                                    double frame_rate,
                                    bool? increase_audio_fps)
        {
            video_codec = VideoCodecKind.MPEG2;
            preset_ = preset;
            quality_ = (int)quality;
            aspect_ratio_ = aspect_ratio;
            increase_audio_fps_ = increase_audio_fps;
        }

        /// <summary>
        /// H.264 video at the preset and quality given, in the container given (a transport
        /// stream, AVCHD, MP4 ...).
        /// </summary>
        public void setProfileH264(int preset, Quality quality, ContainerKind container)
        {
            video_codec = VideoCodecKind.H264;
            container_ = container;
            preset_ = preset;
            quality_ = (int)quality;
        }

        public override unsafe void begin(String output_path,
                                          int src_width, int src_height, double src_fps,
                                          int src_num_channel, int src_freq)
        {
            hasVisual = src_width > 0 && src_height > 0;
            hasAudio = src_num_channel > 0 && src_freq > 0;

            fileSinkPtr_ = Module1.CreateExportGraph();
            avmux_ptr_ = Module1.CreateExportSource(fileSinkPtr_, hasVisual, src_width, src_height, src_fps, getInputVideoColorFormat(), hasAudio, src_num_channel, src_freq);

            // MPEG_PS up to MPEG_HDMV are MPEG-2 program or transport streams; the rest are MP4
            // family files.
            mux_mpeg2 = Module1.AddMainConceptFilter(fileSinkPtr_, container_ < ContainerKind.MP4 ? "MPEG Multiplexer" : "MP4 Multiplexer");
            Module1.SetFilterSetting(mux_mpeg2, "container", container_);
            NativeErrorInfo* writer = Module1.AddFileWriter(fileSinkPtr_, output_path);

            if (hasVisual)
            {
                video_encoder = Module1.AddMainConceptFilter(fileSinkPtr_, videoEncoderNames[(int)video_codec]);
                Module1.SetFilterSetting(video_encoder, "preset", preset_);
                Module1.SetFilterSetting(video_encoder, "quality", (Quality)quality_);
                if (video_codec == VideoCodecKind.MPEG2)
                {
                    Module1.SetFilterSetting(video_encoder, "aspect ratio", aspect_ratio_);
                    if (increase_audio_fps_.HasValue)
                    {
                        Module1.SetFilterSetting(video_encoder, "increase audio fps", increase_audio_fps_.Value);
                    }
                }
                Module1.ConnectStream(Module1.VideoPin(avmux_ptr_), video_encoder, mux_mpeg2);
            }

            if (hasAudio)
            {
                audio_encoder = Module1.AddMainConceptFilter(fileSinkPtr_, audioEncoderNames[(int)audio_codec]);
                if (audio_codec == AudioCodecKind.AC3)
                {
                    Module1.SetFilterSetting(audio_encoder, "bitrate index", AC3OptimizedMode_bitrate_index);
                }
                Module1.ConnectStream(Module1.AudioPin(avmux_ptr_), audio_encoder, mux_mpeg2);
            }

            Module1.ConnectStream(Module1.GetOutputPin(mux_mpeg2), writer, null);
            Module1.ReleaseUnknown(writer);

            Module1.RunExportGraph(fileSinkPtr_, ref mediaControl_, ref mediaEvent_);
        }

        public override unsafe void end()
        {
            Module1.EndExportGraph(ref fileSinkPtr_, ref avmux_ptr_, ref mediaControl_, ref mediaEvent_);
            Module1.ReleaseUnknown(ref video_encoder);
            Module1.ReleaseUnknown(ref audio_encoder);
            Module1.ReleaseUnknown(ref mux_mpeg2);
        }
    }

    public partial class DShowMpeg2Encoder
    {
        public override unsafe void begin(String output_path,
                                          int src_width, int src_height, double src_fps,
                                          int src_num_channel, int src_freq)
        {
            hasVisual = src_width > 0 && src_height > 0;
            hasAudio = src_num_channel > 0 && src_freq > 0;

            fileSinkPtr_ = Module1.CreateExportGraph();
            avmux_ptr_ = Module1.CreateExportSource(fileSinkPtr_, hasVisual, src_width, src_height, src_fps, getInputVideoColorFormat(), hasAudio, src_num_channel, src_freq);

            encoder_filter_ = Module1.AddMainConceptFilter(fileSinkPtr_, "MPEG-2 Encoder");
            NativeErrorInfo* writer = Module1.AddFileWriter(fileSinkPtr_, output_path);

            if (hasVisual)
            {
                Module1.ConnectStream(Module1.VideoPin(avmux_ptr_), encoder_filter_, null);
            }
            if (hasAudio)
            {
                Module1.ConnectStream(Module1.AudioPin(avmux_ptr_), encoder_filter_, null);
            }
            Module1.ConnectStream(Module1.GetOutputPin(encoder_filter_), writer, null);
            Module1.ReleaseUnknown(writer);

            Module1.RunExportGraph(fileSinkPtr_, ref mediaControl_, ref mediaEvent_);
        }

        public override unsafe void end()
        {
            Module1.EndExportGraph(ref fileSinkPtr_, ref avmux_ptr_, ref mediaControl_, ref mediaEvent_);
            Module1.ReleaseUnknown(ref encoder_filter_);
        }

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
    }
}
