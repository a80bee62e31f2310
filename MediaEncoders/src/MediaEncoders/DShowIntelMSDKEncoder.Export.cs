/*
 * The Intel Media SDK encoders. The base keeps its graph in the native sink (graph, push source,
 * control and event): begin builds the source for the UYVY frames and the audio, lets the
 * subclass build the rest with buildGraph and runs it; end finishes the graph and marks the
 * encode Succeeded. The MP4 and DVD encoders build video encoder, audio encoder and muxer through
 * their create hooks, set them up in configure and write one file. The BD encoders write the
 * video and the audio to separate files, and the device MP4 encoder writes both to temporary
 * files that end joins with MP4Box.
 */
using System;

namespace MediaEncoders
{
    public abstract partial class DShowIntelMSDKEncoderBase
    {
        /// <summary>
        /// Reads the push source pointer that begin stores at offset 8 of the native sink, after
        /// the graph pointer at offset 0; before begin there is no sink and this yields null.
        /// </summary>
        protected unsafe ExportSource* Source
        {
            get { return null == nativeSink_ ? null : *(ExportSource**)((byte*)nativeSink_ + 8); }
        }

        public override unsafe void begin(String output_path,
                                          int src_width, int src_height, double src_fps,
                                          int src_num_channel, int src_freq)
        {
            // OutputPath is set before buildGraph runs because the subclasses' graphs write to it,
            // and Succeeded is reset so only a later end can mark this encode as done.
            OutputPath = output_path;
            Succeeded = false;

            nativeSink_ = Module1.CreateSink();
            NativePlayerContext* graph = Module1.CreateExportGraph();
            *(NativePlayerContext**)nativeSink_ = graph;
            // The video stream is always enabled here; audio depends on HasAudio, which also
            // decides whether buildGraph adds an audio encoder.
            ExportSource* source = Module1.CreateExportSource(graph, true, src_width, src_height, src_fps, getInputVideoColorFormat(), HasAudio, src_num_channel, src_freq);
            *(ExportSource**)((byte*)nativeSink_ + 8) = source;

            // The subclass adds its encoders, muxer and writers and connects them to the source's
            // pins; the graph must be complete before RunSink starts it.
            buildGraph(graph, source);

            Module1.RunSink(nativeSink_);
        }

        public override unsafe void writeVideo(SystemMemorySurface surface, long sample_time)
        {
            Debug.Assert(null != Source);

            // The video pin sits at offset 112 of the source; when it is null the frame is dropped
            // without error.
            ExportVideoPin* video_pin = *(ExportVideoPin**)((byte*)Source + 112);

            if (null != video_pin)
            {
                Module1.WriteVideoData(video_pin, surface);
            }
        }

        public override unsafe int writeAudio(AudioPacket packet, int write_data_count, long time_stamp)
        {
            if (HasAudio)
            {
                // The write is capped at what the packet still holds: asking for 2000 values with
                // 1500 unsounded writes 1500. The return value tells the caller how much was
                // consumed.
                int writed_data_count = (write_data_count > packet.unsoundedDataCount ? packet.unsoundedDataCount : write_data_count);
                rg* audio_pin = *(rg**)((byte*)Source + 120);

                if (null != audio_pin)
                {
                    // The engine's timestamp is converted to REFERENCE_TIME units for the pin.
                    Module1.WriteSoundData(audio_pin, packet, writed_data_count, NanoClock.toREFERENCE_TIME(time_stamp));
                }

                return writed_data_count;
            }

            // Without audio the whole request is reported as written, so the caller moves on as if
            // it had been consumed.
            return write_data_count;
        }

        /// <summary>
        /// Finishes the graph kept in the sink; the sink itself goes with Dispose.
        /// </summary>
        public override unsafe void end()
        {
            // Runs only after begin built both the sink and the source. Succeeded is set only once
            // EndSink returns, so an exception from it leaves the encode marked as failed.
            if (null != nativeSink_ && null != Source)
            {
                Module1.EndSink(nativeSink_);
                Succeeded = true;
            }
        }
    }

