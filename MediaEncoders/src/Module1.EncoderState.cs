/*
 * Helpers that work on raw native memory, where each pointer argument is read as a block of fields
 * at fixed byte offsets through int and byte casts. UpdateEncoderState and UpdateBlockState work
 * out start and end positions from per-call flags and a running frame size. They save that frame
 * size and the buffer size at +8 and +12, so each call depends on what the previous call stored.
 * The byte and short buffer helpers keep begin, used-end and capacity-end pointers at +12, +16 and
 * +20, and report bad indexes through InvalidParameter. The other methods release handles, nodes
 * and cookies, check packet headers against cached id lists, copy bounded strings and open an
 * output file when it is first needed.
 */
using System.IO;
using MediaEncoders;

internal unsafe partial class Module1
{
    /// <summary>
    /// Writes the start position to +16 and the end position to +20, then saves qBufSize and the
    /// frame size at +8 and +12. The old +8 value is read before it is overwritten, because the
    /// frame-size rule compares against it. Flag byte 0 means reset, byte 1 means a continued
    /// block, and bytes 2 and 3 choose which positions are set.
    /// </summary>
    internal static void UpdateEncoderState(EncoderState* pThis, EncoderState.EncoderFlags* rInfo, uint qBufSize, uint dwBitDepth, uint dwChannels, CostTable* pLPCParams, int nOutputSamples, OutputBits* contextOut, int actualOutputSamples)
    {
        // When the saved buffer size at +8 is larger than qBufSize, the frame size grows by 1 <<
        // (dwBitDepth + 4); with dwBitDepth 4 that adds 256. Otherwise the saved frame size is
        // kept.
        int frameSize;
        // On reset the frame size starts again at zero and the first int of contextOut is cleared
        // too, so the start position worked out below leaves it out.
        if (*(byte*)rInfo != 0)
        {
            frameSize = 0;
            *(int*)contextOut = 0;
        }
        else if ((uint)(*(int*)((nint)pThis + 8)) > qBufSize)
            frameSize = (1 << ((int)dwBitDepth + 4)) + *(int*)((nint)pThis + 12);
        else
            frameSize = *(int*)((nint)pThis + 12);
        // total is the frame size plus qBufSize. With zero channels it stays 0, so the division
        // and modulo below never run with a zero divisor.
        uint total = 0u;
        if (dwChannels != 0u)
            total = (uint)frameSize + qBufSize;
        // When the continued flag is clear, total loses one position and nOutputSamples is added
        // to the offset later.
        byte continued = *(byte*)((nint)rInfo + 1);
        if (continued == 0 && total > 0u)
            total = total - 1u;
        // evenSum, oddSum and lastCost together add up all dwChannels cost entries, two per pass.
        // For 3 channels the pass adds entries 0 and 1 and lastCost takes entry 2; for 1 channel
        // the loop is skipped and lastCost takes entry 0.
        int evenSum = 0;
        int oddSum = 0;
        int lastCost = 0;
        uint index = 0u;
        if ((int)dwChannels >= 2)
        {
            uint limit = dwChannels - 1u;
            do
            {
                evenSum += *(int*)((nint)pLPCParams + (int)(index * 4u));
                oddSum += *(int*)((nint)pLPCParams + (int)(index * 4u) + 4);
                index += 2u;
            } while (index < limit);
        }
        // Takes the last entry when dwChannels is odd; for an even count, index already equals
        // dwChannels here.
        if (index < dwChannels)
            lastCost = *(int*)((nint)pLPCParams + (int)(index * 4u));
        int offset = 0;
        if (0u < total)
        {
            int partEven = 0;
            int partOdd = 0;
            // offset is the total cost of positions 0 to total - 1, where position k costs entry k
            // mod dwChannels. Whole cycles use the full-table sum, then entries 0 to remainder are
            // added. With costs {3, 5} and total 5, (5 - 1) / 2 = 2 cycles give 16 and remainder 0
            // adds 3, so 19 = 3+5+3+5+3.
            offset = (int)((total - 1u) / dwChannels) * (evenSum + oddSum + lastCost);
            int remainder = (int)((total - 1u) % dwChannels);
            int i = 0;
            if (0 <= remainder)
            {
                // Adds entries 0 to remainder inclusive, two at a time. For remainder 2 the loop
                // adds entries 0 and 1, and entry 2 is added after the loop.
                if (remainder + 1 >= 2)
                {
                    int last = remainder - 1;
                    do
                    {
                        partEven += *(int*)((nint)pLPCParams + i * 4);
                        partOdd += *(int*)((nint)pLPCParams + i * 4 + 4);
                        i += 2;
                    } while (i <= last);
                }
                if (i <= remainder)
                    offset += *(int*)((nint)pLPCParams + i * 4);
                offset = partOdd + partEven + offset;
            }
        }
        if (continued == 0)
            offset = nOutputSamples + offset;
        // When flag byte 2 is clear, both positions are set: start is offset plus the first int of
        // contextOut, and end also adds the second int of contextOut and actualOutputSamples.
        // Otherwise byte 3 chooses between setting only the end, with start 0, and setting only
        // the start, with end 0.
        if (*(byte*)((nint)rInfo + 2) == 0)
        {
            int start = offset + *(int*)contextOut;
            *(int*)((nint)pThis + 16) = start;
            *(int*)((nint)pThis + 20) = *(int*)((nint)contextOut + 4) + start + actualOutputSamples;
        }
        else if (*(byte*)((nint)rInfo + 3) != 0)
        {
            *(int*)((nint)pThis + 16) = 0;
            *(int*)((nint)pThis + 20) = *(int*)contextOut + offset + actualOutputSamples;
        }
        else
        {
            *(int*)((nint)pThis + 16) = *(int*)contextOut + offset;
            *(int*)((nint)pThis + 20) = 0;
        }
        *(int*)((nint)pThis + 8) = (int)qBufSize;
        *(int*)((nint)pThis + 12) = frameSize;
    }

