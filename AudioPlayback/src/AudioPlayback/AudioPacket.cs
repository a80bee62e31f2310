/*
 * Holds one block of interleaved 32-bit integer audio in a natively allocated buffer and applies
 * the steps a playback pipeline needs: mixing several packets, per-frame volume scaling, low-pass
 * filtering, speed change through resampling, and conversion into PCM output buffers. A packet may
 * link to a previous and a next packet. The filter reads their samples as context, and disposal
 * and deep copy carry the links along. Playback progress is a read position in data values:
 * soundData advances it, and soundedTimeStamp and unsoundedDataCount are derived from it. Native
 * memory goes through the Module1 allocate, copy and free helpers and is released by Dispose or by
 * the finalizer.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

/*
 * 内部音声表現コード３２ビット整数。下駄なし、左右反転なし。
 */

namespace AudioPlayback
{
    public partial class AudioPacket : IDeepCopyable, IDisposable
    {

        #region Constructor
        /// <summary>
        /// Sets the format only and allocates no buffer, so samples stays null and sampleCount
        /// stays zero until a caller assigns them.
        /// </summary>
        public AudioPacket(int samples_per_sec, int num_channels)
        {
            _samplesPerSec = samples_per_sec;
            _numChannels = num_channels;
            _isSilent = false;
        }

        /// <summary>
        /// Every field stays at its default, including a zero rate and channel count, so
        /// soundedTimeStamp divides by zero unless the format is set first.
        /// </summary>
        public AudioPacket()
        {
        }
        #endregion
        #region Destructor

        /// <summary>
        /// The finalizer runs the same release as Dispose, so a packet that is never disposed still
        /// frees its native buffer when it is collected.
        /// </summary>
        ~AudioPacket()
        {
            Dispose(false);
        }

        /// <summary>
        /// disposing is not consulted, so both paths release the native buffer and the linked
        /// packets in the same way.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            releaseBuffers();
        }

        public void Dispose()
        {
            Dispose(true);
            // After an explicit release the finalizer has nothing left to free, so it is
            // suppressed.
            GC.SuppressFinalize(this);
        }
        #endregion

        #region Private Method
        /// <summary>
        /// Frees the native sample buffer and disposes both linked packets, so a packet owns its
        /// neighbours. Nulling each reference stops a repeat call from freeing or disposing twice.
        /// Zeroing _sampleCount makes dataCount and size report 0 afterwards.
        /// </summary>
        void releaseBuffers()
        {
                unsafe
                {
                    if (_samples != null) {
                        Module1.MemFree(_samples);
                        _samples = null;
                    }
                }
                if (prePacket!=null) {
                    prePacket.Dispose();
                    prePacket = null;
                }
                if (nextPacket!=null) {
                    nextPacket.Dispose();
                    nextPacket = null;
                }
                _sampleCount = 0;
        }
        #endregion