    public abstract partial class DShowIntelMSDKEncoder
    {
        /// <summary>
        /// Sealed so that the MP4 and DVD encoders supply only the create hooks and configure. The
        /// three filters are created, configured while still outside the graph, and then added and
        /// connected.
        /// </summary>
        protected sealed override unsafe void buildGraph(NativePlayerContext* graph, ExportSource* source)
        {
            // Starting at null lets the finally pass the same three locals to ReleaseUnknown
            // whether or not each hook ran.
            NativeErrorInfo* video_encoder = null;
            NativeErrorInfo* audio_encoder = null;
            NativeErrorInfo* muxer = null;

            try
            {
                createVideoEncoder(&video_encoder);
                if (HasAudio)
                {
                    createAudioEncoder(&audio_encoder);
                }
                createMuxer(&muxer);

                // Settings are applied before any filter joins the graph or is connected.
                configure(video_encoder, audio_encoder, muxer);

                NativeErrorInfo* writer = Module1.AddFileWriter(graph, OutputPath);

                // The muxer is wired to the file writer first, then each encoder between a source
                // pin and the muxer.
                Module1.AddGraphFilter(graph, muxer);
                Module1.ConnectStream(Module1.GetOutputPin(muxer), writer, null);
                // The local writer reference is dropped once it has been connected.
                Module1.ReleaseUnknown(writer);

                Module1.AddGraphFilter(graph, video_encoder);
                Module1.ConnectStream(Module1.VideoPin(source), video_encoder, muxer);
                if (null != audio_encoder)
                {
                    Module1.AddGraphFilter(graph, audio_encoder);
                    Module1.ConnectStream(Module1.AudioPin(source), audio_encoder, muxer);
                }
            }
            finally
            {
                // The local references are released on success and on failure alike; after a
                // successful build the filters stay in the graph.
                Module1.ReleaseUnknown(video_encoder);
                Module1.ReleaseUnknown(audio_encoder);
                Module1.ReleaseUnknown(muxer);
            }
        }
    }

    public sealed partial class DShowIntelMSDKMP4Encoder
    {
        /// <summary>
        /// The MP4 encoder uses H.264 video, AAC audio and an MP4 muxer.
        /// </summary>
        protected override unsafe void createVideoEncoder(NativeErrorInfo** @out)
        {
            Module1.CreateIntelFilter("H.264 Encoder", @out);
        }

        protected override unsafe void createAudioEncoder(NativeErrorInfo** @out)
        {
            Module1.CreateIntelFilter("AAC Encoder", @out);
        }

        protected override unsafe void createMuxer(NativeErrorInfo** @out)
        {
            Module1.CreateIntelFilter("MP4 Muxer", @out);
        }

        protected override unsafe void configure(NativeErrorInfo* video_encoder, NativeErrorInfo* audio_encoder, NativeErrorInfo* muxer)
        {
            ConfigBlock* config = Module1.CreateConfigBlock();

            try
            {
                // The profile index, average and maximum kbps go into the block, which is then
                // handed to the video encoder.
                Module1.ConfigureH264Profile(config, IntelMode_H264ProfileIndex_, IntelMode_AverageKbps_, IntelMode_MaxKbps_);
                Module1.SetConfigBlock(video_encoder, config);
                Module1.SetFilterSetting(video_encoder, "high speed", IntelMode_HighSpeed_);
            }
            finally
            {
                // The block is freed after SetConfigBlock, whether or not the calls in the try
                // succeed.
                Module1.FreeArray(config);
            }

            // audio_encoder is null when HasAudio is false, so the AAC bitrate index is set only
            // when there is audio.
            if (null != audio_encoder)
            {
                Module1.SetFilterSetting(audio_encoder, "bitrate index", IntelMode_AACBRIndex_);
            }
        }
    }

    public sealed partial class DShowIntelMSDKDVDEncoder
    {
        /// <summary>
        /// The DVD encoder uses MPEG-2 video and an MPEG-2 muxer; its audio encoder comes from the
        /// inherited createAudioEncoder.
        /// </summary>
        protected override unsafe void createVideoEncoder(NativeErrorInfo** @out)
        {
            Module1.CreateIntelFilter("MPEG-2 Encoder", @out);
        }

        protected override unsafe void createMuxer(NativeErrorInfo** @out)
        {
            Module1.CreateIntelFilter("MPEG-2 Muxer", @out);
        }

        protected override unsafe void configure(NativeErrorInfo* video_encoder, NativeErrorInfo* audio_encoder, NativeErrorInfo* muxer)
        {
            ConfigBlock* config = Module1.CreateConfigBlock();

            try
            {
                // The output block gets the NTSC or PAL choice, the 4:3 or wide aspect and the
                // video bitrate.
                Module1.ConfigureOutput((OutputConfig*)config, IntelMode_IsNTSC_, IntelMode_Is4x3_, IntelMode_VideoBitrate_);
                Module1.SetConfigBlock(video_encoder, config);
            }
            finally
            {
                Module1.FreeArray(config);
            }
        }
    }

    public sealed partial class DShowIntelMSDKBDMpeg2Encoder
    {
        /// <summary>
        /// The full-HD NTSC preset applies until configure sets another.
        /// </summary>
        private Preset preset_ = Preset.FullHD_NTSC;

        /// <summary>
        /// Stores the preset, the AAC bitrate and the audio frame-rate flag that the next
        /// buildGraph reads, so it must be called before begin.
        /// </summary>
        public void configure(Preset preset, int aac_bitrate_, bool increase_audio_framerate_)
        {
            preset_ = preset;
            aac_bitrate = aac_bitrate_;
            increase_audio_framerate = increase_audio_framerate_;
        }

