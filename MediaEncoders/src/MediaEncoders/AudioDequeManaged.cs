/*
 * Wraps a native ring buffer of audio sample slots that callers fill with PCM or silence and drain
 * into AudioPacket objects. The accessors and clear read and write its counters at fixed offsets.
 * popAudioPacket copies from the front through the native routine, then moves the read position
 * and the count itself.
 */
namespace MediaEncoders;

using System;
using System.Diagnostics;

public partial class AudioDequeManaged : IDisposable
{
    private unsafe DequeNative* m_dq;
    private uint m_freq;
    private uint m_nchannels;

    public unsafe AudioDequeManaged(int max_count, uint freq, uint nchannels)
    {
        // If ConstructDeque throws, constructed stays false and the finally frees the 32-byte
        // block before the exception propagates; a null allocation leaves m_dq null.
        DequeNative* memory = (DequeNative*)Module1.AllocateHeap(32u);
        bool constructed = false;
        DequeNative* deque;
        try
        {
            if (memory != null) {
                deque = Module1.ConstructDeque( memory, max_count );
            } else {
                deque = null;
            }
            constructed = true;
        }
        finally
        {
            if (!constructed) {
                Module1.FreeHeap((void*)memory);
            }
        }

        m_dq = deque;
        m_freq = freq;
        m_nchannels = nchannels;
    }

    private void Destroy()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    public unsafe void pushBackSilence(int count)
    {
        Module1.PushSilence(m_dq, count);
    }

    /// <summary>
    /// Appends count 16-bit PCM samples (all channels interleaved) as full-scale slots.
    /// </summary>
    public unsafe void pushBack(short* data, int count)
    {
        Module1.PushBackShorts(m_dq, data, count, 0);
    }

    public unsafe void clear()
    {
        // Zeroes the read position, count and total (offsets 12, 20 and 24, as the other members
        // read them) plus offset 16; the size at offset 8 is kept.
        DequeNative* dq = m_dq;
        *(int*)((nint)dq + 12) = 0;
        *(int*)((nint)dq + 16) = 0;
        *(int*)((nint)dq + 20) = 0;
        *(int*)((nint)dq + 24) = 0;
    }

    public unsafe int getCount()
    {
        return *(int*)((nint)m_dq + 20);
    }

    public unsafe int getSize()
    {
        return *(int*)((nint)m_dq + 8);
    }

    public unsafe int getEmptyCount()
    {
        DequeNative* dq = m_dq;
        // Free slots are size minus count: a size of 1000 holding 300 leaves 700.
        return *(int*)((nint)dq + 8) - *(int*)((nint)dq + 20);
    }

    public unsafe int getTotalCount()
    {
        return *(int*)((nint)m_dq + 24);
    }

    public unsafe AudioPacket popAudioPacket(int data_count)
    {
        Debug.Assert( data_count <= *(int*)((nint)m_dq + 20) );

        AudioPacket packet = new AudioPacket((int)m_freq, (int)m_nchannels);
        packet.sampleCount = (int)((uint)data_count / m_nchannels);

        try
        {
            uint count = (uint)packet.dataCount;
            uint len;
            // Four bytes per slot; a count above 0x3fffffff would overflow the shift, so it
            // requests uint.MaxValue instead.
            if (count <= 0x3fffffffu) {
                len = count << 2;
            } else {
                len = uint.MaxValue;
            }
            packet.samples = (int*)Module1.AllocateHeap(len);
        }
        catch (Exception e)
        {
            throw new OutOfMemoryException("audio alloc", e);
        }

        int* dest = packet.samples;
        DequeNative* src = m_dq;
        // The read position then wraps modulo the size (size 1000, position 900, popping 200 gives
        // 100) and the count drops by data_count.
        Module1.CopyFrontData( src, dest, data_count );
        *(int*)((nint)src + 12) = (*(int*)((nint)src + 12) + data_count) % *(int*)((nint)src + 8);
        *(int*)((nint)src + 20) = *(int*)((nint)src + 20) - data_count;

        return packet;
    }
}
