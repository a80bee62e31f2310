/*
 * Abstract base that leaves every IEncoder operation to its subclasses and adds
 * getInputVideoColorFormat, through which each encoder reports the pixel layout its writeVideo
 * input takes.
 */
using System;

namespace MediaEncoders
{
    public abstract class DShowEncoder : IEncoder, AudioPlayback.IEncoder
    {
        /// <summary>
        /// Every encoder declares its own Dispose, which ends the encode; this one serves a
        /// subclass that does not.
        /// </summary>
        void IDisposable.Dispose()
        {
            end();
        }

        public abstract void begin(String output_path,
                                    int src_width, int src_height, double src_fps,
                                    int src_num_channel, int src_freq);

        public abstract void writeVideo(SystemMemorySurface surface, long sample_time);
        public abstract int writeAudio(AudioPacket packet, int write_data_count, long time_stamp);

        public abstract void end();

        public abstract ColorFmt getInputVideoColorFormat();
    }
}
