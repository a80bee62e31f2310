/*
 * The AVI encoder's graph: the push source's video pin goes through the chosen video codec (or
 * straight, uncompressed) and its audio pin through the chosen audio codec into the AVI Mux,
 * which feeds the File Writer at the output path. The codec lists start as the video (VCM) and
 * audio (ACM) compressor categories; each entry owns its filter until FinalRelease.
 */
using System;
using System.Collections.Generic;

namespace MediaEncoders
{
    public partial class DShowAVICodec
    {
        /// <summary>
        /// Releases the codec's filter once; filterPtr is null afterwards.
        /// </summary>
        unsafe void FinalRelease()
        {
            if (null != filterPtr)
            {
                Module1.ReleaseUnknown((void*)(IntPtr)filterPtr);
                filterPtr = null;
            }
        }
    }

    public partial class DShowAVIEncoder
    {
        public DShowAVIEncoder()
        {
            mVCMCodecList = Module1.EnumerateAVICodecs(true);
            mACMCodecList = Module1.EnumerateAVICodecs(false);
        }

        public override unsafe void begin(String output_path,
                                          int src_width, int src_height, double src_fps,
                                          int src_num_channel, int src_freq)
        {
            fileSinkPtr = Module1.CreateExportGraph();
            avmux_ptr_ = Module1.CreateExportSource(fileSinkPtr, hasVisual, src_width, src_height, src_fps, getInputVideoColorFormat(), hasAudio, src_num_channel, src_freq);

            NativeErrorInfo* mux = Module1.AddSystemFilter(fileSinkPtr, "AVI Mux");
            NativeErrorInfo* writer = Module1.AddFileWriter(fileSinkPtr, output_path);

            if (hasVisual)
            {
                NativeErrorInfo* codec = Module1.AddCodecFilter(fileSinkPtr, dvEncoder);

                if (null != codec && isDVCodec(dvEncoder))
                {
                    // The DV encoder takes the broadcast standard (NTSC or PAL) it encodes for.
                    Module1.SetFilterSetting(codec, "broadcast type", broadcastType);
                }
                Module1.ConnectStream(Module1.VideoPin(avmux_ptr_), codec, mux);
            }

            if (hasAudio)
            {
                NativeErrorInfo* codec = Module1.AddCodecFilter(fileSinkPtr, dvAudioCodec);

                Module1.ConnectStream(Module1.AudioPin(avmux_ptr_), codec, mux);
            }

            Module1.ConnectStream(Module1.GetOutputPin(mux), writer, null);
            Module1.ReleaseUnknown(mux);
            Module1.ReleaseUnknown(writer);

            Module1.RunExportGraph(fileSinkPtr, ref mediaControl, ref mediaEvent);
        }

        public override unsafe void end()
        {
            Module1.EndExportGraph(ref fileSinkPtr, ref avmux_ptr_, ref mediaControl, ref mediaEvent);
        }
    }
}
