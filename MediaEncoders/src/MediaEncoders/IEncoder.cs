/*
 * Defines the contract every encoder follows: begin with the output path and the source video and
 * audio format, feed video surfaces and audio packets, then end.
 */
using System;

namespace MediaEncoders
{
    public interface IEncoder : IDisposable
    {
        void begin(String output_path,
                   int src_width, int src_height, double src_fps,
                   int src_num_channel, int src_freq);

        void writeVideo(SystemMemorySurface surface, long sample_time);

        int writeAudio(AudioPacket packet, int write_data_count, long time_stamp);

        void end();
    }
}
