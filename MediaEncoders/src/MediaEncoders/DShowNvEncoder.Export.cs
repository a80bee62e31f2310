/*
 * The NVENC graph: video goes through the NVENC H.264 encoder with the H.264 settings, audio
 * through the MainConcept AAC encoder. With the MainConcept muxers both go into one MP4 or
 * MPEG-2 TS file at the output path; with MP4Box each goes to its own temporary file, which end
 * hands to MP4Box to join into the output. The WAV encoder sends the audio alone through WAV
 * Dest into the File Writer.
 */
using System;
using System.Globalization;
using System.IO;

namespace MediaEncoders
{
    public partial class DShowNvEncoder
    {
        static bool probeNvEncoder(NvCodecType codec_type)
        {
            // Passes the codec type's enum name, not its number, to the native probe.
            return Module1.ProbeNvEncoder(codec_type.ToString());
        }

        public override unsafe void begin(String output_path,
                                          int src_width, int src_height, double src_fps,
                                          int src_num_channel, int src_freq)
        {
            // Without H264Settings the graph uses the MP4Box path, and the encoder keeps its own
            // defaults because the settings block below is skipped.
            NvMuxType mux_type = (null != H264Settings ? H264Settings.muxType : NvMuxType.MP4Box);

            // end needs the output path and frame rate to build the MP4Box command line, so they
            // are stored here. succeed_ stays false until end finishes.
            outputPath = output_path;
            frameRate = src_fps;
            succeed_ = false;

            graphBuilder = Module1.CreateExportGraph();
            // hasVideo and hasAudio are used as they already stand; unlike the MainConcept
            // encoders, this begin does not derive them from the source's frame size, channels or
            // rate.
            srcFilter = Module1.CreateExportSource(graphBuilder, hasVideo, src_width, src_height, src_fps, getInputVideoColorFormat(), hasAudio, src_num_channel, src_freq);

            NativeErrorInfo* mux = null;
            NativeErrorInfo* video_writer = null;
            NativeErrorInfo* audio_writer = null;

            // With MP4Box, each stream goes raw into its own unique temporary file. A non-null
            // videoTempPath is what later tells end to run MP4Box.
            if (NvMuxType.MP4Box == mux_type)
            {
                videoTempPath = Module1.GetUniqueTempPath("nvenc_video.264");
                audioTempPath = Module1.GetUniqueTempPath("nvenc_audio.aac");
                video_writer = Module1.AddFileWriter(graphBuilder, videoTempPath);
                audio_writer = Module1.AddFileWriter(graphBuilder, audioTempPath);
            }
            else
            {
                // MC_MP4 picks the MP4 multiplexer and any other non-MP4Box type picks the MPEG
                // one. The same mux_type value is then passed on as the container setting.
                mux = Module1.AddMainConceptFilter(graphBuilder, NvMuxType.MC_MP4 == mux_type ? "MP4 Multiplexer" : "MPEG Multiplexer");
                Module1.SetFilterSetting(mux, "container", mux_type);
                // Both pointers name the one writer of the output file, so the multiplexer feeds
                // the output directly.
                video_writer = audio_writer = Module1.AddFileWriter(graphBuilder, output_path);
                Module1.ConnectStream(Module1.GetOutputPin(mux), video_writer, null);
            }

            if (hasVideo)
            {
                NativeErrorInfo* encoder = Module1.AddNvEncFilter(graphBuilder, "H.264 Encoder");

                if (null != H264Settings)
                {
                    Module1.SetFilterSetting(encoder, "preset", H264Settings.encPreset);
                    Module1.SetFilterSetting(encoder, "profile", H264Settings.h264Profile);
                    Module1.SetFilterSetting(encoder, "level", H264Settings.h264Level);
                    Module1.SetFilterSetting(encoder, "rate control", H264Settings.bitrateMode);
                    Module1.SetFilterSetting(encoder, "average bitrate", H264Settings.avgBitrate);
                    Module1.SetFilterSetting(encoder, "max bitrate", H264Settings.maxBitrate);
                    Module1.SetFilterSetting(encoder, "I QP", H264Settings.IQPLevel);
                    Module1.SetFilterSetting(encoder, "P QP", H264Settings.PQPLevel);
                    Module1.SetFilterSetting(encoder, "B QP", H264Settings.BQPLevel);
                    Module1.SetFilterSetting(encoder, "P picture interval", H264Settings.PPicInterval);
                    Module1.SetFilterSetting(encoder, "IDR period", H264Settings.IDRPeriod);
                }
                // The encoder's output goes to the multiplexer when there is one, else straight to
                // the video's temporary-file writer.
                Module1.ConnectStream(Module1.VideoPin(srcFilter), encoder, null != mux ? mux : video_writer);
                Module1.ReleaseUnknown(encoder);
            }

            if (hasAudio)
            {
                NativeErrorInfo* encoder = Module1.AddMainConceptFilter(graphBuilder, "AAC Encoder");

                Module1.ConnectStream(Module1.AudioPin(srcFilter), encoder, null != mux ? mux : audio_writer);
                Module1.ReleaseUnknown(encoder);
            }

            Module1.ReleaseUnknown(mux);
            Module1.ReleaseUnknown(video_writer);
            // In the multiplexer case, audio_writer and video_writer are the same writer, so it is
            // released only once.
            if (audio_writer != video_writer)
            {
                Module1.ReleaseUnknown(audio_writer);
            }

            Module1.RunExportGraph(graphBuilder, ref mediaControl, ref mediaEvent);
            // isWorking is set only after the graph runs. end tests it, so calling end before
            // begin, or calling it twice, does nothing.
            isWorking = true;
        }