    /// <summary>
    /// Block-level version of UpdateEncoderState. It uses the same frame-size rule and saves to the
    /// same fields at +8 and +12, but the position is twice the frame size plus qTmpBufSize, with
    /// no cost table. For frame size 256 and qTmpBufSize 10 that gives 532, or 531 when the
    /// continued flag in byte 1 is clear.
    /// </summary>
    internal static void UpdateBlockState(EncoderState* pThis, EncoderState.EncoderFlags* rInfo, uint qTmpBufSize, uint dwBitDepth)
    {
        uint outputPos;
        int frameSize;
        byte reset = *(byte*)rInfo;
        if (reset != 0)
            frameSize = 0;
        else if ((uint)(*(int*)((nint)pThis + 8)) > qTmpBufSize)
            frameSize = (1 << ((int)dwBitDepth + 4)) + *(int*)((nint)pThis + 12);
        else
            frameSize = *(int*)((nint)pThis + 12);
        // A reset gives position 0 whatever the continued flag says.
        if (reset != 0)
            outputPos = 0u;
        else if (*(byte*)((nint)rInfo + 1) == 0)
            outputPos = ((uint)frameSize + qTmpBufSize) * 2u - 1u;
        else
            outputPos = (uint)frameSize + qTmpBufSize << 1;
        // When flag byte 2 is clear, the same position goes to both +16 and +20. Otherwise byte 3
        // chooses end-only or start-only, and the other field is set to zero.
        if (*(byte*)((nint)rInfo + 2) == 0)
        {
            *(int*)((nint)pThis + 20) = (int)outputPos;
            *(int*)((nint)pThis + 16) = (int)outputPos;
        }
        else if (*(byte*)((nint)rInfo + 3) != 0)
        {
            *(int*)((nint)pThis + 16) = 0;
            *(int*)((nint)pThis + 20) = (int)outputPos;
        }
        else
        {
            *(int*)((nint)pThis + 16) = (int)outputPos;
            *(int*)((nint)pThis + 20) = 0;
        }
        *(int*)((nint)pThis + 8) = (int)qTmpBufSize;
        *(int*)((nint)pThis + 12) = frameSize;
    }

    internal static void InitializeEncoder(EncoderContext* pThis)
    {
        InitializeNative((EncoderNative*)pThis);
    }

    internal static void RegisterCompletionCallback()
    {
        // Passes the address of OnCompletion to RegisterAtExit.
        RegisterAtExit(&OnCompletion);
    }

    /// <summary>
    /// A negative value raises NormalError with the code in the message; zero and positive values
    /// return normally.
    /// </summary>
    internal static void ThrowIfFailed(int hr)
    {
        if (hr < 0)
            throw new NormalError(string.Format("IntelMSDKEncoder error: hr = {0}", hr));
    }

    /// <summary>
    /// Creates a fixed subdirectory of the system temp folder if it does not exist, then returns
    /// whatever IOUtil.getUniqueFileName gives for fileName inside it.
    /// </summary>
    internal static string GetUniqueTempPath(string fileName)
    {
        string dirName = Path.Combine(Path.GetTempPath(), "DravoNia");
        if (!Directory.Exists(dirName))
            Directory.CreateDirectory(dirName);
        return IOUtil.getUniqueFileName(Path.Combine(dirName, fileName));
    }

    /// <summary>
    /// Sets the stored value to zero and returns the same pointer, so the call can be chained.
    /// </summary>
    internal static HandleRef* ClearHandle(HandleRef* pThis)
    {
        *(int*)pThis = 0;
        return pThis;
    }

    /// <summary>
    /// Reads the int at offset 0 as a HandleValue pointer; nothing is dereferenced.
    /// </summary>
    internal static HandleValue* GetHandleValue(HandleRef* pThis)
    {
        return (HandleValue*)(*(int*)pThis);
    }

    internal static void** AsVoidPointer(HandleRef* pThis)
    {
        return (void**)(pThis);
    }

    /// <summary>
    /// Ignores its arguments and returns 0 without changing any state; ConfigureStream below does
    /// the same.
    /// </summary>
    internal static int ApplyConfig(StreamState* pThis, NativeSession* pDecMessage)
    {
        return 0;
    }

    internal static int ConfigureStream(StreamState* pThis, NativeSession* pRawData)
    {
        return 0;
    }

    internal static int ReleaseBuffer(StreamState* pThis)
    {
        // The cookie at +380 is released only when it is nonzero and is then cleared, so a second
        // call finds 0 and does nothing. 0 is returned either way.
        uint dwCookie = (uint)(*(int*)((nint)pThis + 380));
        if (dwCookie != 0u)
        {
            ReleaseCookie(dwCookie);
            *(int*)((nint)pThis + 380) = 0;
        }
        return 0;
    }

    /// <summary>
    /// Copies incoming sound data into the buffer at +320 while holding the lock at +268, adding it
    /// after the data already there. The count at +344 is doubled to get the byte offset, and the
    /// space left is the capacity at +328 minus that offset. Nothing is copied while the buffer
    /// pointer is zero.
    /// </summary>
    internal static void WriteSoundData(AudioSink* pThis, AudioPacket pBuffer, int bytes_to_play, long position)
    {
        EnterLock((LockGuard*)((nint)pThis + 268));
        int nFramesCopying;
        int pointer;
        int pointer2;
        nint hBuffer = *(nint*)((nint)pThis + 320);
        if (hBuffer != 0)
        {
            pointer2 = *(int*)((nint)pThis + 344);
            // The position of the first packet written into an empty buffer is saved at +336,
            // marking where the buffered data begins.
            if (pointer2 == 0)
                *(long*)((nint)pThis + 336) = position;
            pointer = pointer2 * 2;
            nFramesCopying = pBuffer.soundData((void*)(pointer + hBuffer), *(int*)((nint)pThis + 328) - pointer, bytes_to_play, 16);
            *(int*)((nint)pThis + 344) = *(int*)((nint)pThis + 344) + nFramesCopying;
            // When a call copies at least bytes_to_play, the event handle at +316 is signalled; a
            // short copy leaves it unsignalled.
            if (bytes_to_play <= nFramesCopying)
                SetEventHandle(*(int*)((nint)pThis + 316));
        }
        LeaveLock((LockGuard*)((nint)pThis + 268));
    }

    /// <summary>
    /// Returns the same fixed negative status on every call and does not touch the sink.
    /// </summary>
    internal static int QueryUnsupported(AudioSink* pThis, NativeErrorInfo* buf, NativeIoMode ticks)
    {
        return -2147467263;
    }

    internal static int QueryUnsupported(FileSink* pThis, NativeErrorInfo* buf, NativeIoMode ticks)
    {
        return -2147467263;
    }

    /// <summary>
    /// Closes the handle at +316 only when IsHandleInvalid returns 0. A failed close is only
    /// logged, and the slot is then refilled from CreateNativeHandle(0, 0, 0) whether or not the
    /// close worked.
    /// </summary>
    internal static void CloseHandleIfValid(FileSink* pThis)
    {
        if (0 == IsHandleInvalid(*(int*)((nint)pThis + 316)))
        {
            if (0 == CloseNativeHandle(*(int*)((nint)pThis + 316)))
                Debug.Print("close handle failed");
            *(int*)((nint)pThis + 316) = CreateNativeHandle(0, 0, 0);
        }
    }