        /// <summary>
        /// The full-HD presets are interlaced; the sequence headers come back in a buffer of their
        /// own, whose address the parameter block keeps, so it is freed with the encoder's Dispose.
        /// </summary>
        protected override unsafe void buildGraph(NativePlayerContext* graph, ExportSource* source)
        {
            ConfigBlock* config = Module1.CreateConfigBlock();
            // A 256-byte buffer receives the sequence headers; its address is kept in
            // aac_encoder_profile_path.
            byte* headers = aac_encoder_profile_path = (byte*)Module1.AllocateNative(256u);

            try
            {
                // The interlaced flag is true only for FullHD_NTSC and FULLHD_PAL; any other
                // preset gets false.
                Module1.ConfigureInput((OutputConfig*)config, headers, 256, Preset.FullHD_NTSC == preset_ || Preset.FULLHD_PAL == preset_);
                // Video goes to OutputPath and audio to AudioOutputPath, with the configured AAC
                // bitrate and frame-rate flag.
                Module1.BuildSeparateFilesGraph(graph, source, "MPEG-2 Encoder", config, OutputPath, AudioOutputPath, aac_bitrate, increase_audio_framerate);
            }
            finally
            {
                Module1.FreeArray(config);
            }
        }
    }

    public sealed partial class DShowIntelMSDKBDH264Encoder
    {
        /// <summary>
        /// Only the audio frame-rate flag is configurable here; it is read by the next buildGraph.
        /// </summary>
        public void configure(bool increase_audio_framerate_)
        {
            increase_audio_framerate = increase_audio_framerate_;
        }

        /// <summary>
        /// A rate of zero leaves the bitrate to the encoder.
        /// </summary>
        protected override unsafe void buildGraph(NativePlayerContext* graph, ExportSource* source)
        {
            ConfigBlock* config = Module1.CreateConfigBlock();

            try
            {
                Module1.ConfigureStereoFormat(config, false, zero);
                Module1.BuildSeparateFilesGraph(graph, source, "H.264 Encoder", config, OutputPath, AudioOutputPath, 0, increase_audio_framerate);
            }
            finally
            {
                Module1.FreeArray(config);
            }
        }
    }

    public sealed partial class DShowIntelMSDKMP4DeviceEncoder
    {
        /// <summary>
        /// Video goes to a temporary H.264 file (the extra MP4Box input), audio to the temporary
        /// AAC file; the device's preset sets up the H.264 encoder.
        /// </summary>
        protected override unsafe void buildGraph(NativePlayerContext* graph, ExportSource* source)
        {
            // Both temporary paths are kept in fields, so they remain available after buildGraph
            // returns.
            mp4Box_option = Module1.GetUniqueTempPath("device_video.264");
            audio_temp_path_ = Module1.GetUniqueTempPath("device_audio.aac");

            ConfigBlock* config = Module1.CreateConfigBlock();

            try
            {
                // Each device kind has its own setup call. PS3, PSP and PSVita take only the
                // average bitrate, and IPod and Mobile3G take none. A kind not listed leaves the
                // block as created.
                switch (device_)
                {
                    case DeviceKind.IPod: Module1.SetDefaultFormat(config); break;
                    case DeviceKind.IPhone3G: Module1.SetCodecParams(config, q_avg_video_bitrate_, q_max_video_bitrate_); break;
                    case DeviceKind.IPhone4: Module1.SetPlaybackWindow(config, q_avg_video_bitrate_, q_max_video_bitrate_); break;
                    case DeviceKind.IPad: Module1.SetFrameWindow(config, q_avg_video_bitrate_, q_max_video_bitrate_); break;
                    case DeviceKind.IPad3: Module1.SetBufferRange(config, q_avg_video_bitrate_, q_max_video_bitrate_); break;
                    case DeviceKind.PS3: Module1.SetBufferSize(config, q_avg_video_bitrate_); break;
                    case DeviceKind.PSP: Module1.SetSampleCount(config, q_avg_video_bitrate_); break;
                    case DeviceKind.PSVita: Module1.SetChunkSize(config, q_avg_video_bitrate_); break;
                    case DeviceKind.Mobile3G: Module1.SetDefaultLayout(config); break;
                    case DeviceKind.AppleTV: Module1.SetLevelRange(config, q_avg_video_bitrate_, q_max_video_bitrate_); break;
                    case DeviceKind.OldAppleTV: Module1.SetWindowRange(config, q_avg_video_bitrate_, q_max_video_bitrate_); break;
                }
                // The audio bitrate is 0 and the audio frame-rate flag false for every device.
                Module1.BuildSeparateFilesGraph(graph, source, "H.264 Encoder", config, mp4Box_option, audio_temp_path_, 0, false);
            }
            finally
            {
                Module1.FreeArray(config);
            }
        }
    }
}
