/*
 * Turns a parameter curve into a per-sample lookup for one audio packet: sample index i reads the
 * parameter at startTime plus i times timePerSample.
 */
using System;

    sealed class ParamSampler
    {
        readonly AudioPlayback.ParamDouble param;
        readonly long startTime;
        readonly double timePerSample;

        internal ParamSampler(AudioPlayback.ParamDouble param, long startTime, AudioPlayback.AudioPacket packet)
        {
            this.param = param;
            this.startTime = startTime;
            // For 48000 samples per second and 2 channels, timePerSample is 1e9/96000 ≈ 10416.67,
            // so index 3 reads startTime + 31250 after the truncating cast.
            this.timePerSample = 1e+09 / (packet.samplesPerSec * packet.numChannels);
        }

        internal Func<int, double> GetSampleFunc()
        {
            return new Func<int, double>(this.Sample);
        }

        double Sample(int index)
        {
            return this.param.GetValue((long)(this.timePerSample * index) + this.startTime);
        }
    }