        #region needReset プロパティ
        public bool needReset 
        {
            [return: MarshalAs(UnmanagedType.U1)] get { return _needReset; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { _needReset = value; }
        }
        #endregion

        #region samplesPerSec プロパティ
        public int samplesPerSec
        {
            get { return _samplesPerSec; }
            set { _samplesPerSec = value; }
        }
        #endregion

        #region numChannels プロパティ
        public int numChannels
        {
            get { return _numChannels; }
            set { _numChannels = value; }
        }
        #endregion

        #region timeStamp プロパティ
        public long timeStamp
        {
            get { return _timeStamp; }
            set { _timeStamp = value; }
        }
        #endregion

        #region sampleCount プロパティ
        public int sampleCount
        {
            get { return _sampleCount; }
            set { _sampleCount = value; }
        }
        #endregion
        
        #region samples プロパティ
        /// <summary>
        /// The setter only replaces the pointer and never frees the buffer it held before, so the
        /// caller must dispose of that memory.
        /// </summary>
        public unsafe int* samples
        {
            get { return _samples; }
            set { _samples = value; }
        }
        #endregion

        #region isSilent property
        public bool isSilent 
        {
            [return: MarshalAs(UnmanagedType.U1)] get { return _isSilent; }
            [param: MarshalAs(UnmanagedType.U1)] set { _isSilent = value; }
        }
        #endregion

        #region Public Method

        /// <summary>
        /// The read position counts individual data values across all channels, not frames, and
        /// soundData advances it.
        /// </summary>
        public int soundedDataCount
        {
            get {
                return _soundedDataCount;
            }
            set {
                _soundedDataCount = value;
            }
        }

        public int unsoundedDataCount
        {
            get {
                // Example: stereo with 1000 frames and 1500 values already sounded leaves 2000 -
                // 1500 = 500 values.
                return _numChannels * _sampleCount - _soundedDataCount;
            }
        }

        public int dataCount 
        { 
            get {
                return _numChannels * _sampleCount;
            }
        }

        public int size 
        { 
            get {
                // Shifting left by 2 multiplies by the 4-byte width of each int value, so stereo
                // with 1000 frames gives 8000 bytes.
                return ((_numChannels * _sampleCount) << 2);
            }
        }

        /// <summary>
        /// 現在の読み出し位置の音の時刻
        /// </summary>
        public long soundedTimeStamp
        {
            get {
                // Turns the values sounded into elapsed time at 1e9 units per second and adds the
                // packet's start timestamp. Example: 96000 values at stereo 48000 Hz gives 96000 ×
                // 1e9 / 96000 = 1,000,000,000 past timeStamp. The product is taken in long, so it
                // does not overflow before the division.
                return ((long)(_soundedDataCount * ((long)1000000000) / (_numChannels * _samplesPerSec)) + _timeStamp);
            }
        }

        public unsafe int getValue(int index, int channel)
        {
            // Values are interleaved by frame, so index 3, channel 1 of a stereo packet sits at
            // position 2×3+1 = 7.
            return _samples[_numChannels * index + channel];
        }

        public unsafe double getNormalizedValue(int index, int channel)
        {
            // Dividing by 2^31-1 maps full-scale int values onto roughly -1.0 to 1.0.
            return _samples[_numChannels * index + channel] / 2.147483647E+09;
        }

        public unsafe void setValue(int index, int channel, float val)
        {
            // The cast truncates the float toward zero and applies no clamping.
            _samples[_numChannels * index + channel] = (int)val;
        }

        public long bufferableTime
        {
            get { return _bufferableTime; }
            set { _bufferableTime = value; }
        }

        public int bufferableDataCount
        {
            get {
                // Converts the bufferable time into a count of data values at this format.
                // Example: 48000 Hz, 500,000,000 time units and stereo give 48000 × 5e8 × 2 / 1e9
                // = 48000 values. The arithmetic is done in double and the result truncated.
                return (int)(((double)_samplesPerSec * (double)_bufferableTime * _numChannels) / 1000000000.0);
            }
        }
        #endregion

        #region 音量制御プロパティ

        public float volume
        {
            get { return _volume; }
            set { _volume = value; }
        }

        #endregion

        #region MEMBER VARIABLE
        private int _samplesPerSec;
        private int _numChannels;
        private long _timeStamp;
        private int _sampleCount;
        /// <summary>
        /// Interleaved buffer from Module1.MemAlloc holding numChannels × sampleCount values;
        /// releaseBuffers frees it.
        /// </summary>
        private unsafe int* _samples;
        /// <summary>
        /// Neighbour packets: execLPF reads their samples as filter context, and releaseBuffers and
        /// deepCopy dispose or copy them along with this packet.
        /// </summary>
        public AudioPacket prePacket;
        public AudioPacket nextPacket;
        private bool _needReset;
        private bool _isSilent;
        private int _soundedDataCount;
        private long _bufferableTime;
        private float _volume;
        #endregion

        #region Public Method

        /// <summary>
        /// Both overloads forward to the four-argument form with true as its last argument and pass
        /// the remainder and offset pointers through unchanged.
        /// </summary>
        public unsafe AudioPacket convertSamplingRate(double samples_per_sec, double* remain_value, double* src_offset)
        {
            return 
                convertSamplingRate(samples_per_sec, remain_value, src_offset, true);
        }

        public unsafe AudioPacket convertSamplingRate(int samples_per_sec, double* remain_value, double* src_offset)
        {
            return
                convertSamplingRate((double)samples_per_sec, remain_value, src_offset, true);
        }

        /// <summary>
        /// 複数の音声パケットを合成する
        /// </summary>
        /// <param name="entries_out_packet">音声パケットリスト</param>
        /// <param name="entries_count">音声パケット数</param>
        /// <param name="entries_minDataCount">同じ時刻(一番古い時刻)の有効要素数</param>
        /// <returns>合成結果</returns>
        public static unsafe AudioPacket mixLayerAudio(AudioPacket[] entries_out_packet, int entries_count, int entries_minDataCount)
        {
            // The first entry doubles as the output, so its buffer is overwritten in place and its
            // sample count cut to the shared valid length. The result is the same object as
            // entries_out_packet[0].
            AudioPacket outPacket = entries_out_packet[0];
            int num_channels = outPacket._numChannels;
            // entries_minDataCount is in data values, so dividing by the channel count gives whole
            // frames; 4001 values in stereo give 2000 frames.
            int num_samples = entries_minDataCount / num_channels;
            outPacket._sampleCount = num_samples;
            // A single entry needs no summing, and only its sample count is trimmed.
            if (entries_count == 1) {
                return outPacket;
            }
            // Each interleaved position is summed across all entries, and entry 0 is read before
            // the output is written at that position. Every entry must hold at least num_samples ×
            // num_channels values.
            for (int l = 0; l < (num_samples * num_channels); ++l) {
                long mixed = 0;
                for (int i = 0; i < entries_count; ++i) {
                    mixed += ((int*)entries_out_packet[i]._samples)[l];
                    // The sum is clamped after each addition, so an intermediate clamp changes the
                    // result: 2e9 + 2e9 clamps to 2147483647, and adding -1e9 then gives
                    // 1147483647.
                    if (mixed > 2147483647L)
                        mixed = 2147483647L;
                    else if (mixed < -2147483648L)
                        mixed = -2147483648L;
                    ((int*)outPacket._samples)[l] = (int)mixed;
                }
            }
            return outPacket;
        }

        /// <summary>
        /// Animation the volume of the packet.
        /// </summary>
        public unsafe void animateVolume(Func<int, double> volume_animation)
        {
            // The callback runs once per frame index, and its factor applies to every channel of
            // that frame.
            for (int i = 0; i < _sampleCount; ++i) {
                double volume_scale = volume_animation(i);
                for (int c = 0; c < _numChannels; ++c) {
                    int* val_ptr = _samples + (_numChannels * i + c);
                    // The product is taken in double, cast to long and clamped to the int range,
                    // so 2,000,000,000 × 1.5 = 3e9 becomes 2147483647.
                    long val_long = (long)(*val_ptr * volume_scale);
                    val_long = Math.Min(2147483647, val_long);
                    *val_ptr = (int)Math.Max(-2147483648, val_long);
                }
            }
        }

        public override string ToString()
        {
            string str = "";

            str += "==========================================\n";

            int channel = _numChannels;
            str += "channnel   =" + channel.ToString() + "\n";
            int nSamples = _sampleCount;
            str += "num samples=" + nSamples.ToString() + "\n";
            int sampleRate = _samplesPerSec;
            str += "SampleRate =" + sampleRate.ToString() + "\n";

            // Prints channel by channel, walking the interleaved buffer with a stride of
            // numChannels.
            for (int i = 0; i < _numChannels; i++) {
                str += "-- channnel " + i.ToString() + " --\n";

                for (int j = 0; j < _sampleCount; j++) {
                    unsafe {
                        int val = _samples[_numChannels * j + i];
                        str += val.ToString() + " ";
                    }
                }
                str += "\n";

            }
            return str + "==========================================\n";
        }

        /// <summary>
        /// audio dataからバッファのサイズ分、データを写し取る
        /// </summary>
        /// <param name="buffer_size"></param>
        /// <returns></returns>
        public unsafe int soundData(void* ptr, int buffer_size, int data_count, int bit_per_sample)
        {
            // Copies at most data_count values from the read position, or fewer when the packet
            // runs out. Stereo with 100 frames and 150 values sounded leaves 50, so a request for
            // 80 writes 50.
            int write_data_count = data_count;
            int sounded_offset = _soundedDataCount;
            int remain_data_count = _numChannels * _sampleCount - sounded_offset;
            if (data_count > remain_data_count) {
                write_data_count = remain_data_count;
            }
            // bit_per_sample picks the converter: -8 selects the signed 8-bit one and 8 the other.
            // For any other value nothing is converted, yet the read position still advances.
            if (bit_per_sample == 16) {
                Module1.ConvertToPCM16(ptr, buffer_size, samples + sounded_offset, (int)write_data_count);
            } else if (bit_per_sample == -8) {
                Module1.ConvertToPCMS8(ptr, buffer_size, samples + sounded_offset, (int)write_data_count);
            } else if (bit_per_sample == 8) {
                Module1.ConvertToPCM8(ptr, buffer_size, samples + sounded_offset, (int)write_data_count);
            } else if (bit_per_sample == 32) {
                Module1.ConvertToPCM32(ptr, buffer_size, samples + sounded_offset, (int)write_data_count);
            }
            _soundedDataCount = _soundedDataCount + write_data_count;
            // Returns the number of source values consumed, which a caller can compare with its
            // request to see that the packet is exhausted.
            return write_data_count;
        }
        #endregion

        #region IDeepCopyable メンバー

        /// <summary>
        /// <see cref="IDeepCopyable"/>インターフェイスの実装。深いClone。
        /// </summary>
        public virtual unsafe object deepCopy()
        {
            // データを複製する
            AudioPacket packet = (AudioPacket)MemberwiseClone();
            // MemberwiseClone copied the raw pointer and the links. Clearing them first means a
            // failure below never leaves the clone holding the original's buffer or neighbours,
            // which its Dispose would free.
            packet._samples = null;
            packet.prePacket = null;
            packet.nextPacket = null;
            try {
                uint numSamples = (uint)packet.dataCount;
                // Four bytes are allocated for every data value of the copied format.
                uint allocSize = (sizeof(int)) * numSamples;
                int* ptr = (int*)Module1.MemAlloc(allocSize);
                packet._samples = ptr;
                // Linked packets are copied recursively, so the clone owns its own chain.
                if (prePacket!=null)
                    packet.prePacket = (AudioPacket)prePacket.deepCopy();
                if (nextPacket!=null)
                    packet.nextPacket = (AudioPacket)nextPacket.deepCopy();
            } catch (Exception e) {
                // Any failure while allocating or copying neighbours surfaces as
                // OutOfMemoryException, with the cause attached.
                throw new OutOfMemoryException("audio alloc", e);
            }
            uint nb = (uint)(packet._numChannels * packet._sampleCount) * (sizeof(int));
            // Copies the original's whole interleaved buffer, byte for byte, into the new
            // allocation.
            Module1.MemCopy(packet._samples, nb, _samples, nb);

            return packet;
        }

        /// <summary>
        /// <see cref="IDeepCopyable"/>インターフェイスの実装。
        /// チャンネル数などの設定だけをコピーしたパケット。
        /// </summary>
        /// <returns></returns>
        public unsafe AudioPacket settingCopy()
        {
            // The clone keeps format, timestamps, counters and volume but has no buffer or links.
            // sampleCount is kept, so dataCount and size still report the original length.
            AudioPacket packet = (AudioPacket)MemberwiseClone();
            packet._samples = null;
            packet.prePacket = null;
            packet.nextPacket = null;
            return packet;
        }
        #endregion

        #region 再生速度アルゴリズム
        // (実時間)
        //――＞ 変速（等速、低速、高速）

        public unsafe AudioPacket convertSpeed(double speed, double* remain_value, double* src_offset)
        {
            // A zero, negative or unit speed returns this same packet rather than a copy, so the
            // result and the source are one object.
            if (speed <= 0 || speed == 1.0)
                return this; // do nothing

            int samples_per_sec = _samplesPerSec;
            // Resampling to rate ÷ speed and then restoring the original rate label changes
            // playback speed. At 48000 Hz and speed 2 the packet is resampled to 24000, giving
            // about half the frames, which take half the time when played at 48000.
            AudioPacket packet =
                convertSamplingRate(samples_per_sec/speed, remain_value, src_offset, true);

            packet._samplesPerSec = _samplesPerSec;

            return packet;
        }
        #endregion

        #region ユーザー音声 : 高帯域カット
        public unsafe void execLPF(int cutoff_freq, [MarshalAs(UnmanagedType.U1)]bool src_blend)
        {
            int samples_per_sec = _samplesPerSec;
            // The filter runs only when 10000 ≤ cutoff < half the sample rate. At 44100 Hz a 15000
            // cutoff passes and is handed on as 15000/44100 ≈ 0.340.
            if (cutoff_freq >= samples_per_sec / 2)
                return;
            if (cutoff_freq < 10000)
                return;
            int* dst_buffer = null;
            try {
                uint size = (uint)(dataCount * 4);
                dst_buffer = (int*)Module1.MemAlloc(size);
            } catch (Exception e) {
                throw new OutOfMemoryException("audio alloc", e);
            }
            try {
                int* prevbuffer_ptr = null;
                int* nextbuffer_ptr = null;
                int prev_buffer_size = 0;
                int next_buffer_size = 0;
                // Neighbour buffers, when present, give the filter samples before and after this
                // packet; an absent neighbour passes a null pointer with size 0.
                if (prePacket!=null) {
                    prevbuffer_ptr = prePacket._samples;
                    prev_buffer_size = prePacket.dataCount;
                }
                if (nextPacket!=null) {
                    nextbuffer_ptr = nextPacket._samples;
                    next_buffer_size = nextPacket.dataCount;
                }
                int spls = samples_per_sec;
                int channel = _numChannels;
                int* pcm32List = _samples;
                Module1.filterLPF(dst_buffer, dataCount, 
                    pcm32List, dataCount,
                    prevbuffer_ptr, prev_buffer_size,
                    nextbuffer_ptr, next_buffer_size,
                    channel, (double)cutoff_freq / (double)spls, src_blend);
                // オーディオバッファの更新
                int* oldPcm = _samples;
                // The old buffer is freed and replaced only after filterLPF returns.
                if (oldPcm!=null) {
                    int* ptr = oldPcm;
                    Module1.MemFree(ptr);
                    _samples = null;
                }
                _samples = dst_buffer;
            } catch (Exception e) {
                // A filter failure is logged and not rethrown, which leaves the original samples
                // in place.
                Debug.Print("failed to LowPassFilter exp=" + e.ToString());
            }
        }
        #endregion
    }
}