    /// <summary>
    /// Turns the stored int back into a GCHandle, frees it and sets the slot to zero. Converting a
    /// zero IntPtr to a GCHandle throws, so each stored handle can be freed only once.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    internal static void FreeHandle(GcHandleRef* pThis)
    {
        System.IntPtr ptr = new System.IntPtr(*(int*)pThis);
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)ptr;
        handle.Free();
        *(int*)pThis = 0;
    }

    /// <summary>
    /// Sets the ints at 0 and 4 and the byte at 8 to zero and the byte at 9 to one, then returns
    /// pThis.
    /// </summary>
    internal static BufferState* InitializeState(BufferState* pThis)
    {
        *(int*)pThis = 0;
        *(int*)((nint)pThis + 4) = 0;
        *(sbyte*)((nint)pThis + 8) = 0;
        *(sbyte*)((nint)pThis + 9) = 1;
        return pThis;
    }

    internal static void DisposeBuffer(BufferOwner* pThis_)
    {
        DestroyBuffer((NativeBuffer*)pThis_);
    }

    /// <summary>
    /// Destroys and frees the node at +152 if there is one, clears the slot even when it was
    /// already empty, and returns the result of ReleaseBase.
    /// </summary>
    internal static int ReleaseAndReset(NodeList* pThis)
    {
        NodeList.ListNode* node;
        uint hGblMem = (uint)(*(int*)((nint)pThis + 152));
        if (0u != hGblMem)
        {
            node = (NodeList.ListNode*)hGblMem;
            DestroyListNode(node);
            FreeNative((void*)node);
        }
        *(int*)((nint)pThis + 152) = 0;
        return ReleaseBase((ListBase*)pThis);
    }

    /// <summary>
    /// Destroys and frees the node in the first field; the field itself keeps its old value.
    /// </summary>
    internal static void FreePointer(NodeHolder* pThis)
    {
        NodeList.ListNode* ppUnk = (NodeList.ListNode*)(*(int*)pThis);
        if (ppUnk != null)
        {
            DestroyListNode(ppUnk);
            FreeNative((void*)ppUnk);
        }
    }

    /// <summary>
    /// Frees the held node only when the new pointer is different, so storing the current value
    /// again keeps it alive. The new pointer, which may be null, is stored in every case.
    /// </summary>
    internal static void ReplacePointer(NodeHolder* pThis, NodeList.ListNode* newUnk)
    {
        NodeList.ListNode* oldUnk;
        uint oldValue = (uint)(*(int*)pThis);
        if ((nint)newUnk != (int)oldValue)
        {
            oldUnk = (NodeList.ListNode*)oldValue;
            if (oldUnk != null)
            {
                DestroyListNode(oldUnk);
                FreeNative((void*)oldUnk);
            }
        }
        *(int*)pThis = (int)newUnk;
    }

    /// <summary>
    /// Builds a view whose first word is the owner at offset 0 and whose second word is the current
    /// pointer at +12. That pointer must not be past the end at +16; otherwise InvalidParameter is
    /// called before the view is filled in.
    /// </summary>
    internal static SpanView* CreateView(RangeCursor* pThis, SpanView* _result)
    {
        short* offset = (short*)(*(int*)((nint)pThis + 12));
        *(int*)_result = 0;
        if (!((nuint)(nint)offset <= (uint)(*(int*)((nint)pThis + 16))))
            InvalidParameter();
        *(int*)_result = *(int*)pThis;
        *(int*)((nint)_result + 4) = (int)offset;
        return _result;
    }

    /// <summary>
    /// Returns the address sz bytes after the begin pointer at +12. sz must be below the used size,
    /// which is +16 minus +12: with begin 1000 and end 1010, sz 9 gives 1009 and sz 10 goes to
    /// InvalidParameter.
    /// </summary>
    internal static byte* GetBytePointerAt(NativeBlock* pThis, uint sz)
    {
        if (sz >= (uint)(*(int*)((nint)pThis + 16) - *(int*)((nint)pThis + 12)))
            InvalidParameter();
        return (byte*)(*(int*)((nint)pThis + 12) + (int)sz);
    }

    /// <summary>
    /// Frees the memory whose address is stored in the first field, without clearing the field.
    /// </summary>
    internal static void FreeMemory(MemoryHolder* pThis)
    {
        FreeNative((void*)(*(int*)pThis));
    }

    internal static void FreeMemory(MemoryRef* pThis)
    {
        FreeNative((void*)(*(int*)pThis));
    }

    /// <summary>
    /// Builds a view from the owner word and the end pointer at +16, which is checked to be no
    /// lower than the begin pointer at +12.
    /// </summary>
    internal static SpanView* CreateViewBackward(RangeCursor* pThis, SpanView* _result)
    {
        short* max = (short*)(*(int*)((nint)pThis + 16));
        *(int*)_result = 0;
        if (!((uint)(*(int*)((nint)pThis + 12)) <= (nuint)(nint)max))
            InvalidParameter();
        *(int*)_result = *(int*)pThis;
        *(int*)((nint)_result + 4) = (int)max;
        return _result;
    }

    /// <summary>
    /// Writes the single value at source into each of the nCount slots starting at dest, because
    /// source never moves. Returns dest plus nCount shorts; with nCount 0 nothing is written and
    /// dest is returned.
    /// </summary>
    internal static short* CopyShorts(RangeCursor* pThis, short* dest, uint nCount, short* source)
    {
        short* target;
        uint i;
        i = nCount;
        target = dest;
        if (0u < nCount)
        {
            do
            {
                *target = *source;
                i = i - 1u;
                target = (short*)((nint)target + 2);
            } while (i > 0u);
        }
        return (short*)((int)(nCount * 2u) + (nint)dest);
    }

    /// <summary>
    /// Frees p; count is not used.
    /// </summary>
    internal static void FreeShortBuffer(NativeRecord* pThis, short* p, uint count)
    {
        FreeNative((void*)p);
    }

    /// <summary>
    /// Clears the block first, so a zero count leaves all three pointers null and returns false.
    /// Otherwise it allocates count bytes through the slot at +8. Begin (+12) and used-end (+16)
    /// both point to the new memory and capacity-end (+20) is begin plus count, so the new block is
    /// empty but has room for count bytes.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool TryAllocate(NativeBlock* pThis, uint count)
    {
        byte* _result;
        *(int*)((nint)pThis + 12) = 0;
        *(int*)((nint)pThis + 16) = 0;
        *(int*)((nint)pThis + 20) = 0;
        if (count == 0u)
            return false;
        if (uint.MaxValue < count)
            ThrowLengthError();
        _result = AllocateBytes((NativeSlot*)((nint)pThis + 8), count);
        *(int*)((nint)pThis + 12) = (int)_result;
        *(int*)((nint)pThis + 16) = (int)_result;
        *(int*)((nint)pThis + 20) = (int)((nint)_result + (int)count);
        return true;
    }

    /// <summary>
    /// Frees the memory at +12 if there is any and sets all three pointers to null, leaving the
    /// block as an empty TryAllocate would.
    /// </summary>
    internal static void Free(NativeBlock* pThis)
    {
        uint mem = (uint)(*(int*)((nint)pThis + 12));
        if (mem != 0u)
            FreeNative((void*)mem);
        *(int*)((nint)pThis + 12) = 0;
        *(int*)((nint)pThis + 16) = 0;
        *(int*)((nint)pThis + 20) = 0;
    }

    internal static void FreeBytes(NativeSlot* pThis, byte* p, uint nSize)
    {
        FreeNative((void*)p);
    }

    /// <summary>
    /// Passes the range to MoveBytesTagged with a default ByteRange tag.
    /// </summary>
    internal static void MoveBytes(NativeBlock* pThis, byte* _start, byte* _end)
    {
        ByteRange tag = default(ByteRange);
        MoveBytesTagged(pThis, _start, _end, tag);
    }

    /// <summary>
    /// Moves the whole shorts in [_start, _end) to _dest and returns the address just past the
    /// copy. The count is the byte span shifted right by one, so an odd trailing byte is dropped: a
    /// 10-byte span moves 5 shorts and returns _dest + 10. The same length is given to MoveMemory
    /// twice.
    /// </summary>
    internal static short* MoveShorts(RangeCursor* pThis, short* _start, short* _end, short* _dest)
    {
        uint count = (uint)(int)((nint)_end - (nint)_start >> 1);
        int length = (int)count * 2;
        nint destEnd = length + (nint)_dest;
        if (count > 0u)
            MoveMemory((void*)_dest, (uint)length, (void*)_start, (uint)length);
        return (short*)destEnd;
    }

    /// <summary>
    /// Copies [_start, _mid) so that the copy ends at _dest, and returns its new start, _dest minus
    /// the byte length. A 6-byte span ending at address 100 lands at 94.
    /// </summary>
    internal static short* MoveShortsBackward(short* _start, short* _mid, short* _dest)
    {
        int count = (int)((nint)_mid - (nint)_start >> 1);
        int length = count * 2;
        short* destStart = (short*)((nint)_dest - length);
        if (count > 0)
            MoveMemory((void*)destStart, (uint)length, (void*)_start, (uint)length);
        return destStart;
    }

    /// <summary>
    /// Copies the bytes of [_start, _mid) to _dest and returns _dest plus the length of the span.
    /// </summary>
    internal static byte* CopyBytesTo(byte* _start, byte* _mid, byte* _dest)
    {
        int l = (int)((nint)_mid - (nint)_start);
        nint destEnd = l + (nint)_dest;
        if (l > 0)
            MoveMemory((void*)_dest, (uint)l, (void*)_start, (uint)l);
        return (byte*)destEnd;
    }

    /// <summary>
    /// Reverses the bytes of [at, swap) in place, with swap as an exclusive end. Each pass first
    /// moves swap back one, stops if the pointers meet, then swaps the two bytes and moves at
    /// forward. For ABC the first pass swaps A and C and the second finds the pointers equal,
    /// giving CBA; an empty range is left as it is.
    /// </summary>
    internal static void ReverseBytes(NativeBlock* pThis, byte* at, byte* swap)
    {
        if (at != swap)
        {
            do
            {
                swap = (byte*)((nint)swap - 1);
                if (at == swap)
                    break;
                byte temp = *at;
                *at = *swap;
                *swap = temp;
                at = (byte*)((nint)at + 1);
            } while (at != swap);
        }
    }

    /// <summary>
    /// Moves [_start, _end) to _dest and returns the end of the copied range; CopyBlock below does
    /// exactly the same steps.
    /// </summary>
    internal static byte* MoveBytesBy(NativeBlock* pThis, byte* _start, byte* _end, byte* _dest)
    {
        uint length = (uint)(int)((nint)_end - (nint)_start);
        nint destEnd = (int)length + (nint)_dest;
        if (length > 0u)
            MoveMemory((void*)_dest, length, (void*)_start, length);
        return (byte*)destEnd;
    }

    internal static byte* CopyBlock(NativeBlock* pThis, byte* _start, byte* _end, byte* _dest)
    {
        uint length = (uint)(int)((nint)_end - (nint)_start);
        nint destEnd = (int)length + (nint)_dest;
        if (length > 0u)
            MoveMemory((void*)_dest, length, (void*)_start, length);
        return (byte*)destEnd;
    }

    /// <summary>
    /// Returns the address 52 bytes into the handle, read as a NativeSession.
    /// </summary>
    internal static NativeSession* GetOffsetHandle(DrHandle* pThis)
    {
        return (NativeSession*)((nint)pThis + 52);
    }

    internal static int SetParameters(LayerState* pThis, NativeConfig config, NativeEntry* queryResultData)
    {
        return 0;
    }

    /// <summary>
    /// Saves the cookie at +152 before calling ConfigureBase and writes it back when the call
    /// returns nonzero, so after a nonzero result that field holds its value from before the call.
    /// </summary>
    internal static int ConfigureFrom(LayerState* pThis, NativeResponse* mediaType)
    {
        int result;
        uint dwCookie;
        dwCookie = (uint)(*(int*)((nint)pThis + 152));
        result = ConfigureBase((ListBase*)pThis, mediaType);
        if (result != 0)
            *(int*)((nint)pThis + 152) = (int)dwCookie;
        return result;
    }

    internal static void ReleaseResources(ContextHandle* pThis)
    {
        ReleaseSource((DataSource*)pThis);
    }

    internal static int InitializeWith(ContextHandle* pThis, NativeFilter** outputPins)
    {
        return QueryFilters((NativeQuery*)pThis, outputPins);
    }

    /// <summary>
    /// Releases the child object embedded 8 bytes into the node; the node itself is not freed.
    /// </summary>
    internal static void DisposeInner(NodeRef* pThis)
    {
        ChildNode* child;
        child = (ChildNode*)((nint)pThis + 8);
        ReleaseChild(child);
    }

    internal static int Flush(NodeRef* pThis)
    {
        return 0;
    }

    /// <summary>
    /// Returns 1 when the int at +28 is zero and 0 otherwise.
    /// </summary>
    internal static int HasNoError(NodeRef* pThis)
    {
        int _result;
        if (*(int*)((nint)pThis + 28) == 0)
            _result = 1;
        else
            _result = 0;
        return _result;
    }

    /// <summary>
    /// Returns a fixed negative status, as WriteUnsupported below does.
    /// </summary>
    internal static int WriteStringUnsupported(NodeRef* pThis, char* text)
    {
        return -2147467263;
    }

    internal static int WriteUnsupported(NodeRef* pThis, FileHandle* pTrigger)
    {
        return -2147467263;
    }

    /// <summary>
    /// Allocates 112 bytes and builds a SessionObject in them. The finally block frees the memory
    /// only when ConstructInstance threw, because the flag is set after it returns; on success the
    /// caller owns the memory. The result points 4 bytes past the start of the object, or is null
    /// when allocation or construction gives null.
    /// </summary>
    internal static NativeMessage* CreateInstance(NativeName* pThis, int* hr)
    {
        SessionObject* _result;
        SessionObject* row;
        row = (SessionObject*)AllocateNative(112u);
        bool constructed = false;
        try
        {
            if (row != null)
                _result = ConstructInstance(row, pThis, hr);
            else
                _result = null;
            constructed = true;
        }
        finally
        {
            if (!constructed)
                FreeNative((void*)row);
        }
        nint message;
        if (_result != null)
            message = ((nint)_result) + 4;
        else
            message = 0;
        return (NativeMessage*)message;
    }

    /// <summary>
    /// Releases the child embedded at +8 and leaves the session memory in place.
    /// </summary>
    internal static void DisposeSession(SessionObject* pThis)
    {
        ChildNode* child;
        child = (ChildNode*)((nint)pThis + 8);
        ReleaseChild(child);
    }

    /// <summary>
    /// Returns 0 while IsSessionReady reports not ready. Once ready, it tears the session down
    /// (handles, buffers, streams, then reset) only when the fields at +68, +72 and +88 are all
    /// nonzero, and returns 1 in both cases.
    /// </summary>
    internal static int TryComplete(SessionObject* pThis)
    {
        if (IsSessionReady(pThis) != 0)
        {
            if (*(int*)((nint)pThis + 68) != 0 && *(int*)((nint)pThis + 72) != 0 && *(int*)((nint)pThis + 88) != 0)
            {
                ReleaseSessionHandles(pThis);
                ReleaseSessionBuffers(pThis);
                ReleaseSessionStreams(pThis);
                ResetSession(pThis);
            }
            return 1;
        }
        return 0;
    }

    /// <summary>
    /// Returns 0 when nBytesToCopy is from 1 to nLen inclusive, and a fixed negative status when it
    /// is zero or larger than nLen; pSrc is not read.
    /// </summary>
    internal static int ValidateLength(char* pSrc, uint nBytesToCopy, uint nLen)
    {
        int result = 0;
        if (nBytesToCopy == 0u || nBytesToCopy > nLen)
            result = -2147024809;
        return result;
    }

    /// <summary>
    /// Copies at most nSize - 1 characters up to the delimiter and stores the count in pnCopied
    /// when that pointer is not null. A negative result from CopyUntilDelimiter, or one above the
    /// limit, counts as overflow: the last slot gets a terminator, the count is set to the limit
    /// and a negative status is returned. For nSize 8, a result of 7 writes the terminator at index
    /// 7 and reports 7 with status 0.
    /// </summary>
    internal static int CopyStringChecked(char* pDst, uint nSize, uint* pnCopied, char* pSrc, sbyte* pchDelimiter)
    {
        uint nCopied;
        int hr;
        uint maxChars;
        int _result = 0;
        maxChars = nSize - 1u;
        hr = CopyUntilDelimiter(pDst, maxChars, pSrc, pchDelimiter);
        if (hr >= 0 && (uint)hr <= maxChars)
        {
            if (hr == (int)maxChars)
            {
                *(short*)((int)(maxChars * 2u) + (nint)pDst) = 0;
                nCopied = maxChars;
            }
            else
            {
                nCopied = (uint)hr;
            }
        }
        else
        {
            *(short*)((int)(maxChars * 2u) + (nint)pDst) = 0;
            nCopied = maxChars;
            _result = -2147024774;
        }
        if (pnCopied != null)
            *(int*)pnCopied = (int)nCopied;
        return _result;
    }

    /// <summary>
    /// Copies the ints at offsets 0 to 24 and 40, then the entry count at +44 and that many 8-byte
    /// entries from +48. Each entry's first word is read from the same offset in otherX using the
    /// distance between the two objects, and its second word from source, which runs 4 bytes ahead,
    /// so the entries are copied straight across. Returns 1.
    /// </summary>
    internal static int CopyEntries(EntryV1* pThis, EntryV1* otherX)
    {
        *(int*)pThis = *(int*)otherX;
        *(int*)((nint)pThis + 4) = *(int*)((nint)otherX + 4);
        *(int*)((nint)pThis + 8) = *(int*)((nint)otherX + 8);
        *(int*)((nint)pThis + 12) = *(int*)((nint)otherX + 12);
        *(int*)((nint)pThis + 16) = *(int*)((nint)otherX + 16);
        *(int*)((nint)pThis + 20) = *(int*)((nint)otherX + 20);
        *(int*)((nint)pThis + 24) = *(int*)((nint)otherX + 24);
        *(int*)((nint)pThis + 40) = *(int*)((nint)otherX + 40);
        EntryV1* target;
        EntryV1* source;
        int i;
        // The count is written to pThis before the loop, and the loop compares against that copy.
        int nMediaTypes = *(int*)((nint)otherX + 44);
        *(int*)((nint)pThis + 44) = nMediaTypes;
        i = 0;
        if (0 < nMediaTypes)
        {
            source = (EntryV1*)((nint)otherX + 52);
            target = (EntryV1*)((nint)pThis + 48);
            int off = (int)((nint)otherX - (nint)pThis);
            do
            {
                *(int*)target = *(int*)(off + (nint)target);
                *(int*)((nint)target + 4) = *(int*)source;
                i = i + 1;
                target = (EntryV1*)((nint)target + 8);
                source = (EntryV1*)((nint)source + 8);
            } while (i < *(int*)((nint)pThis + 44));
        }
        return 1;
    }

    /// <summary>
    /// Same pattern as CopyEntries for the larger layout: ints at 0 to 24 and 40 to 48, then the
    /// count at +52 and that many 12-byte entries from +56, each word taken from the matching
    /// offset in otherX. Returns 1.
    /// </summary>
    internal static int CopyLargeEntries(EntryV2* pThis, EntryV2* otherX)
    {
        *(int*)pThis = *(int*)otherX;
        *(int*)((nint)pThis + 4) = *(int*)((nint)otherX + 4);
        *(int*)((nint)pThis + 8) = *(int*)((nint)otherX + 8);
        *(int*)((nint)pThis + 12) = *(int*)((nint)otherX + 12);
        *(int*)((nint)pThis + 16) = *(int*)((nint)otherX + 16);
        *(int*)((nint)pThis + 20) = *(int*)((nint)otherX + 20);
        *(int*)((nint)pThis + 24) = *(int*)((nint)otherX + 24);
        *(int*)((nint)pThis + 40) = *(int*)((nint)otherX + 40);
        *(int*)((nint)pThis + 44) = *(int*)((nint)otherX + 44);
        *(int*)((nint)pThis + 48) = *(int*)((nint)otherX + 48);
        EntryV2* source;
        EntryV2* target;
        int i;
        uint nQualityMessages = (uint)(*(int*)((nint)otherX + 52));
        *(int*)((nint)pThis + 52) = (int)nQualityMessages;
        i = 0;
        if (0 < (int)nQualityMessages)
        {
            source = (EntryV2*)((nint)otherX + 64);
            target = (EntryV2*)((nint)pThis + 56);
            int off = (int)((nint)otherX - (nint)pThis);
            do
            {
                *(int*)target = *(int*)(off + (nint)target);
                *(int*)((nint)target + 4) = *(int*)((nint)source - 4);
                *(int*)((nint)target + 8) = *(int*)source;
                i = i + 1;
                source = (EntryV2*)((nint)source + 12);
                target = (EntryV2*)((nint)target + 12);
            } while (i < *(int*)((nint)pThis + 52));
        }
        return 1;
    }

    /// <summary>
    /// Registers each int stored from offset 0 with category 8, with the count held at +2000. Stops
    /// and returns 0 at the first registration that fails, so later entries stay unregistered.
    /// Returns 1 when all succeed or the count is zero or below.
    /// </summary>
    internal static int InitializeAll(TypeTable* pThis)
    {
        int i = 0;
        while (i < *(int*)((nint)pThis + 2000))
        {
            if (RegisterType(GetRegistry(), 8u, *(int*)(i * 4 + (nint)pThis)) == 0)
                return 0;
            i = i + 1;
        }
        return 1;
    }

    /// <summary>
    /// Same as CreateInstance but allocates 168 bytes for a SessionState and returns the
    /// constructed pointer itself, not an address inside it.
    /// </summary>
    internal static NativeMessage* CreateEncoderInstance(NativeName* pThis, int* hr)
    {
        SessionState* _result;
        SessionState* row;
        row = (SessionState*)AllocateNative(168u);
        bool constructed = false;
        try
        {
            if (row != null)
                _result = ConstructInstance(row, pThis, hr);
            else
                _result = null;
            constructed = true;
        }
        finally
        {
            if (!constructed)
                FreeNative((void*)row);
        }
        return (NativeMessage*)_result;
    }

    internal static int IsReady(SessionState* pThis)
    {
        return 1;
    }

    /// <summary>
    /// Index 0 returns the pointer stored at +160; any other index returns null.
    /// </summary>
    internal static NativeQuery* GetChannel(SessionState* pThis, int Index)
    {
        if (Index != 0)
            return null;
        return (NativeQuery*)(*(int*)((nint)pThis + 160));
    }

    internal static void DisposeWrapped(StoreHandle* pThis)
    {
        DisposeStorage((SegmentStorage*)pThis);
    }

    /// <summary>
    /// Searches the count (+48) ids stored from +52. Returns 0 when fccType is found and 1 when it
    /// is not, the reverse of ContainsEntry.
    /// </summary>
    internal static int ContainsId(ListCache* pThis, uint fccType)
    {
        int count = *(int*)((nint)pThis + 48);
        int* entry = (int*)((nint)pThis + 52);
        for (int i = 0; i < count; i++)
        {
            if (entry[i] == (int)fccType)
                return 0;
        }
        return 1;
    }

    /// <summary>
    /// Accepts a packet only if bit 0 of header byte 5 is set, otherwise returns 0. Bytes 3 and 4
    /// are read as a big-endian id, so on a little-endian host the bytes 0x12 0x34 give 0x1234. A
    /// new id, one that differs from +0, needs the stream at +12 open and the cache reset before
    /// the packet is stored. For the current id, the packet is stored when byte 6 is not in the id
    /// list, or after RefreshState when bits 1 to 5 of byte 5 differ from +4. Otherwise 1 is
    /// returned and nothing is stored.
    /// </summary>
    internal static int HandlePacket(ListCache* pThis, byte* pBuffer, int cbBuffer)
    {
        int _result = 1;
        ushort temp;
        byte headerB = *(byte*)((nint)pBuffer + 5);
        if ((byte)(headerB & 1) == 0)
            return 0;
        temp = *(ushort*)((nint)pBuffer + 3);
        if (((temp & 255) << 8 | temp >> 8) != *(int*)pThis)
        {
            if (IsStreamOpen(*(int*)((nint)pThis + 12)) == 0 || ResetCache(pThis) == 0)
                return 0;
            _result = StorePacket(pThis, pBuffer, cbBuffer);
        }
        else if (ContainsId(pThis, (uint)(*(byte*)((nint)pBuffer + 6))) != 0)
        {
            _result = StorePacket(pThis, pBuffer, cbBuffer);
        }
        else if (*(int*)((nint)pThis + 4) != (headerB >> 1 & 31))
        {
            if (RefreshState(pThis) == 0)
                return 0;
            _result = StorePacket(pThis, pBuffer, cbBuffer);
        }
        return _result;
    }

    /// <summary>
    /// Returns 1 when MediaSubType is among the count (+4052) ids stored from +2052, and 0
    /// otherwise.
    /// </summary>
    internal static int ContainsEntry(ListCache* pThis, uint MediaSubType)
    {
        int count = *(int*)((nint)pThis + 4052);
        int* entry = (int*)((nint)pThis + 2052);
        for (int i = 0; i < count; i++)
        {
            if (entry[i] == (int)MediaSubType)
                return 1;
        }
        return 0;
    }

    /// <summary>
    /// Returns 0 when the stream at +12 is not open; otherwise returns the result of ResetCache.
    /// </summary>
    internal static int RefreshState(ListCache* pThis)
    {
        if (IsStreamOpen(*(int*)((nint)pThis + 12)) == 0)
            return 0;
        return ResetCache(pThis);
    }

    /// <summary>
    /// Goes through the count (+8) pairs of ints, the first pair starting at +12 with its second
    /// word at +16. Returns 0 when both dwType and dwSubType match one pair, and 1 when no pair
    /// matches.
    /// </summary>
    internal static int ContainsPair(PairCache* pThis, uint dwType, uint dwSubType)
    {
        int count = *(int*)((nint)pThis + 8);
        int* entry = (int*)((nint)pThis + 16);
        for (int i = 0; i < count; i++)
        {
            if ((int)dwType == *(int*)((nint)entry - 4) && (int)dwSubType == *entry)
                return 0;
            entry = (int*)((nint)entry + 8);
        }
        return 1;
    }

    /// <summary>
    /// Compares dwType with the first word of each 8-byte pair from +12; 0 means found, 1 means not
    /// found.
    /// </summary>
    internal static int ContainsKey(PairCache* pThis, uint dwType)
    {
        int count = *(int*)((nint)pThis + 8);
        int* entry = (int*)((nint)pThis + 12);
        for (int i = 0; i < count; i++)
        {
            if ((int)dwType == *entry)
                return 0;
            entry = (int*)((nint)entry + 8);
        }
        return 1;
    }

    /// <summary>
    /// Uses the same header test and id decoding as HandlePacket. The packet is stored when its id
    /// is not yet in the list, or when the pair of id and bits 1 to 5 of byte 5 is not in the list.
    /// A header byte of 0x0B, for example, passes the bit-0 test and gives 5 as the second key. A
    /// pair already in the list returns 1 and nothing is stored.
    /// </summary>
    internal static int ProcessPacket(PairCache* pThis, byte* pBuffer, int cbBuffer)
    {
        int _result = 1;
        uint mediaType;
        byte headerB = *(byte*)((nint)pBuffer + 5);
        if ((byte)(headerB & 1) == 0)
            return 0;
        ushort temp = *(ushort*)((nint)pBuffer + 3);
        mediaType = (temp & 255u) << 8 | (uint)temp >> 8;
        if (ContainsKey(pThis, mediaType) != 0)
        {
            _result = StorePacket(pThis, pBuffer, cbBuffer);
        }
        else if (ContainsPair(pThis, mediaType, (uint)headerB >> 1 & 31u) != 0)
        {
            _result = StorePacket(pThis, pBuffer, cbBuffer);
        }
        return _result;
    }

    /// <summary>
    /// Copies pszCat into pszDest up to its terminator, never writing more than cchDest characters
    /// including the terminator. A cchDest of zero or above int.MaxValue returns a negative status
    /// and writes nothing.
    /// </summary>
    internal static int CopyStringSafe(char* pszDest, uint cchDest, char* pszCat)
    {
        ushort ch;
        char* psz;
        uint cchRemaining;
        int status;
        int _result = 0;
        if (cchDest == 0u || cchDest > 2147483647u)
            _result = -2147024809;
        int hr = _result;
        if (_result >= 0)
        {
            cchRemaining = cchDest;
            psz = pszDest;
            status = 0;
            if (cchDest != 0u)
            {
                // limit + cchRemaining reaches zero only after 2147483646 characters have been
                // copied, which caps the copy at that length.
                uint limit = 2147483646u - cchDest;
                int offset = (int)((nint)pszCat - (nint)pszDest);
                do
                {
                    if (limit + cchRemaining == 0u)
                        break;
                    ch = *(ushort*)(offset + (nint)psz);
                    if (ch == 0)
                        break;
                    *(ushort*)psz = ch;
                    psz++;
                    cchRemaining--;
                } while (cchRemaining != 0u);
                // If the destination fills before a terminator is found, the pointer moves back
                // one so the terminator replaces the last copied character, and a negative status
                // is returned. With cchDest 4, "abcdef" becomes "abc"; "ab" copies two characters,
                // puts the terminator at index 2 and returns 0.
                if (cchRemaining == 0u)
                {
                    psz--;
                    status = -2147024774;
                }
            }
            *(short*)psz = 0;
            hr = status;
        }
        return hr;
    }

    internal static void DisposeHeader(HandleWrapper* pThis)
    {
        DisposeRequest((NativeRequest*)pThis);
    }

    internal static int IsAlive(HandleWrapper* pThis)
    {
        return 1;
    }

    internal static void DisposeDescriptor(CoreHandle* pThis)
    {
        DisposeStorage((SegmentStorage*)pThis);
    }

    internal static int Attach(CoreHandle* pThis, NativeSession* pMsg)
    {
        return 0;
    }

    internal static int Validate(CoreHandle* pThis)
    {
        return ValidateStorage((SegmentStorage*)pThis);
    }

    internal static int IsValid(CoreHandle* pThis)
    {
        return 1;
    }

    internal static int ResetTimestamps(CoreHandle* pThis, long rtStart, long rtStop, double dRate)
    {
        *(long*)((nint)pThis + 220) = 0L;
        return 0;
    }

    /// <summary>
    /// Saves sz as the file path and opens the output file. A null path returns a negative status,
    /// and a path longer than 260 characters returns 206 before any memory is allocated. The copy
    /// of length + 1 characters is stored at +68, and a failed allocation returns a negative
    /// status.
    /// </summary>
    internal static int SetFilePath(PathHolder* pThis, char* sz, NativeElement* pCfg)
    {
        uint length;
        int hr;
        void* buffer;
        uint byteCount;
        if (sz == null)
            return -2147467261;
        char* end = sz;
        if (*(short*)sz != 0)
        {
            do
            {
                end = (char*)((nint)end + 2);
            } while (*(short*)end != 0);
        }
        if ((nuint)((nint)end - (nint)sz >> 1) > 260u)
            return 206;
        length = (uint)(StringLength(sz) + 1);
        if (length <= 2147483647u)
            byteCount = length << 1;
        else
            byteCount = uint.MaxValue;
        buffer = AllocateNative(byteCount);
        *(int*)((nint)pThis + 68) = (int)buffer;
        if (buffer == null)
            return -2147024882;
        CopyStringSafe((char*)buffer, length, sz);
        *(int*)((nint)pThis + 72) = 0;
        // The containing object starts 12 bytes earlier, so CreateMapping's file-name slot at +80
        // is this object's +68, just written, and its handle slot at +76 is +64 here.
        PathHolder* owner = (PathHolder*)((nint)pThis - 12);
        hr = CreateMapping(owner);
        // NotifyPathChanged runs whether or not the file opened, and the result of the open is
        // what gets returned.
        NotifyPathChanged(owner);
        return hr;
    }

    /// <summary>
    /// Opens the file only when the handle at +76 is -1; a handle that is already open returns 0 at
    /// once. A zero name at +80 returns 123.
    /// </summary>
    internal static int CreateMapping(PathHolder* pThis)
    {
        uint error;
        void* file;
        uint fileName;
        if (*(int*)((nint)pThis + 76) != -1)
            return 0;
        fileName = (uint)(*(int*)((nint)pThis + 80));
        if (fileName == 0u)
            return 123;
        file = CreateFileNative(fileName, 1073741824u, 1u, 0, 2u, 0u, 0);
        *(int*)((nint)pThis + 76) = (int)file;
        // A failed open stores -1, so a later call tries again. The last error is returned as it
        // is when it is zero or negative; otherwise its low 16 bits are combined with a fixed high
        // pattern, which gives a negative status.
        if ((nint)file == -1)
        {
            error = GetLastErrorNative();
            uint result;
            if ((int)error <= 0)
                result = error;
            else
                result = (error & 65535u) | 2147942400u;
            return (int)result;
        }
        else
        {
            return 0;
        }
    }

    /// <summary>
    /// Clears the state through ClearState and returns 0; dwFilterVersion is not used.
    /// </summary>
    internal static int Reset(ReleaseHandle* pThis, uint dwFilterVersion)
    {
        ClearState(pThis);
        return 0;
    }

    internal static int Seek(ReleaseHandle* pThis, uint fccType)
    {
        return 0;
    }

    /// <summary>
    /// Returns the counter at +32 as read by ReadCounter.
    /// </summary>
    internal static uint GetSize(ReleaseHandle* pThis)
    {
        return (uint)ReadCounter((int*)((nint)pThis + 32));
    }

    /// <summary>
    /// Frees the GCHandle stored as an int and sets the slot to zero; like FreeHandle, it must run
    /// only once for each stored handle.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    internal static void FreeGcHandleRef(GcRef* pThis)
    {
        System.IntPtr ptr = new System.IntPtr(*(int*)pThis);
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)ptr;
        handle.Free();
        *(int*)pThis = 0;
    }

    internal static void FreeValue(WrapperRef* pThis)
    {
        FreeNative((void*)(*(int*)pThis));
    }

    /// <summary>
    /// Frees mem; count is not used, as in FreeNode below.
    /// </summary>
    internal static void FreeBlock(NativeCell* pThis, BlockPointer* mem, uint count)
    {
        FreeNative((void*)mem);
    }

    /// <summary>
    /// Limits the value to 0 to 255: -5 gives 0, 300 gives 255 and 42 stays 42.
    /// </summary>
    internal static byte ClampToByte(int value)
    {
        if (value < 0)
            return 0;
        if (value > byte.MaxValue)
            return byte.MaxValue;
        return (byte)value;
    }

    /// <summary>
    /// The block is empty when the used-end at +16 equals the begin at +12, which is the case right
    /// after TryAllocate even though capacity is reserved.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsEmptyBuffer(NativeBlock* pThis)
    {
        return *(int*)((nint)pThis + 16) - *(int*)((nint)pThis + 12) == 0;
    }

    /// <summary>
    /// Same bounds check and result as GetBytePointerAt.
    /// </summary>
    internal static byte* GetBytePointerChecked(NativeBlock* pThis, uint sz)
    {
        if (sz >= (uint)(*(int*)((nint)pThis + 16) - *(int*)((nint)pThis + 12)))
            InvalidParameter();
        return (byte*)(*(int*)((nint)pThis + 12) + (int)sz);
    }

    /// <summary>
    /// Returns the stored int read as a pointer, without dereferencing it; the next two accessors
    /// do the same.
    /// </summary>
    internal static DeviceState* GetPointer(YjRef* pThis)
    {
        return (DeviceState*)(*(int*)pThis);
    }

    internal static NativeName* GetEncoderPointer(YsRef* pThis)
    {
        return (NativeName*)(*(int*)pThis);
    }

    internal static JoHandle* GetJoPointer(YtRef* pThis)
    {
        return (JoHandle*)(*(int*)pThis);
    }

    internal static void FreeRef(YuRef* pThis)
    {
        FreeNative((void*)(*(int*)pThis));
    }

    /// <summary>
    /// Builds a view from the owner word at 0 and the begin pointer at +12, after checking that
    /// begin is not past the used-end at +16.
    /// </summary>
    internal static UsSpan* CreateUsView(NativeBlock* pThis, UsSpan* _result)
    {
        byte* _start = (byte*)(*(int*)((nint)pThis + 12));
        *(int*)_result = 0;
        if (!((nuint)(nint)_start <= (uint)(*(int*)((nint)pThis + 16))))
            InvalidParameter();
        *(int*)_result = *(int*)pThis;
        *(int*)((nint)_result + 4) = (int)_start;
        return _result;
    }

    /// <summary>
    /// Builds a backward view from the used-end pointer at +16, valid only when the begin pointer
    /// at +12 does not exceed it.
    /// </summary>
    internal static UsSpan* CreateUsViewBackward(NativeBlock* pThis, UsSpan* _result)
    {
        byte* _end = (byte*)(*(int*)((nint)pThis + 16));
        *(int*)_result = 0;
        if (!((uint)(*(int*)((nint)pThis + 12)) <= (nuint)(nint)_end))
            InvalidParameter();
        *(int*)_result = *(int*)pThis;
        *(int*)((nint)_result + 4) = (int)_end;
        return _result;
    }

    /// <summary>
    /// Writes the byte at source into each of the sz bytes starting at dest, as CopyShorts does for
    /// shorts, and returns dest + sz.
    /// </summary>
    internal static byte* CopyBytes(NativeBlock* pThis, byte* dest, uint sz, byte* source)
    {
        byte* target;
        uint i;
        i = sz;
        target = dest;
        if (0u < sz)
        {
            do
            {
                *target = *source;
                i = i - 1u;
                target = (byte*)((nint)target + 1);
            } while (i > 0u);
        }
        return (byte*)((nint)dest + (int)sz);
    }

    /// <summary>
    /// Returns the node address read as the slot holding its link at offset 0; GetNodeNext and
    /// GetNodePrev return the links at +4 and +8.
    /// </summary>
    internal static YvHolder.YvNode** AsNodePointer(YvHolder.YvNode* pThis)
    {
        return (YvHolder.YvNode**)pThis;
    }

    internal static YvHolder.YvNode** GetNodeNext(YvHolder.YvNode* pThis)
    {
        return (YvHolder.YvNode**)((nint)pThis + 4);
    }

    internal static YvHolder.YvNode** GetNodePrev(YvHolder.YvNode* pThis)
    {
        return (YvHolder.YvNode**)((nint)pThis + 8);
    }

    internal static void FreeNode(YyRef* pThis, YvHolder.YvNode* p, uint count)
    {
        FreeNative((void*)p);
    }

    /// <summary>
    /// The byte at +41 is the flag that RemoveSubtree tests; a nonzero value ends the walk.
    /// </summary>
    internal static sbyte* GetNodeFlagPointer(YvHolder.YvNode* pThis)
    {
        return (sbyte*)((nint)pThis + 41);
    }

    /// <summary>
    /// Reads the node pointer at +24 and returns the address of that node's link at +4.
    /// </summary>
    internal static YvHolder.YvNode** GetRootSlot(YeRoot* pThis)
    {
        return (YvHolder.YvNode**)(*(int*)((nint)pThis + 24) + 4);
    }

    /// <summary>
    /// Keys are compared only within one nonzero container at offset 0; a null or different
    /// container goes to InvalidParameter. The result is whether the ints at +4 are equal.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsEqualKey(YeRoot.YfKey* pThis, YeRoot.YfKey* other)
    {
        uint container;
        int hasContainer;
        container = (uint)(*(int*)pThis);
        if (container == 0u)
            hasContainer = 0;
        else
            hasContainer = 1;
        if ((byte)hasContainer == 0 || (int)container != *(int*)other)
            InvalidParameter();
        return *(int*)((nint)pThis + 4) == *(int*)((nint)other + 4);
    }

    internal static sbyte* GetNodeDataPointer(YvHolder.YvNode* pThis)
    {
        return (sbyte*)((nint)pThis + 40);
    }

    /// <summary>
    /// Frees the nodes reachable from pInfo until it reaches one with a nonzero flag at +41. Each
    /// pass recurses through the link at +8, follows the link at +0 in the loop, and destroys the
    /// stream at +12 before freeing the node. The next pointer is read before the node is freed,
    /// because the node's memory is gone after FreeNative.
    /// </summary>
    internal static void RemoveSubtree(YeRoot* pThis, YvHolder.YvNode* pInfo)
    {
        YvHolder.YvNode* next = pInfo;
        if (*(sbyte*)((nint)pInfo + 41) == 0)
        {
            do
            {
                RemoveSubtree(pThis, (YvHolder.YvNode*)(*(int*)((nint)next + 8)));
                next = (YvHolder.YvNode*)(*(int*)next);
                DestroyStream((NativeStream*)((nint)pInfo + 12));
                FreeNative((void*)pInfo);
                pInfo = next;
            } while (*(sbyte*)((nint)next + 41) == 0);
        }
    }

    /// <summary>
    /// Destroys the stream held at +12 inside the node but does not free the node.
    /// </summary>
    internal static void ReleaseNodeCache(YyRef* pThis, YvHolder.YvNode* p)
    {
        DestroyStream((NativeStream*)((nint)p + 12));
    }

    /// <summary>
    /// Returns the pointer to the larger value; on a tie it returns a.
    /// </summary>
    internal static int* MaxInt(int* a, int* b)
    {
        int* larger;
        if (*a < *b)
            larger = b;
        else
            larger = a;
        return larger;
    }
}
