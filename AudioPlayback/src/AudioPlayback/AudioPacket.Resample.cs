/*
 * Converts a packet of 32-bit integer samples to another sampling rate by stepping a fractional
 * read position through the input, one output frame per step. The output count, its carried
 * fraction and the read offset are passed in and out through pointers, so converting consecutive
 * packets with the same two variables gives a seamless stream. sampleAt reads positions before or
 * after this packet from prePacket or nextPacket, and clamps to the edge sample when there is no
 * neighbour.
 */
using System;

namespace AudioPlayback
{
    public partial class AudioPacket
    {
        #region サンプリングレート変換
        /// <summary>
        /// このパケットを samples_per_sec に変換した新しいパケットを返す。
        /// 連続するパケットを続けて変換するときは、remain_value と src_offset に前回の値を渡す:
        /// remain_value は出力サンプル数の端数残し、src_offset は最初の出力サンプルを取る
        /// 入力上の位置（サンプル単位、前のパケットの末尾からはみ出した分）。
        /// interpolate が true なら隣り合うサンプルを線形補間し、false なら手前のサンプルを使う。
        /// 前後のパケット (prePacket / nextPacket) があれば、端の補間に使う。
        /// num_channels が 0 でなければその数のチャンネルにする（増えるチャンネルには元の最後のチャンネルを写し、余るチャンネルは捨てる）。
        /// </summary>
        public unsafe AudioPacket convertSamplingRate(double samples_per_sec, double* remain_value, double* src_offset, bool interpolate, int num_channels = 0)
        {
            int channels = num_channels > 0 ? num_channels : _numChannels;
            int src_count = _sampleCount;
            // For example, 48000 to 44100 gives a step of about 1.0884 input samples per output
            // sample.
            double step = (double)_samplesPerSec / samples_per_sec;     // 出力 1 サンプルあたりの入力の進み

            // The fraction is carried to the next call so the counts add up across packets: 1024
            // samples from 48000 to 44100 is 940.8, giving 940 now and 0.8 carried, then 941.6
            // next time, giving 941.
            double exact = src_count * samples_per_sec / _samplesPerSec + *remain_value;   // not src_count / step: 480 at 48 kHz came to 440.99.. at 44.1 kHz
            // Clamped to zero so a non-positive total allocates nothing and the loop below does
            // not run.
            int out_count = Math.Max(0, (int)Math.Floor(exact));
            *remain_value = exact - out_count;

            // The copy keeps this packet's other settings; the rate, count and channel fields are
            // then overwritten. The played count is reset so the new packet plays from its start.
            AudioPacket packet = settingCopy();
            packet._samplesPerSec = (int)Math.Round(samples_per_sec);
            packet._sampleCount = out_count;
            packet._numChannels = channels;
            packet._soundedDataCount = 0;
            try {
                // An allocation failure is rethrown as OutOfMemoryException, with the original
                // exception as its inner exception.
                packet._samples = (int*)Module1.MemAlloc((uint)(out_count * channels * sizeof(int)));
            } catch (Exception e) {
                throw new OutOfMemoryException("audio alloc", e);
            }

            double pos = *src_offset;
            for (int i = 0; i < out_count; ++i) {
                // i0 can be negative, for example with the -1 starting offset, and can run past
                // the end; sampleAt supplies those samples from the neighbouring packets.
                int i0 = (int)Math.Floor(pos);
                double frac = interpolate ? pos - i0 : 0.0;
                for (int c = 0; c < channels; ++c) {
                    // When there are more output channels than input channels, the extra ones read
                    // the last input channel.
                    double v0 = sampleAt(i0, Math.Min(c, _numChannels - 1));
                    // At an exact position, or with interpolate false, the second read is skipped
                    // and the earlier sample is used as it is.
                    double v = frac == 0.0 ? v0 : v0 + (sampleAt(i0 + 1, Math.Min(c, _numChannels - 1)) - v0) * frac;
                    packet._samples[i * channels + c] = (int)Math.Round(v);
                }
                pos += step;
            }
            *src_offset = pos - src_count;
            return packet;
        }

        // index 番目のサンプル。範囲外は前後のパケットから、無ければ端の値。
        unsafe int sampleAt(int index, int channel)
        {
            // A negative index counts back from the end of prePacket. Its samples are addressed
            // with this packet's channel count as the stride.
            if (index < 0) {
                if (prePacket != null && prePacket._samples != null && prePacket._sampleCount + index >= 0)
                    return prePacket._samples[(prePacket._sampleCount + index) * _numChannels + channel];
                index = 0;
            } else if (index >= _sampleCount) {
                int n = index - _sampleCount;
                if (nextPacket != null && nextPacket._samples != null && n < nextPacket._sampleCount)
                    return nextPacket._samples[n * _numChannels + channel];
                index = _sampleCount - 1;
            }
            // Reached only when this packet is empty and no neighbour covers the index; silence is
            // returned.
            if (index < 0)
                return 0;
            return _samples[index * _numChannels + channel];
        }
        #endregion
    }
}