        /// <summary>
        /// After the graph has finished, the MP4Box case joins the temporary files into the output
        /// and deletes them; Succeeded is set once the output is complete.
        /// </summary>
        public override unsafe void end()
        {
            if (!isWorking)
            {
                return;
            }
            isWorking = false;

            Module1.EndExportGraph(ref graphBuilder, ref srcFilter, ref mediaControl, ref mediaEvent);

            if (null != videoTempPath)
            {
                // With the invariant culture, a rate of 29.97 is written as "-fps 29.97" even
                // where the local decimal separator is a comma. The temporary directory for MP4Box
                // is the one that holds the video temp file.
                string arguments = String.Format(CultureInfo.InvariantCulture,
                    "-add \"{0}\" -add \"{1}\" -fps {2} -tmp \"{3}\" -new \"{4}\"",
                    videoTempPath, audioTempPath, frameRate, Path.GetDirectoryName(videoTempPath), outputPath);

                // The temporary paths are cleaned up even when MP4Box throws. In that case the
                // exception leaves end before succeed_ is set.
                try
                {
                    Module1.RunMP4Box(arguments);
                }
                finally
                {
                    Module1.CleanupString(ref videoTempPath);
                    Module1.CleanupString(ref audioTempPath);
                }
            }

            // Reached only when the graph ended, and MP4Box ran when needed, without throwing.
            succeed_ = true;
        }
    }

    public partial class DShowWavEncoder
    {
        public override unsafe void begin(String output_path,
                                          int src_width, int src_height, double src_fps,
                                          int src_num_channel, int src_freq)
        {
            fileSinkPtr = Module1.CreateExportGraph();
            // The source is always built audio-only here, whatever frame size is passed in.
            avmux_ptr_ = Module1.CreateExportSource(fileSinkPtr, false, src_width, src_height, src_fps, getInputVideoColorFormat(), true, src_num_channel, src_freq);

            // WAV Dest sits between the audio pin and the file writer.
            NativeErrorInfo* wav_dest = Module1.AddSystemFilter(fileSinkPtr, "WAV Dest");
            NativeErrorInfo* writer = Module1.AddFileWriter(fileSinkPtr, output_path);

            Module1.ConnectStream(Module1.AudioPin(avmux_ptr_), wav_dest, writer);
            // The local references are dropped once the chain is connected, before the graph runs.
            Module1.ReleaseUnknown(wav_dest);
            Module1.ReleaseUnknown(writer);

            Module1.RunExportGraph(fileSinkPtr, ref mediaControl, ref mediaEvent);
        }

        public override unsafe void end()
        {
            // Unlike the NVENC encoder, there is no isWorking guard here, so end relies on begin
            // having built the graph.
            Module1.EndExportGraph(ref fileSinkPtr, ref avmux_ptr_, ref mediaControl, ref mediaEvent);
        }
    }
}
